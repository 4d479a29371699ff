/*
 * Runs a Windows Forms tool that walks a shuffled list of ticker symbols, loads per-symbol
 * financial statement pages in an Internet Explorer instance driven over COM, pulls labeled values
 * out of the page text with regular expressions and inserts them into tables of a Jet database
 * over OLE DB. The work is a state machine advanced one step per Application.Idle event: the Start
 * button opens the database and browser, and each step either picks the next checked statement,
 * scrapes one symbol or closes out a statement. A record goes from processRecord building the URL,
 * to explorerRead fetching body text, to a statement-specific parser filling a Hashtable through
 * processGenericRecord and grabData, to a write method issuing parameterized INSERTs. Progress,
 * success rate and timing labels are refreshed after every symbol, and stopScraper closes the
 * connection at the end.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using SHDocVw;
using mshtml;
using System.IO;
using System.Data.OleDb;
using System.Text.RegularExpressions;

namespace WebScraper
{
	/// <summary>
	/// Holds both the UI and the whole scraping pipeline; all work runs on the UI thread, so a slow
	/// page load blocks the form except where explorerRead pumps messages with DoEvents.
	/// </summary>
	public class WebScraper : System.Windows.Forms.Form
	{
		/// <summary>
		/// OLE DB connection string for the Jet provider, naming CorporateData.mdb in the working
		/// directory; assigned in the constructor, but the connection is opened only by the Start
		/// button and closed by stopScraper.
		/// </summary>
		private const string DBMSConnection = "Provider=Microsoft.Jet.OLEDB.4.0;Password=\"\";User ID=Admin;Data Source=CorporateData.mdb;Mode=Share Deny None;Extended Properties=\"\";Jet OLEDB:System database=\"\";Jet OLEDB:Registry Path=\"\";Jet OLEDB:Database Password=\"\";Jet OLEDB:Engine Type=5;Jet OLEDB:Database Locking Mode=0;Jet OLEDB:Global Partial Bulk Ops=2;Jet OLEDB:Global Bulk Transactions=1;Jet OLEDB:New Database Password=\"\";Jet OLEDB:Create System Database=False;Jet OLEDB:Encrypt Database=False;Jet OLEDB:Don't Copy Locale on Compact=False;Jet OLEDB:Compact Without Replica Repair=False;Jet OLEDB:SFP=False";
		/// <summary>
		/// Read relative to the working directory, one symbol per line.
		/// </summary>
		private const string TickerSymbolFile = "tickers.txt";
		private const string ProgramSupportEmail = "support@scraper.example";
		/// <summary>
		/// Base address read from the FinancialDataSite app setting; every URL builder puts it in
		/// front of the page path.
		/// </summary>
		private static readonly string FinancialDataSite = System.Configuration.ConfigurationSettings.AppSettings["FinancialDataSite"];

		/// <summary>
		/// Dates values become DateTime[] via parseDateData; Dollars and Numbers both go through
		/// parseNumericData into double[].
		/// </summary>
		public enum ScrapeDataType 
		{
			Dates,
			Dollars,
			Numbers
		}

		/// <summary>
		/// The values 0 through 3 double as the order in which doOperatingCycle visits statements
		/// through m_scraperStatementIndex; Trading marks where that walk ends.
		/// </summary>
		public enum FinancialStatements 
		{ 
			NoStatement=-1,
			BalanceSheet,
			CashFlows,
			Income,
			Equity,
			Trading,
			UserExpressions,
			NumItems
		};

		/// <summary>
		/// Started lets doOperatingCycle run; Paused keeps all indexes so Continue resumes at the
		/// same symbol; Stopped needs a fresh Start.
		/// </summary>
		private enum ScraperOperatingMode
		{
			Stopped,
			Started,
			Paused
		}
		/// <summary>
		/// Sub-state within Started: pick a statement, scrape its symbols one per cycle, then
		/// advance to the next statement.
		/// </summary>
		private enum ScraperOperatingState
		{
			StartStatement,
			InStatement,
			EndStatement
		}
		private ScraperOperatingMode m_scraperOperatingMode = ScraperOperatingMode.Stopped;
		private ScraperOperatingState m_scraperOperatingState;

		/// <summary>
		/// Statement being scraped while InStatement; set only when its checkbox is on.
		/// </summary>
		private FinancialStatements m_scraperActiveStatement;
		/// <summary>
		/// Index into m_symbols of the next symbol to scrape; reset to 0 at each StartStatement
		/// step.
		/// </summary>
		private int m_scraperRecordIndex=0;
		/// <summary>
		/// Integer form of the FinancialStatements value under consideration; rewound only by Start
		/// from Stopped, so Pause keeps it.
		/// </summary>
		private int m_scraperStatementIndex=0;
		private ArrayList m_symbols;
		/// <summary>
		/// Failures within the current statement, incremented after the record is displayed, so the
		/// success figures use the count from before the current record.
		/// </summary>
		private int m_numFailures = 0;
		/// <summary>
		/// Number of statement checkboxes currently checked, kept by
		/// GetFinancialStatement_CheckedChanged to enable Start.
		/// </summary>
		private int m_numStatementsToScrape = 0;
		/// <summary>
		/// Text scrolled by updateMessage; doOperatingCycle replaces it with the current step's
		/// label.
		/// </summary>
		private string  m_runDisplayMessage = "Jane Doe, jdoe@contact.example";
		/// <summary>
		/// Scroll position for updateMessage, wrapping to 0 so the text restarts at the right edge.
		/// </summary>
		private int m_statusScrollOffset = 0;
		/// <summary>
		/// Created on each Start from Stopped and reused for every page of the run.
		/// </summary>
		private SHDocVw.InternetExplorer m_browser;
		/// <summary>
		/// Start of the current statement; feeds the elapsed-time label.
		/// </summary>
		private System.DateTime m_startScrapeTime;
		/// <summary>
		/// Time the previous record finished, or the statement started; the difference gives
		/// seconds per record.
		/// </summary>
		private System.DateTime m_startItemScrapeTime;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.CheckBox GetBalanceSheet;
		private System.Windows.Forms.CheckBox GetCashFlow;
		private System.Windows.Forms.CheckBox GetEquityInfo;
		private System.Windows.Forms.CheckBox GetIncomeStatement;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Label performanceMsg;
		private System.Windows.Forms.Label CurrentTickerDisplay;
		private System.Windows.Forms.Label CurrentRecordDisplay;
		private System.Windows.Forms.Label TotalRecordsDisplay;
		private System.Windows.Forms.Label TotalRecoveryDisplay;
		private System.Windows.Forms.Label SuccessPercentage;
		private System.Windows.Forms.Label SecondsPerRecord;
		private System.Windows.Forms.Label ElapsedTimeDisplay;
		private System.Windows.Forms.Label RemainingTimeDisplay;
		private System.Windows.Forms.Button startButton;
		private System.Windows.Forms.Button stopButton;
		private System.Windows.Forms.Button exitButton;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Data.OleDb.OleDbConnection MarketDBMS;
		/// <summary>
		/// Five-second timer started around each navigation in explorerRead; its Tick handler
		/// throws.
		/// </summary>
		private System.Windows.Forms.Timer timer1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		#region Intialization

		/// <summary>
		/// Loads and shuffles the symbols before the form shows; a missing ticker file makes
		/// File.Open throw, and since the form is constructed inside Main's try, that exception
		/// reaches Main's catch.
		/// </summary>
		public WebScraper()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			m_numStatementsToScrape = 0;
			ArrayList symbolList = loadTickerSymbols(TickerSymbolFile);
			m_symbols = randomizeList(symbolList);
			MarketDBMS.ConnectionString = DBMSConnection;
			// Hooking Idle is what drives scraping: each time the message queue empties,
			// doOperatingCycle performs one step, keeping the form responsive between records.
			System.Windows.Forms.Application.Idle += new EventHandler(doOperatingCycle);
			performanceMsg.Text = m_runDisplayMessage;
		}
		#endregion

		/// <summary>
		/// Cycles Stopped to Started to Paused and back to Started; Stop is enabled only while
		/// paused, so a run can be stopped from the UI only after pausing it.
		/// </summary>
		private void startButton_Click(object sender, System.EventArgs e)
		{
			if (m_scraperOperatingMode==ScraperOperatingMode.Stopped)
			{
				// Opened before the browser is created; every write uses this connection, and
				// stopScraper closes it.
				MarketDBMS.Open();
				m_browser =new InternetExplorerClass();
				m_scraperOperatingMode = ScraperOperatingMode.Started;
				m_scraperOperatingState = ScraperOperatingState.StartStatement;
				// Only a fresh start rewinds to the first statement; Continue from Paused leaves
				// the indexes as they were.
				m_scraperStatementIndex = 0;
				TotalRecordsDisplay.Text = m_symbols.Count.ToString();
				forceFieldUpdate(TotalRecordsDisplay);
				startButton.Text = "Pause";
				stopButton.Enabled = false;
			}
			else if (m_scraperOperatingMode==ScraperOperatingMode.Started)
			{
				// updateMessage is not called while paused, so the label is blanked rather than
				// left showing a frozen scroll frame.
				performanceMsg.Text = "";
				m_scraperOperatingMode = ScraperOperatingMode.Paused;
				startButton.Text = "Continue";
				stopButton.Enabled = true;
			}
			else if (m_scraperOperatingMode==ScraperOperatingMode.Paused)
			{
				m_scraperOperatingMode= ScraperOperatingMode.Started;
				startButton.Text = "Pause";
				stopButton.Enabled = false;
			}
		}

		/// <summary>
		/// Performs one step per call, returning early unless Started. Example with only Cash Flow
		/// and Equity checked: index 0 is unchecked so it increments; the next call picks CashFlows
		/// and goes InStatement; after the last symbol EndStatement moves to index 2; Income is
		/// unchecked so it increments; Equity is chosen; after its symbols the index becomes 4, not
		/// below Trading, so stopScraper runs.
		/// </summary>
		private void doOperatingCycle(object sender, System.EventArgs e)
		{
			if (m_scraperOperatingMode != ScraperOperatingMode.Started)
				return;
			// Scrolls the label one position per step, using the message set on the previous step.
			updateMessage(m_runDisplayMessage);
			switch (m_scraperOperatingState)
			{
				case ScraperOperatingState.StartStatement:
					m_runDisplayMessage = "STARTING";
					// Counters and timers restart for each statement, so progress and success rate
					// are per statement, not per run.
					TotalRecoveryDisplay.Text = "0";
					forceFieldUpdate(TotalRecoveryDisplay);
					m_startScrapeTime = m_startItemScrapeTime = System.DateTime.Now;
					SuccessPercentage.Text = "0";
					forceFieldUpdate(SuccessPercentage);
					m_numFailures=0;
					m_scraperRecordIndex = 0;
					switch (m_scraperStatementIndex)
					{
						// An unchecked statement only advances the index and stays in
						// StartStatement, so the next idle step tests the following statement.
						case (int)FinancialStatements.BalanceSheet:
							if (GetBalanceSheet.Checked)
							{							
								m_scraperActiveStatement = FinancialStatements.BalanceSheet;
								m_scraperOperatingState=ScraperOperatingState.InStatement;
								m_runDisplayMessage = "BALANCE SHEET";
							}
							else
								m_scraperStatementIndex++;
							break;
						case (int)FinancialStatements.CashFlows:
							if (GetCashFlow.Checked)							
							{
								m_scraperActiveStatement = FinancialStatements.CashFlows;				
								m_scraperOperatingState=ScraperOperatingState.InStatement;
								m_runDisplayMessage = "CASH FLOW";
							}
							else
								m_scraperStatementIndex++;
							break;
						case (int)FinancialStatements.Income:
							if (GetIncomeStatement.Checked)
							{
								m_scraperActiveStatement = FinancialStatements.Income;				
								m_scraperOperatingState=ScraperOperatingState.InStatement;
								m_runDisplayMessage = "INCOME STMNT";
							}
							else
								m_scraperStatementIndex++;
							break;
						// Equity is the last statement in the walk, so an unchecked Equity box
						// ends the run here rather than advancing.
						case (int)FinancialStatements.Equity:
							if (GetEquityInfo.Checked)						
							{
								m_scraperActiveStatement = FinancialStatements.Equity;				
								m_scraperOperatingState=ScraperOperatingState.InStatement;
								m_runDisplayMessage = "EQUITY INFO";
							}
							else
								stopScraper();
							break;
					}
					break;
				case ScraperOperatingState.InStatement:
					// Reaching the end of the list is detected on the step after the last symbol,
					// not during it.
					if (m_scraperRecordIndex>=m_symbols.Count)
					{
						m_scraperOperatingState = ScraperOperatingState.EndStatement;
					}
					else
					{
						// The post-increment passes the current index and moves on to the next
						// symbol in one step.
						scrapeFinancialInformation(m_browser, m_scraperActiveStatement,m_scraperRecordIndex++);				
					}
					break;
				case ScraperOperatingState.EndStatement:
					m_runDisplayMessage = "FINISH STMNT";
					m_scraperStatementIndex++;
					// Trading is 4, one past Equity, so after Equity the run stops; Trading and
					// UserExpressions are never scraped here.
					if (m_scraperStatementIndex < (int)FinancialStatements.Trading)
						m_scraperOperatingState = ScraperOperatingState.StartStatement;
					else 	
						stopScraper();
					break;
			}
			// The paint message this queues gives the message loop work, so Idle is raised again
			// afterwards and the next step runs; without it the cycle would wait for some other
			// input.
			Invalidate(false);
			return;
		}
		
		/// <summary>
		/// Fetches and parses one symbol, then refreshes the progress display with the outcome.
		/// </summary>
		private void scrapeFinancialInformation(SHDocVw.InternetExplorer ie, FinancialStatements scrapeSource, int recordIndex)
		{
			bool lastRecordSucceeded = processRecord(ie,scrapeSource,(string)m_symbols[recordIndex]);
			updateProgressMonitorFields(recordIndex,lastRecordSucceeded);
		}

		/// <summary>
		/// Returns true only if a page was read, is longer than 1500 characters and the statement
		/// parser reported data; a missing or short body counts as a failure without being parsed.
		/// </summary>
		private bool processRecord(InternetExplorer ie, FinancialStatements srt, string sym)
		{
			string web_page_address = "";
			switch (srt)
			{
				case FinancialStatements.BalanceSheet:
					web_page_address = balanceSheetURL(sym);
					break;
				case FinancialStatements.Income:
					web_page_address = incomeStatementURL(sym);
					break;
				case FinancialStatements.CashFlows:				
					web_page_address = cashFlowURL(sym);
					break;
				case FinancialStatements.Equity:
					web_page_address = equityStatementURL(sym);
					break;
			}
			string bodyText = explorerRead(web_page_address,ie);
			bool succeeded = false;
			if (bodyText!=null && bodyText.Length>1500)
			{
				switch (srt)
				{
					case FinancialStatements.BalanceSheet:

						succeeded = processBalanceSheetRecord(sym,bodyText);						
						break;
					case FinancialStatements.Income:
						succeeded = processIncomeRecord(sym,bodyText);
						break;
					case FinancialStatements.CashFlows:
						succeeded = processCashFlowRecord(sym,bodyText);						
						break;
					case FinancialStatements.Equity:
						succeeded = processEquityRecord(sym,bodyText);						
						break;
				}
			}
			return succeeded;
		}

		/// <summary>
		/// Example: 200 symbols, currentIndex 49 succeeding with 4 earlier failures: progress
		/// 49/200 = 0.245 gives bar value 245 of 1000, recovered shows 49+1-4 = 46, and success
		/// shows 46/50 = 92.00.
		/// </summary>
		private void updateProgressMonitorFields(int currentIndex, bool lastResultSuccessful)
		{
			CurrentTickerDisplay.Text = (string)m_symbols[currentIndex];
			if (lastResultSuccessful)
				CurrentTickerDisplay.BackColor = Color.LightGreen;
			else 
				CurrentTickerDisplay.BackColor = Color.LightPink;
			CurrentTickerDisplay.Invalidate(true);
			CurrentTickerDisplay.Update();
			// Uses the index before this record, so the bar stays below Maximum even on the last
			// symbol.
			float prog = (float)currentIndex/m_symbols.Count;
			progressBar1.Value = (int)(prog*progressBar1.Maximum);
			forceFieldUpdate(progressBar1);
			CurrentRecordDisplay.Text = currentIndex.ToString();
			forceFieldUpdate(CurrentRecordDisplay);
			if (lastResultSuccessful)
			{
				TotalRecoveryDisplay.Text = (currentIndex+1-m_numFailures).ToString();
				forceFieldUpdate(TotalRecoveryDisplay);
				float reliability = ((float)currentIndex+1-m_numFailures)/(currentIndex+1);
				SuccessPercentage.Text = (reliability*100).ToString("0.00");
				forceFieldUpdate(SuccessPercentage);
			}
			else
				m_numFailures++;
			System.DateTime tnow = System.DateTime.Now;
			// Time since the previous record finished, so it includes display updates as well as
			// the page load.
			TimeSpan ts  = tnow-m_startItemScrapeTime;
			SecondsPerRecord.Text = ((ts.TotalMilliseconds)/1000).ToString("0.00");
			forceFieldUpdate(SecondsPerRecord);
			TimeSpan tes = tnow-m_startScrapeTime;
			ElapsedTimeDisplay.Text = timespanString(tes);
			forceFieldUpdate(ElapsedTimeDisplay);
			// The remaining estimate is the last record's time multiplied by the records left,
			// counting the current one: 2 s with 151 left gives 302 s, shown as 00:05:02.
			TimeSpan trs = new TimeSpan(ts.Ticks*(m_symbols.Count-currentIndex));
			RemainingTimeDisplay.Text = timespanString(trs);
			forceFieldUpdate(RemainingTimeDisplay);
			// Becomes the start point for the next record's timing.
			m_startItemScrapeTime = tnow;		
		}

		/// <summary>
		/// The first character of the symbol selects the folder, so symbol ABC gives
		/// FinancialDataSite + /fin/l/A/ABC_qb.html; loadTickerSymbols drops blank lines, so
		/// Substring(0,1) always has a character to take.
		/// </summary>
		private string balanceSheetURL(string sym)
		{
			string prefix = sym.Substring(0,1);
			return FinancialDataSite + "/fin/l/" + prefix +"/"+sym+"_qb.html";
		}

		/// <summary>
		/// Same layout as the balance sheet address, with the _qc suffix.
		/// </summary>
		private string cashFlowURL(string sym)
		{
			string prefix = sym.Substring(0,1);
			return FinancialDataSite + "/fin/l/" + prefix +"/"+sym+"_qc.html";
		}

		/// <summary>
		/// Same folder as the other statement pages, but with no suffix.
		/// </summary>
		private string incomeStatementURL(string sym)
		{
			string prefix = sym.Substring(0,1);
			return FinancialDataSite + "/fin/l/" + prefix +"/"+sym+".html";
		}

		/// <summary>
		/// Uses the /p/ tree instead of /fin/l/, with the same first-character folder.
		/// </summary>
		private string equityStatementURL(string sym)
		{
			string prefix = sym.Substring(0,1);
			return FinancialDataSite + "/p/" + prefix +"/"+sym+".html";
		}
		
		/// <summary>
		/// Returns the page body as plain text, or null when Navigate throws or the page does not
		/// reach READYSTATE_COMPLETE within the poll budget.
		/// </summary>
		private string explorerRead(string web_page_address, InternetExplorer ie)
		{
			// Navigate takes its optional arguments by reference, so they need variables: o goes
			// in as the flags and k as target, post data and headers.
			object o = 0;
			object k = "";			
			try 
			{
				// Started before navigating so a hang inside Navigate is covered too; every return
				// path stops it again.
				timer1.Interval = 5000;
				timer1.Start();
				ie.Navigate(web_page_address,ref o, ref k,ref k,ref k);
			}
			catch (Exception)
			{				
				timer1.Stop();
				return null;
			}
			int loadTries = 0;
			// Polls every 100 ms while DoEvents keeps the form and browser events flowing; after
			// 26 sleeps, about 2.6 seconds plus event time, the read counts as failed.
			while (ie.ReadyState != tagREADYSTATE.READYSTATE_COMPLETE)
			{
				System.Windows.Forms.Application.DoEvents();
				System.Threading.Thread.Sleep(100);
				loadTries++;
				if (loadTries>25)
				{
					timer1.Stop();
					return null;
				}
			}
			timer1.Stop();
			IHTMLDocument2 doc = ie.Document as IHTMLDocument2;
			// outerText gives the rendered text of the body without markup, which is what the
			// label-based patterns search.
			return doc.body.outerText;
		}

		#region Scraper Specific Handling Functions

		/// <summary>
		/// Each directive pairs a key with a regex whose named group has the same name, and
		/// writeGenericRecord also uses the key as the QuarterlyBalance column name, so all three
		/// must agree. Directives are searched in array order from a moving offset, so they must
		/// follow the order of rows on the page.
		/// </summary>
		private bool processBalanceSheetRecord(string sym, string theBodyIn)
		{
			ItemParseDirective[] directives = new ItemParseDirective[29];
			directives[0] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"POSTDATE","\\s*Period Ending(?<POSTDATE>.+)",ScrapeDataType.Dates,4);
			directives[1] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"CASH","\\s*Cash And Cash Equivalents(?<CASH>.+)",ScrapeDataType.Dollars,4);
			directives[2] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"STI","\\s*Short Term Investments(?<STI>.+)",ScrapeDataType.Dollars,4);
			directives[3] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"NR","\\s*Net Receivables(?<NR>.+)",ScrapeDataType.Dollars,4);
			directives[4] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"I","\\s*Inventory(?<I>.+)",ScrapeDataType.Dollars,4);
			directives[5] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"OCA","\\s*Other Current Assets(?<OCA>.+)",ScrapeDataType.Dollars,4);
			directives[6] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"LTI","\\s*Long Term Investments(?<LTI>.+)",ScrapeDataType.Dollars,4);
			directives[7] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"TA","\\s*Property Plant And Equipment(?<TA>.+)",ScrapeDataType.Dollars,4);
			directives[8] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"GW","\\s*Goodwill(?<GW>.+)",ScrapeDataType.Dollars,4);
			directives[9] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"IA","\\s*Intangible Assets(?<IA>.+)",ScrapeDataType.Dollars,4);
			directives[10] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"AA","\\s*Accumulated Amortization(?<AA>.+)",ScrapeDataType.Dollars,4);
			directives[11] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"OA","\\s*Other Assets(?<OA>.+)",ScrapeDataType.Dollars,4);
			directives[12] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"DLTAC","\\s*Deferred Long Term Asset Charges(?<DLTAC>.+)",ScrapeDataType.Dollars,4);
			directives[13] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"AP","\\s*Payables And Accrued Expenses(?<AP>.+)",ScrapeDataType.Dollars,4);
			directives[14] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"DPAY","\\s*Short Term And Current Long Term Debt(?<DPAY>.+)",ScrapeDataType.Dollars,4);
			directives[15] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"OCL","\\s*Other Current Liabilities(?<OCL>.+)",ScrapeDataType.Dollars,4);
			directives[16] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"LTD","\\s*Long Term Debt(?<LTD>.+)",ScrapeDataType.Dollars,4);
			directives[17] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"OL","\\s*Other Liabilities(?<OL>.+)",ScrapeDataType.Dollars,4);
			directives[18] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"DLTLC","\\s*Deferred Long Term Liability Charges(?<DLTLC>.+)",ScrapeDataType.Dollars,4);
			directives[19] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"MI","\\s*Minority Interest(?<MI>.+)",ScrapeDataType.Dollars,4);
			directives[20] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"NG","\\s*Negative Goodwill(?<NG>.+)",ScrapeDataType.Dollars,4);
			directives[21] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"OW","\\s*Misc Stocks Options Warrants(?<OW>.+)",ScrapeDataType.Dollars,4);
			directives[22] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"RPS","\\s*Redeemable Preferred Stock(?<RPS>.+)",ScrapeDataType.Dollars,4);
			// Listed after Redeemable Preferred Stock so the search starts past that line and does
			// not pick up its tail.
			directives[23] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"PS","\\s*Preferred Stock(?<PS>.+)",ScrapeDataType.Dollars,4);
			directives[24] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"CS","\\s*Common Stock(?<CS>.+)",ScrapeDataType.Dollars,4);
			directives[25] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"RE","\\s*Retained Earnings(?<RE>.+)",ScrapeDataType.Dollars,4);
			directives[26] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"TS","\\s*Treasury Stock(?<TS>.+)",ScrapeDataType.Dollars,4);
			directives[27] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"CAPS","\\s*Capital Surplus(?<CAPS>.+)",ScrapeDataType.Dollars,4);
			directives[28] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"OSE","\\s*Other Stockholder Equity(?<OSE>.+)",ScrapeDataType.Dollars,4);

			// Set by processGenericRecord to the number of dates found, which is how many rows get
			// written.
			int columnsRead = 0;
			Hashtable databucket = processGenericRecord(theBodyIn,directives,out columnsRead);
			// Any stored key counts, including a null left by an unparsed date, so a page whose
			// dates did not parse returns true but writes no rows because columnsRead stays 0.
			if (databucket.Count > 0)
			{
				writeGenericRecord("QuarterlyBalance",sym,databucket,columnsRead);
				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// Same scheme as the balance sheet, written to QuarterlyCashFlow; here the date label
		/// includes a colon.
		/// </summary>
		private bool processCashFlowRecord(string sym, string theBodyIn)
		{
			ItemParseDirective[] directives = new ItemParseDirective[15];
			directives[0] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"POSTDATE","\\s*Period Ending:(?<POSTDATE>.+)",ScrapeDataType.Dates,4);
			directives[1] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"DEPR","\\s*Depreciation(?<DEPR>.+)",ScrapeDataType.Dollars,4);
			directives[2] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"ADNI","\\s*Adjustments To Net Income(?<ADNI>.+)",ScrapeDataType.Dollars,4);
			directives[3] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"CAR","\\s*Changes In Accounts Receivables(?<CAR>.+)",ScrapeDataType.Dollars,4);
			directives[4] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"CL","\\s*Changes In Liabilities(?<CL>.+)",ScrapeDataType.Dollars,4);
			directives[5] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"CI","\\s*Changes In Inventories(?<CI>.+)",ScrapeDataType.Dollars,4);
			directives[6] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"COOA","\\s*Changes In Other Operating Activities(?<COOA>.+)",ScrapeDataType.Dollars,4);
			directives[7] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"CE","\\s*Capital Expenditures(?<CE>.+)",ScrapeDataType.Dollars,4);
			directives[8] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"INV","\\s*Investments(?<INV>.+)",ScrapeDataType.Dollars,4);
			directives[9] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"OCFIA","\\s*Other Cashflows From Investing Activities(?<OCFIA>.+)",ScrapeDataType.Dollars,4);
			directives[10] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"DP","\\s*Dividends Paid(?<DP>.+)",ScrapeDataType.Dollars,4);
			directives[11] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"SPS","\\s*Sale Purchase Of Stock(?<SPS>.+)",ScrapeDataType.Dollars,4);
			directives[12] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"NB","\\s*Net Borrowings(?<NB>.+)",ScrapeDataType.Dollars,4);
			directives[13] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"OCFFA","\\s*Other Cashflows From Financing Activities(?<OCFFA>.+)",ScrapeDataType.Dollars,4);
			directives[14] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"EER","\\s*Effect Of Exchange Rate(?<EER>.+)",ScrapeDataType.Dollars,4);
			
			int columnsRead = 0;
			Hashtable databucket = processGenericRecord(theBodyIn,directives,out columnsRead);
			if (databucket.Count > 0)
			{
				writeGenericRecord("QuarterlyCashFlow",sym,databucket,columnsRead);
				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// Same scheme again, written to QuarterlyIncome.
		/// </summary>
		private bool processIncomeRecord(string sym, string theBodyIn)
		{
			ItemParseDirective[] directives = new ItemParseDirective[17];
			directives[0] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"POSTDATE","\\s*Period Ending:(?<POSTDATE>.+)",ScrapeDataType.Dates,4);
			directives[1] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"REVENUES","\\s*Total Revenue(?<REVENUES>.+)",ScrapeDataType.Dollars,4);
			directives[2] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"COGS","\\s*Cost Of Revenue(?<COGS>.+)",ScrapeDataType.Dollars,4);
			directives[3] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"RD","\\s*Research And Development(?<RD>.+)",ScrapeDataType.Dollars,4);
			directives[4] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"SGA","\\s*Selling General And Administrative Expenses(?<SGA>.+)",ScrapeDataType.Dollars,4);
			directives[5] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"NR","\\s*Non Recurring(?<NR>.+)",ScrapeDataType.Dollars,4);
			directives[6] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"OX","\\s*Other Operating Expenses(?<OX>.+)",ScrapeDataType.Dollars,4);
			directives[7] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"OIN","\\s*Total Other Income And Expenses Net(?<OIN>.+)",ScrapeDataType.Dollars,4);
			directives[8] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"INTEREST","\\s*Interest Expense(?<INTEREST>.+)",ScrapeDataType.Dollars,4);
			directives[9] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"IT","\\s*Income Tax Expense(?<IT>.+)",ScrapeDataType.Dollars,4);
			directives[10] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"NIUC","\\s*Equity Earnings Or Loss Unconsolidated Subsidiary(?<NIUC>.+)",ScrapeDataType.Dollars,4);
			directives[11] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"MINT","\\s*Minority Interest(?<MINT>.+)",ScrapeDataType.Dollars,4);
			directives[12] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"DO","\\s*Discontinued Operations(?<DO>.+)",ScrapeDataType.Dollars,4);
			directives[13] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"EI","\\s*Extraordinary Items(?<EI>.+)",ScrapeDataType.Dollars,4);
			directives[14] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"AC","\\s*Effect Of Accounting Changes(?<AC>.+)",ScrapeDataType.Dollars,4);
			directives[15] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"OTHER","\\s*Other Items(?<OTHER>.+)",ScrapeDataType.Dollars,4);
			directives[16] = new ItemParseDirective(FinancialStatements.BalanceSheet,
				"PSA","\\s*Preferred Stock And Other Adjustments(?<PSA>.+)",ScrapeDataType.Dollars,4);
			
			int columnsRead = 0;
			Hashtable databucket = processGenericRecord(theBodyIn,directives,out columnsRead);
			if (databucket.Count > 0)
			{
				writeGenericRecord("QuarterlyIncome",sym,databucket,columnsRead);
				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// Runs every directive against the body in order, storing the parsed array under each
		/// directive's key. Labels that are not found are simply absent from the table and do not
		/// move the offset, so later labels are still searched from the last hit. columnsRead comes
		/// from the POSTDATE date count and stays 0 when no dates parse.
		/// </summary>
		private Hashtable processGenericRecord(string theBodyIn, 
			ItemParseDirective[] directives, out int columnsRead)
		{
			// raw body arrives with off \n start chars - correct them
			string bodyin = theBodyIn.Replace("\r","\r\n");
			// Passed by reference to grabData; each hit moves it past the matched line.
			int offset =0;  // parser search index
			string[] responseVals;
			// Reused one-element array naming the capture group to return.
			string[] vars = new string[1];
			Hashtable datastore = new Hashtable();
			columnsRead =0;
			for (int i=0;i <directives.Length;i++)
			{
				// Overwrites the directive's id with its position in this array.
				directives[i].m_recordID = i;// ensures unique identifier
				vars[0]=directives[i].m_key; // get key to coordinate what to grab
				// The pattern's .+ stops at a line break, so the capture is the rest of that row,
				// holding all its column values.
				responseVals = grabData(bodyin,directives[i].m_pattern,vars,ref offset);
				if (responseVals!=null)
				{
					switch (directives[i].m_dataType)
					{
						case ScrapeDataType.Dates:
							datastore[directives[i].m_key] = 
								parseDateData(responseVals[0].Trim(),directives[i].m_numColumns);
							// A failed date parse stores null, which leaves columnsRead unchanged.
							if (datastore[directives[i].m_key] != null)
								columnsRead = ((DateTime[])datastore[directives[i].m_key]).Length;
							break;
						case ScrapeDataType.Dollars:
							datastore[directives[i].m_key] = 
								parseNumericData(responseVals[0].Trim(),directives[i].m_numColumns);
							break;
						case ScrapeDataType.Numbers:
							datastore[directives[i].m_key] = 
								parseNumericData(responseVals[0].Trim(),directives[i].m_numColumns);
							break;
					}
				}
			}
			return datastore;
		}

		/// <summary>
		/// Reads single-value fields in page order, substituting defaults when a label is missing,
		/// then writes three quarterly rows running from six months back to three months ahead,
		/// adjusting shares outstanding for the most recent split.
		/// </summary>
		private bool processEquityRecord(string sym, string theBodyIn)
		{
			// raw body arrives with off \n start chars - correct them
			string bodyin = theBodyIn.Replace("\r","\r\n");
			int offset =0;  // parser search index
			string[] responseVals;
			// Each label search resumes after the previous hit, so a missing Employees line does
			// not stop Sector from being found, but a field placed earlier on the page than the
			// one before it is not found.
			responseVals = grabData(bodyin,"\\s*Employees.+:(?<emp>.+)",
				new string[] {"emp"},ref offset);	
			string employees;
			if (responseVals!=null)
				employees = responseVals[0].Trim();
			else
				employees = "1";
			responseVals = grabData(bodyin,"\\s*Sector:(?<sct>.+)",
				new string[] {"sct"},ref offset);		
			string sector;
			if (responseVals!=null)
				sector = responseVals[0].Trim();
			else
				sector = "Unknown";
			// Only the digits before the percent sign are captured, e.g. 65 from Institutional:
			// 65%.
			responseVals = grabData(bodyin,"\\s*Institutional:(?<inst>\\s*[0-9]+)%",
				new string[] {"inst"},ref offset);
			string instOwn;
			if (responseVals!=null)
				instOwn = responseVals[0].Trim();
			else
				instOwn = "0";
			responseVals = grabData(bodyin,"Shares Outstanding(?<so>.+)",
				new string[] {"so"},ref offset);	
			string shareout;
			if (responseVals!=null)
				shareout = responseVals[0].Trim();
			else
				shareout = "0";
			responseVals = grabData(bodyin,"Last Split(?<ls>.+)",
				new string[] {"ls"},ref offset);
			string lastSplit;
			if (responseVals!=null)
				lastSplit = responseVals[0].Trim();
			else
				lastSplit  = "NONE";
			responseVals = grabData(bodyin,"Float(?<ft>.+)",
				new string[] {"ft"},ref offset);
			string shareFloat;
			if (responseVals!=null)
				shareFloat = responseVals[0].Trim();
			else
				shareFloat = "0";
			responseVals = grabData(bodyin,"Shares Short(?<ss>.+)",
				new string[] {"ss"},ref offset);
			string shareShort;
			if (responseVals!=null)
				shareShort = responseVals[0].Trim();
			else
				shareShort = "0";

			float empCount = new FinancialValue(employees).Value;
			// Stored as a fraction, so 65 becomes 0.65.
			float instutionalOwn = new FinancialValue(instOwn).Value/100;
			float sharesOut = new FinancialValue(shareout).Value;
			float theFloat = new FinancialValue(shareFloat).Value;
			float shorts = new FinancialValue(shareShort).Value;
			// Defaults describe no split: a factor of 1 on a date before every quarter window, so
			// no share count is divided.
			System.DateTime splitDate = new DateTime(1970,1,1);
			float splitvalue =1;
			if (lastSplit.ToUpper()!="NONE")
			{
				int offset2 = 0;
				// Expects text of the form factor F on DATE; a fresh offset is used because this
				// searches the captured split text, not the page.
				responseVals = grabData(lastSplit,"factor\\s(?<fct>.+)\\son\\s(?<dat>.+)",
					new string[] {"fct","dat"},ref offset2);
				if (responseVals!=null)
				{
					string splitVal = responseVals[0].Trim();
					string splitDt = responseVals[1].Trim();
					splitvalue = new FinancialValue(splitVal).Value;
					splitDate = System.DateTime.Parse(splitDt);
				}
			}

			// Three windows, starting six months ago, three months ago and now, each three months
			// long; the loop ends when the start reaches now plus three months.
			System.DateTime fromDate = System.DateTime.Now.AddMonths(-6);
			System.DateTime toDate = System.DateTime.Now.AddMonths(3);
			while (fromDate < toDate)
			{
				System.DateTime thisDate = fromDate.AddMonths(3);
				float myDays = -1;
				float thisOut;
				// Example: a split factor of 2 falling 40 days after the first window's start
				// gives that window sharesOut/2 and CHGDATE 40; the later windows start after the
				// split, so they get the full sharesOut and -1.
				if (fromDate<=splitDate)
				{
					thisOut = sharesOut/splitvalue;
					if (thisDate>splitDate)
					{
						TimeSpan ts1 = splitDate - fromDate;
						myDays  = ts1.Days;
					}
				}
				else
				{ 
					thisOut = sharesOut;
				}

				writeCustomEquityRecord(sym,fromDate,myDays,empCount,instutionalOwn,
					thisOut,theFloat,shorts,sector);
				fromDate = thisDate;
			}
			
			// Reports success even when every field fell back to its default.
			return true;
		}

		#endregion

		#region Generic parsing Functions 


		/// <summary>
		/// Collects every word, day-comma, year date in the row, so a row with two such dates gives
		/// a two-element array; the length follows the matches, not nCols.
		/// </summary>
		private System.DateTime[] parseDateData(string datastring, int nCols)
		{
			Regex ourFormats = new Regex("\\w+\\s+\\d+,\\s+\\d+");
			MatchCollection matches = ourFormats.Matches(datastring);
			if (matches.Count==0)  // no values - just bail out
				return null;
			DateTime[] datescollected = new DateTime[matches.Count];
			for (int i=0;i < matches.Count;i++)
			{
				// DateTime.Parse uses the current culture, so month names must be readable in it.
				datescollected[i]=DateTime.Parse(matches[i].Value); 
			}
			return datescollected;
		}

		/// <summary>
		/// Splits a row into nCols numbers, scanning left to right: commas are dropped, a leading
		/// '(' or '-' makes the value negative, '$' is skipped, N/A counts as 0, and columns past
		/// the end of the text are 0. Example with nCols 4: (1,200) 3.5 gives -1200, 3.5, 0, 0.
		/// </summary>
		private double[] parseNumericData(string datastring, int nCols)
		{
			int datosPos = 0;
			bool isNegative = false;
			bool isParenthisized = false;
			// Not reset between columns: once one value had a '$', a later '$' ends the number
			// being read.
			bool dollared  = false;
			double[] itemsCollected = new double[nCols];
			string rawNum = "";

			for (int i = 0; i < nCols ; i++)
			{
				// The text ran out before all columns were filled; the remaining slots stay 0.
				if (datosPos>=datastring.Length)
				{
					itemsCollected[i] = 0;
					continue;
				}

				isNegative = false;
				isParenthisized = false;
				if (datastring[datosPos] == '(')
				{
					isNegative = true;
					isParenthisized = true;
					datosPos++;
				}
				else if (datastring[datosPos] == '-')
				{
					isNegative = true;
					isParenthisized = false;
					datosPos++;
				}
				else if (datastring[datosPos] == 'N' && datastring[datosPos+1] == '/'
					&& datastring[datosPos+2] == 'A')
				{
					// N/A takes up a column with value 0 and skips its three characters.
					itemsCollected[i] = 0;
					datosPos+=3;
					continue;
				}
				if (datastring[datosPos] == '$')
				{
					dollared = true;
					datosPos++;
				}
				int breakpoint = -1;
				bool reading = true;
				while (reading)
				{
					// '$' after a dollar value, '(' and 'N' end the current number because they
					// begin the next column.
					if (datosPos>=datastring.Length || (dollared && datastring[datosPos]=='$') 
						|| datastring[datosPos] == '(' || datastring[datosPos] == 'N')
					{
						reading = false;
						continue;
					}
					if (datastring[datosPos] == ',')
					{
						// Thousands separators are skipped; breakpoint only records where the last
						// one was.
						breakpoint = datosPos++;
						continue;
					}
					if (datastring[datosPos] == '.')
					{
						rawNum += datastring[datosPos++];
						continue;
					}
					if (datastring[datosPos]>='0' && datastring[datosPos]<='9')
					{
						rawNum += datastring[datosPos++];
						continue;
					}
					if (datastring[datosPos] == ')')
					{
						// A ')' closes only a parenthesized value; otherwise it falls through to
						// the generic handling below.
						if (isParenthisized)
						{
							datosPos++;
							reading = false;
							continue;
						}
					}
					// any other character ends the number, or is skipped before it
					if (rawNum.Length > 0)
						reading = false;
					else
						datosPos++;
				}
				// if we got here we should have one clean number to assign; none leaves 0
				if (rawNum.Length > 0)
					itemsCollected[i] = double.Parse(rawNum,
						System.Globalization.CultureInfo.InvariantCulture)*((isNegative)?-1:1);
				// Cleared for the next column; isNegative is reset at the top of the loop.
				rawNum = "";
			}
			return itemsCollected;
		}

		/// <summary>
		/// Runs keyString from offset to the end of bulkText and returns the named groups listed in
		/// vars, in that order, or null when nothing matches; on success offset moves to the end of
		/// the match so the next call searches after it.
		/// </summary>
		private string[] grabData(string bulkText, string keyString, string[] vars,ref int offset)
		{
			Regex keyGrabber = new Regex(keyString);
			Match m = keyGrabber.Match(bulkText,
				offset,bulkText.Length-offset);
			if (m == null) 
				return null;
			if (!m.Success)
				return null;
			string[] resultString = new string[vars.Length];
			for (int i=0;i<vars.Length;i++)
			{
				// Result with ${name} substitutes that group's captured text, giving an empty
				// string for a group that took no part in the match.
				resultString[i]=m.Result("${"+vars[i]+"}");
			}
			offset = m.Index+m.Length;
			return resultString;
		}

		#endregion

		#region Write Functions

		/// <summary>
		/// Writes columnsRead rows for one symbol, row j taking element j of each stored array, so
		/// POSTDATE[j] pairs with the j-th value of every other item.
		/// </summary>
		private void writeGenericRecord(string theTable, string sym, 
			Hashtable databucket, int columnsRead)
		{
			// Keys are copied once so the column list and the parameters below follow the same
			// order; OLE DB binds parameters by position, not by name.
			string[] bucketKeys = new string[databucket.Count];
			IDictionaryEnumerator iterBucket = databucket.GetEnumerator();
			int cnter = 0;
			while (iterBucket.MoveNext())
			{
				bucketKeys[cnter++] = (string)iterBucket.Key;
			}
			string ins = "INSERT INTO " + theTable + " ";
			string vls = "";
			for (int i=0 ; i < bucketKeys.Length;i++)
			{
				if (i==0)
				{
					ins += " (SYMBOL,";
					vls += "Values(@symbol,";
				}
				else
				{
					ins += ",";
					vls += ",";
				}
				ins += bucketKeys[i];
				vls += "@" + bucketKeys[i].ToLower();
			}
			// Example with keys POSTDATE and CASH: INSERT INTO QuarterlyBalance
			// (SYMBOL,POSTDATE,CASH)Values(@symbol,@postdate,@cash).
			ins += ")"+vls+")";
			for (int j=0;j < columnsRead;j++)
			{
				OleDbCommand cmdAddCmd = new OleDbCommand(ins);
				// The symbol parameter goes in only when the column list, with its leading SYMBOL,
				// was built.
				if (bucketKeys.Length > 0)
					cmdAddCmd.Parameters.Add("@symbol", sym);
				
				for (int i=0 ; i < bucketKeys.Length;i++)
				{
					string currentKey = "@" + bucketKeys[i].ToLower();
					// POSTDATE holds DateTime[] and the other non-string values hold double[]; a
					// string value is bound unchanged for every row.
					if (bucketKeys[i].Equals("POSTDATE")&&
						!(databucket[bucketKeys[i]] is string ))
					{
						DateTime[] dateCollector =(DateTime[])databucket[bucketKeys[i]];
						DateTime x = dateCollector[j];
						// Dates and numbers are bound as strings formatted by the current culture.
						cmdAddCmd.Parameters.Add(currentKey,
							x.ToShortDateString());
					}
					else if (!(databucket[bucketKeys[i]] is string ))
					{
						// parse row string to populate the parameterized
						// insert string with a numeric datatype
						double[] collector =(double[])databucket[bucketKeys[i]];
						double x = collector[j];
						cmdAddCmd.Parameters.Add(currentKey,
							x.ToString());
					}
					else
					{
						string x = (string)databucket[bucketKeys[i]];
						cmdAddCmd.Parameters.Add(currentKey,
							x);
					}
				}
				// Each row executes separately, so an error affects only that row.
				try 
				{ 
					cmdAddCmd.Connection = MarketDBMS;
					cmdAddCmd.ExecuteNonQuery();
				}
				catch (OleDbException oleex)
				{
					// OleDbExceptions with this ErrorCode skip the row silently and the loop moves
					// on; any other error asks the user, and Cancel exits the application.
					if (oleex.ErrorCode==-2147467259)
						continue;
					string errmsg = oleex.ToString();
					if (MessageBox.Show(errmsg,"Database Error",
						MessageBoxButtons.OKCancel,MessageBoxIcon.Information)==DialogResult.Cancel)
						System.Windows.Forms.Application.Exit();
				}
				catch (Exception ex)
				{	
					string errmsg = ex.ToString();
					if (MessageBox.Show(errmsg,"Generic Error",
						MessageBoxButtons.OKCancel,MessageBoxIcon.Information)==DialogResult.Cancel)
						System.Windows.Forms.Application.Exit();
				}
			}
			
		}

		/// <summary>
		/// Writes one QuarterlyEquity row, with every value bound as a string formatted by the
		/// current culture.
		/// </summary>
		private void writeCustomEquityRecord(string sym,DateTime forDate,float chgDateOffset,
			float empcount, float instown, float sout, float thefloat, float shorts,string sector)
		{
			// Parameter order must match the column list, since OLE DB binds by position.
			string ins = "INSERT INTO QuarterlyEquity (SYMBOL,POSTDATE,CHGDATE," +
				"SHARESOUT,FLOATOUT,SHORTED,EMPLOYEES,INSTOWN) " +
				"Values(@sym,@pdt,@cdt,@sot,@flt,@srt,@emp,@ion)";
			OleDbCommand cmd = new OleDbCommand(ins);
			cmd.Parameters.Add("@sym",sym);
			cmd.Parameters.Add("@pdt",forDate.ToShortDateString());
			cmd.Parameters.Add("@cdt",chgDateOffset.ToString());
			cmd.Parameters.Add("@sot",sout.ToString());
			cmd.Parameters.Add("@flt",thefloat.ToString());
			cmd.Parameters.Add("@srt",shorts.ToString());
			cmd.Parameters.Add("@emp",empcount.ToString());
			cmd.Parameters.Add("@ion",instown.ToString());
			cmd.Connection = MarketDBMS;
			try 
			{ 
				cmd.ExecuteNonQuery();
			}
			catch (OleDbException oleex)
			{
				// Same handling as writeGenericRecord: this ErrorCode is ignored, other errors
				// prompt, and Cancel exits.
				if (oleex.ErrorCode==-2147467259)
					return;
				string errmsg = oleex.ToString();
				if (MessageBox.Show(errmsg,"Database Error",
					MessageBoxButtons.OKCancel,MessageBoxIcon.Information)==DialogResult.Cancel)
					System.Windows.Forms.Application.Exit();
			}
			catch (Exception ex)
			{	
				string errmsg = ex.ToString();
				if (MessageBox.Show(errmsg,"Generic Error",
					MessageBoxButtons.OKCancel,MessageBoxIcon.Information)==DialogResult.Cancel)
					System.Windows.Forms.Application.Exit();
			}
		}

		#endregion

		/// <summary>
		/// Shows only the hours, minutes and seconds components, so days are dropped: 26 hours
		/// reads as 02:00:00.
		/// </summary>
		private string timespanString(TimeSpan theSpan)
		{
			int hours = theSpan.Hours;
			int minutes = theSpan.Minutes;
			int seconds = theSpan.Seconds;
			return hours.ToString("00")+":"+minutes.ToString("00")+":"+seconds.ToString("00");
		}

		/// <summary>
		/// Invalidate plus Update repaints the control at once, needed because the running step
		/// keeps the message loop from painting it.
		/// </summary>
		private void forceFieldUpdate(Control c)
		{
			c.Invalidate();
			c.Update();
		}
	
		/// <summary>
		/// Scrolls msgtext right to left across a 60-character field, one position per call. With
		/// an 8-character message, offset 0 pads it to 52 so it sits near the right, each call
		/// shifts it left by one, and at offset 51 it reaches the left edge; the next increment
		/// hits 60 and resets to 0. A message longer than 60 characters gives PadLeft a negative
		/// width and throws.
		/// </summary>
		private void updateMessage(string msgtext)
		{
			// 60 is the width of the display region in characters
			int myJust = 60-msgtext.Length;
			string displayText = msgtext.PadLeft(myJust-m_statusScrollOffset,' ')
				.PadRight(m_statusScrollOffset);
			performanceMsg.Text = displayText;
			if (++m_statusScrollOffset+msgtext.Length >= 60)
				m_statusScrollOffset = 0;
		}
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.CurrentTickerDisplay = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.performanceMsg = new System.Windows.Forms.Label();
			this.startButton = new System.Windows.Forms.Button();
			this.MarketDBMS = new System.Data.OleDb.OleDbConnection();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.GetBalanceSheet = new System.Windows.Forms.CheckBox();
			this.GetCashFlow = new System.Windows.Forms.CheckBox();
			this.GetEquityInfo = new System.Windows.Forms.CheckBox();
			this.GetIncomeStatement = new System.Windows.Forms.CheckBox();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.CurrentRecordDisplay = new System.Windows.Forms.Label();
			this.TotalRecordsDisplay = new System.Windows.Forms.Label();
			this.TotalRecoveryDisplay = new System.Windows.Forms.Label();
			this.SuccessPercentage = new System.Windows.Forms.Label();
			this.SecondsPerRecord = new System.Windows.Forms.Label();
			this.ElapsedTimeDisplay = new System.Windows.Forms.Label();
			this.RemainingTimeDisplay = new System.Windows.Forms.Label();
			this.stopButton = new System.Windows.Forms.Button();
			this.exitButton = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// CurrentTickerDisplay
			// 
			this.CurrentTickerDisplay.Location = new System.Drawing.Point(8, 200);
			this.CurrentTickerDisplay.Name = "CurrentTickerDisplay";
			this.CurrentTickerDisplay.Size = new System.Drawing.Size(48, 23);
			this.CurrentTickerDisplay.TabIndex = 0;
			this.CurrentTickerDisplay.Text = "TICKER";
			this.CurrentTickerDisplay.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.toolTip1.SetToolTip(this.CurrentTickerDisplay, "Current record ticker symbol");
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(56, 200);
			this.progressBar1.Maximum = 1000;
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(232, 23);
			this.progressBar1.TabIndex = 1;
			this.toolTip1.SetToolTip(this.progressBar1, "Record download progress display");
			// 
			// performanceMsg
			// 
			this.performanceMsg.Location = new System.Drawing.Point(16, 240);
			this.performanceMsg.Name = "performanceMsg";
			this.performanceMsg.Size = new System.Drawing.Size(272, 18);
			this.performanceMsg.TabIndex = 0;
			this.toolTip1.SetToolTip(this.performanceMsg, "Informational Messages");
			// 
			// startButton
			// 
			this.startButton.Enabled = false;
			this.startButton.Location = new System.Drawing.Point(16, 272);
			this.startButton.Name = "startButton";
			this.startButton.TabIndex = 3;
			this.startButton.Text = "Start";
			this.toolTip1.SetToolTip(this.startButton, "Start/Pause Scraping");
			this.startButton.Click += new System.EventHandler(this.startButton_Click);
			// 
			// timer1
			// 
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.GetBalanceSheet,
																					this.GetCashFlow,
																					this.GetEquityInfo,
																					this.GetIncomeStatement});
			this.groupBox1.Location = new System.Drawing.Point(8, 8);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(272, 88);
			this.groupBox1.TabIndex = 5;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Select Data for Scavenging";
			// 
			// GetBalanceSheet
			// 
			this.GetBalanceSheet.Location = new System.Drawing.Point(16, 24);
			this.GetBalanceSheet.Name = "GetBalanceSheet";
			this.GetBalanceSheet.TabIndex = 0;
			this.GetBalanceSheet.Text = "Balance Sheet";
			this.toolTip1.SetToolTip(this.GetBalanceSheet, "Get Balance Sheet Information");
			this.GetBalanceSheet.CheckedChanged += new System.EventHandler(this.GetFinancialStatement_CheckedChanged);
			// 
			// GetCashFlow
			// 
			this.GetCashFlow.Location = new System.Drawing.Point(136, 24);
			this.GetCashFlow.Name = "GetCashFlow";
			this.GetCashFlow.Size = new System.Drawing.Size(120, 24);
			this.GetCashFlow.TabIndex = 0;
			this.GetCashFlow.Text = "Cash Flow";
			this.toolTip1.SetToolTip(this.GetCashFlow, "Get Cash Flow Statement Information");
			this.GetCashFlow.CheckedChanged += new System.EventHandler(this.GetFinancialStatement_CheckedChanged);
			// 
			// GetEquityInfo
			// 
			this.GetEquityInfo.Location = new System.Drawing.Point(16, 56);
			this.GetEquityInfo.Name = "GetEquityInfo";
			this.GetEquityInfo.TabIndex = 0;
			this.GetEquityInfo.Text = "Equity Info";
			this.toolTip1.SetToolTip(this.GetEquityInfo, "Get Equity Information");
			this.GetEquityInfo.CheckedChanged += new System.EventHandler(this.GetFinancialStatement_CheckedChanged);
			// 
			// GetIncomeStatement
			// 
			this.GetIncomeStatement.Location = new System.Drawing.Point(136, 56);
			this.GetIncomeStatement.Name = "GetIncomeStatement";
			this.GetIncomeStatement.Size = new System.Drawing.Size(120, 24);
			this.GetIncomeStatement.TabIndex = 0;
			this.GetIncomeStatement.Text = "Income Statement";
			this.toolTip1.SetToolTip(this.GetIncomeStatement, "Get Income Statement Information");
			this.GetIncomeStatement.CheckedChanged += new System.EventHandler(this.GetFinancialStatement_CheckedChanged);
			// 
			// CurrentRecordDisplay
			// 
			this.CurrentRecordDisplay.Location = new System.Drawing.Point(16, 104);
			this.CurrentRecordDisplay.Name = "CurrentRecordDisplay";
			this.CurrentRecordDisplay.Size = new System.Drawing.Size(64, 16);
			this.CurrentRecordDisplay.TabIndex = 6;
			this.CurrentRecordDisplay.Text = "0";
			this.CurrentRecordDisplay.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.toolTip1.SetToolTip(this.CurrentRecordDisplay, "Number of records checked");
			// 
			// TotalRecordsDisplay
			// 
			this.TotalRecordsDisplay.Location = new System.Drawing.Point(128, 104);
			this.TotalRecordsDisplay.Name = "TotalRecordsDisplay";
			this.TotalRecordsDisplay.Size = new System.Drawing.Size(72, 16);
			this.TotalRecordsDisplay.TabIndex = 6;
			this.TotalRecordsDisplay.Text = "0";
			this.TotalRecordsDisplay.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.toolTip1.SetToolTip(this.TotalRecordsDisplay, "Total number of records to check");
			// 
			// TotalRecoveryDisplay
			// 
			this.TotalRecoveryDisplay.Location = new System.Drawing.Point(16, 128);
			this.TotalRecoveryDisplay.Name = "TotalRecoveryDisplay";
			this.TotalRecoveryDisplay.Size = new System.Drawing.Size(64, 16);
			this.TotalRecoveryDisplay.TabIndex = 6;
			this.TotalRecoveryDisplay.Text = "0";
			this.TotalRecoveryDisplay.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.toolTip1.SetToolTip(this.TotalRecoveryDisplay, "Number of records successfully updated");
			// 
			// SuccessPercentage
			// 
			this.SuccessPercentage.Location = new System.Drawing.Point(168, 128);
			this.SuccessPercentage.Name = "SuccessPercentage";
			this.SuccessPercentage.Size = new System.Drawing.Size(48, 16);
			this.SuccessPercentage.TabIndex = 6;
			this.SuccessPercentage.Text = "0";
			this.SuccessPercentage.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.toolTip1.SetToolTip(this.SuccessPercentage, "% Successfully Retrieved");
			// 
			// SecondsPerRecord
			// 
			this.SecondsPerRecord.Location = new System.Drawing.Point(96, 184);
			this.SecondsPerRecord.Name = "SecondsPerRecord";
			this.SecondsPerRecord.Size = new System.Drawing.Size(32, 16);
			this.SecondsPerRecord.TabIndex = 6;
			this.SecondsPerRecord.Text = "0.00";
			this.toolTip1.SetToolTip(this.SecondsPerRecord, "Time to download a single record");
			// 
			// ElapsedTimeDisplay
			// 
			this.ElapsedTimeDisplay.Location = new System.Drawing.Point(16, 160);
			this.ElapsedTimeDisplay.Name = "ElapsedTimeDisplay";
			this.ElapsedTimeDisplay.Size = new System.Drawing.Size(72, 16);
			this.ElapsedTimeDisplay.TabIndex = 6;
			this.ElapsedTimeDisplay.Text = "00.00.00";
			this.toolTip1.SetToolTip(this.ElapsedTimeDisplay, "Current Run Time of Scraper");
			// 
			// RemainingTimeDisplay
			// 
			this.RemainingTimeDisplay.Location = new System.Drawing.Point(152, 160);
			this.RemainingTimeDisplay.Name = "RemainingTimeDisplay";
			this.RemainingTimeDisplay.Size = new System.Drawing.Size(64, 16);
			this.RemainingTimeDisplay.TabIndex = 6;
			this.RemainingTimeDisplay.Text = "00.00.00";
			this.toolTip1.SetToolTip(this.RemainingTimeDisplay, "Estimated Remaining Time for current record");
			// 
			// stopButton
			// 
			this.stopButton.Enabled = false;
			this.stopButton.Location = new System.Drawing.Point(104, 272);
			this.stopButton.Name = "stopButton";
			this.stopButton.TabIndex = 3;
			this.stopButton.Text = "Stop";
			this.toolTip1.SetToolTip(this.stopButton, "Stop Scraping and Reset");
			this.stopButton.Click += new System.EventHandler(this.stopButton_Click);
			// 
			// exitButton
			// 
			this.exitButton.Location = new System.Drawing.Point(200, 272);
			this.exitButton.Name = "exitButton";
			this.exitButton.TabIndex = 3;
			this.exitButton.Text = "Exit";
			this.toolTip1.SetToolTip(this.exitButton, "Exit Scraper");
			this.exitButton.Click += new System.EventHandler(this.exitButton_Click);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(96, 104);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(24, 16);
			this.label2.TabIndex = 6;
			this.label2.Text = "of";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(208, 104);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(64, 16);
			this.label1.TabIndex = 6;
			this.label1.Text = "processed.";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(88, 128);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(64, 16);
			this.label3.TabIndex = 6;
			this.label3.Text = "recovered";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(232, 128);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(72, 16);
			this.label5.TabIndex = 6;
			this.label5.Text = "% success";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(136, 184);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(64, 16);
			this.label4.TabIndex = 6;
			this.label4.Text = "secs/record";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(96, 160);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(48, 16);
			this.label6.TabIndex = 6;
			this.label6.Text = "elapsed";
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(232, 160);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(56, 16);
			this.label9.TabIndex = 6;
			this.label9.Text = "remaining";
			// 
			// WebScraper
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(296, 302);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.CurrentRecordDisplay,
																		  this.groupBox1,
																		  this.progressBar1,
																		  this.CurrentTickerDisplay,
																		  this.performanceMsg,
																		  this.startButton,
																		  this.label2,
																		  this.TotalRecordsDisplay,
																		  this.label1,
																		  this.TotalRecoveryDisplay,
																		  this.label3,
																		  this.SuccessPercentage,
																		  this.label5,
																		  this.label4,
																		  this.SecondsPerRecord,
																		  this.label6,
																		  this.ElapsedTimeDisplay,
																		  this.RemainingTimeDisplay,
																		  this.label9,
																		  this.stopButton,
																		  this.exitButton});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.Name = "WebScraper";
			this.Text = "WebScraper";
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Runs only if the five-second timer from explorerRead fires before that method stops it;
		/// the handler throws instead of returning.
		/// </summary>
		private void timer1_Tick(object sender, System.EventArgs e)
		{
			throw new Exception("timed out");
		}

		/// <summary>
		/// Keeps a running count of checked statement boxes from each toggle, so Start is enabled
		/// exactly when at least one is checked.
		/// </summary>
		private void GetFinancialStatement_CheckedChanged(object sender, System.EventArgs e)
		{
			if (((CheckBox)sender).Checked)
				m_numStatementsToScrape++;
			else 
				m_numStatementsToScrape--;
			if (m_numStatementsToScrape>0)
				startButton.Enabled = true;
			else
				startButton.Enabled = false;
		}

		#region Utility functions
		/// <summary>
		/// Reads one symbol per line, trimming whitespace and dropping blank lines; symbols keep
		/// their case and duplicates are kept.
		/// </summary>
		private ArrayList loadTickerSymbols(string theFile)
		{
			FileStream tickerFile = File.Open(theFile,FileMode.Open,FileAccess.Read);
			ArrayList syms = new ArrayList();
			StreamReader sr = new StreamReader(tickerFile);
			string aLine;
			while ((aLine = sr.ReadLine()) != null)
			{
				string rawSymbol = aLine.Trim();
				if (rawSymbol.Length>0)
					syms.Add(rawSymbol);
			}
			return syms;
		}
		
		/// <summary>
		/// Builds a random ordering by repeatedly drawing an index and moving that entry across;
		/// the source list is consumed down to its final entry, and an empty source gives an empty
		/// list.
		/// </summary>
		private ArrayList randomizeList(ArrayList sourceList)
		{
			ArrayList mylist = new ArrayList();
			Random tick = new Random();
			while (sourceList.Count > 0)
			{
				// The last remaining entry is taken directly without removing it, ending the loop.
				if (sourceList.Count==1)
				{
					mylist.Add(sourceList[0]);
					break;
				}
				int selector = tick.Next(sourceList.Count);
				mylist.Add(sourceList[selector]);
				sourceList.RemoveAt(selector);
				sourceList.TrimToSize();
			}
			return mylist;
		}

		#endregion

		#region Application Startup

		/// <summary>
		/// STA is required by Windows Forms and by the Internet Explorer COM object created on this
		/// thread.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			try 
			{
				// Exceptions escaping the form, including one from the constructor, land in this
				// catch and are shown with the support address.
				System.Windows.Forms.Application.Run(new WebScraper());
			}
			catch (Exception e) 
			{
				// notify developers of unexpected issue from program defect if any
				System.Windows.Forms.MessageBox.Show("Something unexpected has happened. Please email "+
					ProgramSupportEmail + " with this information. \n\n\n"+e.ToString());
			}
		}

		#endregion

		private void stopButton_Click(object sender, System.EventArgs e)
		{
			stopScraper();
		}

		/// <summary>
		/// Closes the database and returns to Stopped; Start is re-enabled only if some statement
		/// is still checked.
		/// </summary>
		private void stopScraper()
		{
			MarketDBMS.Close();
			performanceMsg.Text = "";
			m_scraperOperatingMode = ScraperOperatingMode.Stopped;
			stopButton.Enabled = false;
			startButton.Text = "Start";
			startButton.Enabled = (GetBalanceSheet.Checked || GetCashFlow.Checked
				|| GetEquityInfo.Checked || GetIncomeStatement.Checked);
		}

		/// <summary>
		/// Ends the message loop, which makes Application.Run in Main return.
		/// </summary>
		private void exitButton_Click(object sender, System.EventArgs e)
		{
			System.Windows.Forms.Application.Exit();
		}
	}
}
