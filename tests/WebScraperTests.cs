/*
 * Runs the WebScraper form under xUnit with no user. Each test calls Application.Run, and
 * Application.Idle handlers tick boxes, click buttons and answer message boxes. Results are
 * checked by reading the SQLite file CorporateData.mdb straight through Mono.Data.Sqlite. The
 * constructor builds a private temp folder for each test, and Dispose restores the working folder
 * and deletes it. Private members (m_symbols, Main, msgbox_text) are reached by reflection. The
 * run helper owns the event loop, and the query helper opens and closes its own connection on
 * every call, so the form and the test never hold the file at the same time.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Mono.Data.Sqlite;
using Xunit;

namespace WebScraper.Tests
{
	// Each test works in a fresh folder holding tickers.txt, CorporateData.mdb made
	// from CorporateData.sql, and a copy of the sample site ("site" in App.config).
	public class WebScraperTests : IDisposable
	{
		/// <summary>
		/// These are the names of the statement check boxes, which run ticks by control name.
		/// </summary>
		private static readonly string[] AllStatements = {"GetBalanceSheet", "GetCashFlow", "GetIncomeStatement", "GetEquityInfo"};
		private string m_oldFolder = Environment.CurrentDirectory;
		/// <summary>
		/// A GUID under the temp path gives every test instance its own folder, so edits to the
		/// sample pages or the database never leak into another test.
		/// </summary>
		private string m_folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		/// <summary>
		/// Holds "caption: text" for each message box that answerDialogs dismisses; tests assert it
		/// is empty or inspect its first entry.
		/// </summary>
		private ArrayList m_dialogs = new ArrayList();

		public WebScraperTests()
		{
			string output = AppDomain.CurrentDomain.BaseDirectory;
			string site = Path.Combine(output, "site");
			foreach (string f in Directory.GetFiles(site, "*", SearchOption.AllDirectories))
			{
				// Substring keeps the leading separator of the relative path, so
				// site/fin/l/Z/ZETA_qb.html lands at the same relative place under m_folder.
				string copy = Path.Combine(m_folder, "site") + f.Substring(site.Length);
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(f, copy);
			}
			Environment.CurrentDirectory = m_folder;
			query(File.ReadAllText(Path.Combine(output, "CorporateData.sql")));
			// The blank line and the padded " ZETA " test that loading skips empty lines and trims
			// spaces; the first test expects exactly ACME and ZETA.
			File.WriteAllText("tickers.txt", "ACME\n\n  ZETA \n");
		}

		public void Dispose()
		{
			Environment.CurrentDirectory = m_oldFolder;
			Directory.Delete(m_folder, true);
		}

		[Fact]
		public void StartLoadsTheTickersAndStartFollowsTheBoxes()
		{
			WebScraper form = new WebScraper();
			// The order of the symbols is not asserted, so they are sorted before comparing.
			ArrayList symbols = (ArrayList)typeof(WebScraper).GetField("m_symbols", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
			symbols.Sort();
			Assert.Equal(new object[] {"ACME", "ZETA"}, symbols.ToArray());
			Assert.Equal("Jane Doe, jdoe@contact.example", find(form, "performanceMsg").Text);
			Assert.False(find(form, "stopButton").Enabled);
			Control start = find(form, "startButton");
			// Start stays disabled until a statement box is checked.
			Assert.False(start.Enabled);
			((CheckBox)find(form, "GetCashFlow")).Checked = true;
			((CheckBox)find(form, "GetEquityInfo")).Checked = true;
			((CheckBox)find(form, "GetCashFlow")).Checked = false;
			// One box (GetEquityInfo) is still checked after the toggles, so Start must be on.
			Assert.True(start.Enabled);
			((CheckBox)find(form, "GetEquityInfo")).Checked = false;
			Assert.False(start.Enabled);
			form.Dispose();
		}

		[Fact]
		public void RunCarriesTheFourStatementsIntoTheDatabase()
		{
			string sheet = "site/fin/l/Z/ZETA_qb.html";
			// A decimal figure and a lone dash are put into ZETA's first two cells. The assertion
			// below expects them read as 1234.5 and 0.0.
			File.WriteAllText(sheet, File.ReadAllText(sheet).Replace("$4,808</td><td>$47,812", "$1,234.5</td><td>- "));
			run(new WebScraper(), AllStatements, null);
			// Eight rows means two tickers with four quarters each.
			Assert.Equal(8L, query("SELECT COUNT(*) FROM QuarterlyBalance"));
			// Dates are expected as current-culture short dates, newest quarter first in row
			// order.
			Assert.Equal(date(2004, 3, 31) + " " + date(2003, 12, 31) + " " + date(2003, 9, 30) + " " + date(2003, 6, 30), column("QuarterlyBalance", "POSTDATE", "ZETA"));
			Assert.Equal("0.0 1306.0 -50065.0 55427.0", column("QuarterlyBalance", "I", "ACME"));
			Assert.Equal("0.0 0.0 -39143.0 54648.0", column("QuarterlyBalance", "OSE", "ACME"));
			Assert.Equal("1234.5 0.0 41841.0 -55623.0", column("QuarterlyBalance", "I", "ZETA"));
			Assert.Equal(8L, query("SELECT COUNT(*) FROM QuarterlyCashFlow"));
			Assert.Equal("17190.0 0.0 -5069.0 28620.0", column("QuarterlyCashFlow", "DEPR", "ACME"));
			Assert.Equal(8L, query("SELECT COUNT(*) FROM QuarterlyIncome"));
			Assert.Equal("0.0 0.0 -38838.0 42075.0", column("QuarterlyIncome", "RD", "ACME"));
			// ExecuteScalar returns only the first row, so this checks that ZETA's first equity
			// row is dated six months back from today.
			Assert.Equal(date(DateTime.Now.AddMonths(-6)), query("SELECT POSTDATE FROM QuarterlyEquity WHERE SYMBOL='ZETA' ORDER BY rowid"));
			// DISTINCT collapsing to one string shows that every ACME equity row holds the same
			// figures, with CHGDATE -1 when no split applies.
			Assert.Equal("1050000000.0 980500000.0 12500000.0 12500.0 0.62 -1.0", query("SELECT GROUP_CONCAT(DISTINCT SHARESOUT||' '||FLOATOUT||' '||SHORTED||' '||EMPLOYEES||' '||INSTOWN||' '||CHGDATE) FROM QuarterlyEquity WHERE SYMBOL='ACME'"));
			Assert.Equal("48200000.0 45100000.0 2250000.0 860.0 0.41 -1.0", query("SELECT GROUP_CONCAT(DISTINCT SHARESOUT||' '||FLOATOUT||' '||SHORTED||' '||EMPLOYEES||' '||INSTOWN||' '||CHGDATE) FROM QuarterlyEquity WHERE SYMBOL='ZETA'"));
			Assert.Empty(m_dialogs);
		}

		[Fact]
		public void SharesBeforeTheLastSplitAreDividedByItsFactor()
		{
			DateTime split = DateTime.Today.AddMonths(-1);
			string page = "site/p/A/ACME.html";
			// ACME's split date is moved to one month ago so that it falls among the dated rows.
			File.WriteAllText(page, File.ReadAllText(page).Replace("Feb 18, 2005", split.ToString("MMM d, yyyy", CultureInfo.InvariantCulture)));
			string other = "site/p/Z/ZETA.html";
			// ZETA gets a split in 2005, which is older than every row, so its shares must stay as
			// they are.
			File.WriteAllText(other, File.ReadAllText(other).Replace("NONE", "2:1 on Feb 18, 2005"));
			run(new WebScraper(), new string[] {"GetEquityInfo"}, null);
			// For example, with the split one month back this is about 61 days: the gap from the
			// second row's date, three months ago, to the split.
			int days = (split - DateTime.Now.AddMonths(-3)).Days;
			// Taking the first three rows, the two older ones show shares halved (1050000000 to
			// 525000000), only the second carries the day count, and the newest is undivided.
			Assert.Equal("525000000.0 -1.0;525000000.0 " + days + ".0;1050000000.0 -1.0", query("SELECT GROUP_CONCAT(SHARESOUT||' '||CHGDATE, ';') FROM (SELECT * FROM QuarterlyEquity WHERE SYMBOL='ACME' ORDER BY rowid LIMIT 3)"));
			Assert.Equal("48200000.0 -1.0", query("SELECT GROUP_CONCAT(DISTINCT SHARESOUT||' '||CHGDATE) FROM QuarterlyEquity WHERE SYMBOL='ZETA'"));
		}

		[Fact]
		public void MissingPagesFailAndRowsAlreadyReadAreSkipped()
		{
			// NOPE has no page in the sample site, so its fetch fails.
			File.WriteAllText("tickers.txt", "NOPE\nACME\nZETA\n");
			string sheet = "site/fin/l/Z/ZETA_qb.html";
			// Dropping the comma from dates like "Mar 31, 2004" makes ZETA's sheet yield no rows.
			File.WriteAllText(sheet, File.ReadAllText(sheet).Replace(", 200", " 200"));
			ArrayList seen = new ArrayList();
			run(new WebScraper(), new string[] {"GetBalanceSheet"}, delegate(object sender, EventArgs e)
			{
				Control ticker = find((Form)sender, "CurrentTickerDisplay");
				seen.Add(ticker.Text + " " + ticker.BackColor.Name);
			});
			Assert.True(seen.Contains("NOPE LightPink"));
			Assert.True(seen.Contains("ACME LightGreen"));
			Assert.Equal(4L, query("SELECT COUNT(*) FROM QuarterlyBalance WHERE SYMBOL='ACME'"));
			Assert.Equal(0L, query("SELECT COUNT(*) FROM QuarterlyBalance WHERE SYMBOL='ZETA'"));
			// A second run over the same data must add nothing and show no dialog: duplicate rows
			// are refused quietly.
			run(new WebScraper(), new string[] {"GetBalanceSheet"}, null);
			Assert.Equal(4L, query("SELECT COUNT(*) FROM QuarterlyBalance"));
			Assert.Empty(m_dialogs);
		}

		[Fact]
		public void OtherDatabaseErrorsShowTheDialogAndOkGoesOn()
		{
			query("DROP TABLE QuarterlyBalance");
			File.WriteAllText("tickers.txt", "ZETA\n");
			run(new WebScraper(), new string[] {"GetBalanceSheet", "GetEquityInfo"}, null);
			Assert.StartsWith("Database Error: System.Data.OleDb.OleDbException", (string)m_dialogs[0]);
			// After OK the run goes on, so the equity rows are still written.
			Assert.True((long)query("SELECT COUNT(*) FROM QuarterlyEquity") >= 3);
		}

		[Fact]
		public void ProgressMonitorTimesTheFirstRecord()
		{
			DateTime began = DateTime.Now;
			ArrayList messages = new ArrayList();
			string firstSeconds = null;
			run(new WebScraper(), new string[] {"GetBalanceSheet"}, delegate(object sender, EventArgs e)
			{
				Form form = (Form)sender;
				messages.Add(find(form, "performanceMsg").Text.Trim());
				// "TICKER" is the display's text before the first record arrives.
				if (firstSeconds == null && find(form, "CurrentTickerDisplay").Text != "TICKER")
					firstSeconds = find(form, "SecondsPerRecord").Text + " " + find(form, "RemainingTimeDisplay").Text;
			});
			string[] first = firstSeconds.Split(' ');
			// The first per-record time and remaining-time estimate must fit within the wall time
			// the test has measured.
			Assert.InRange(double.Parse(first[0], CultureInfo.InvariantCulture), 0, (DateTime.Now - began).TotalSeconds);
			Assert.InRange(TimeSpan.Parse(first[1]).TotalSeconds, 0, 2 * (DateTime.Now - began).TotalSeconds + 1);
			Assert.True(messages.Contains("BALANCE SHEET"));
		}

		[Fact]
		public void PauseHaltsBetweenRecordsAndContinueGoesOn()
		{
			ArrayList records = new ArrayList();
			int pausedTurns = 0;
			string last = null;
			string whilePaused = null;
			run(new WebScraper(), new string[] {"GetBalanceSheet"}, delegate(object sender, EventArgs e)
			{
				Form form = (Form)sender;
				Button start = (Button)find(form, "startButton");
				string record = find(form, "CurrentTickerDisplay").Text + " " + find(form, "TotalRecoveryDisplay").Text;
				// Skips repeats on later idle turns and the state before any record is counted.
				if (record != last && !record.EndsWith(" 0"))
					records.Add(record);
				last = record;
				// Start reads "Pause" during a run, so clicking it after the first record pauses.
				if (records.Count == 1 && start.Text == "Pause")
					start.PerformClick();
				else if (start.Text == "Continue" && ++pausedTurns == 20)
				{
					// After 20 paused idle turns no new record may have arrived, and Stop must
					// still be usable.
					whilePaused = records.Count + " " + find(form, "stopButton").Enabled;
					start.PerformClick();
				}
			});
			Assert.Equal("1 True", whilePaused);
			Assert.Equal(2, records.Count);
			// After Continue the total recovered reaches 2.
			Assert.EndsWith(" 2", (string)records[1]);
		}

		[Fact]
		public void StopWhilePausedEndsTheRun()
		{
			WebScraper form = new WebScraper();
			Button start = (Button)find(form, "startButton");
			Button stop = (Button)find(form, "stopButton");
			run(form, new string[] {"GetBalanceSheet"}, delegate(object sender, EventArgs e)
			{
				// Once paused, Stop is clicked; until the first record arrives nothing is pressed.
				if (start.Text == "Continue")
					stop.PerformClick();
				else if (find(form, "CurrentTickerDisplay").Text != "TICKER")
					start.PerformClick();
			});
			Assert.Equal("Start", start.Text);
			Assert.True(start.Enabled);
			Assert.False(stop.Enabled);
			// The rows already written for the first ticker stay in the table.
			Assert.Equal(4L, query("SELECT COUNT(*) FROM QuarterlyBalance"));
		}

		[Fact]
		public void ExitClosesTheProgram()
		{
			WebScraper form = new WebScraper();
			EventHandler click = delegate { ((Button)find(form, "exitButton")).PerformClick(); };
			Application.Idle += click;
			try
			{
				Application.Run(form);
			}
			finally
			{
				Application.Idle -= click;
			}
			// Application.Run returns when the form closes; the click must also have disposed it.
			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void MainAsksToEmailSupportWithoutTickers()
		{
			// With no ticker file, Main must show the support dialog naming tickers.txt, which
			// answer dismisses.
			File.Delete("tickers.txt");
			EventHandler answer = delegate { answerDialogs(); };
			Application.Idle += answer;
			try
			{
				typeof(WebScraper).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			}
			finally
			{
				Application.Idle -= answer;
			}
			Assert.Contains("Please email support@scraper.example with this information.", (string)m_dialogs[0]);
			Assert.Contains("tickers.txt", (string)m_dialogs[0]);
		}

		[Fact]
		public void FinancialValueReadsAndWritesScaledFigures()
		{
			Assert.Equal(1050000f, new FinancialValue("1.05M").Value);
			Assert.Equal(0f, new FinancialValue("N/A").Value);
			Assert.Equal("1.05M", new FinancialValue("1.05M").ToString(null, null));
			Assert.Equal("1.05M", new FinancialValue(1050000f).ToString(null, null));
			Assert.Equal("3.30K", new FinancialValue("3.3K").ToString(null, null));
			Assert.Equal("12.34K", new FinancialValue("$12,345").ToString(null, null));
			Assert.Equal("2.50B", new FinancialValue("2.5B").ToString(null, null));
			Assert.Equal("-1.50M", new FinancialValue("-1.5M").ToString(null, null));
			Assert.Equal("1T", new FinancialValue("1t").ToString(null, null));
			Assert.Equal("999.99K", new FinancialValue(999990f).ToString(null, null));
			Assert.Equal("999", new FinancialValue(999f).ToString(null, null));
			Assert.Equal("2.25B", new FinancialValue("2.25B").ToString(null, null));
			Assert.Equal("1.04B", new FinancialValue("1.04B").ToString(null, null));
			CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
			// Parsing must use a dot decimal even under a comma-decimal culture; the finally
			// restores the culture for later tests.
			System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				Assert.Equal(1050000f, new FinancialValue("1.05M").Value);
			}
			finally
			{
				System.Threading.Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		// Shows the form as Main does; on the first idle turn checks the boxes and
		// clicks Start, then Application.Idle drives the run, watch looking on after
		// each turn, until Start reads Start again and the form is closed.
		private void run(WebScraper form, string[] boxes, EventHandler watch)
		{
			Button start = (Button)find(form, "startButton");
			DateTime deadline = DateTime.Now.AddSeconds(60);
			// Idle fires only when the message queue empties, so this 10 ms timer keeps posting
			// messages and the idle handler keeps running even with no input.
			Timer ticks = new Timer();
			ticks.Interval = 10;
			ticks.Start();
			EventHandler turn = delegate
			{
				answerDialogs();
				// && binds tighter than ||. The run ends when Start is enabled and reads "Start"
				// again after the run, or when the 60-second deadline passes, in which case the
				// assertion below fails.
				if (start.Text == "Start" && start.Enabled || DateTime.Now > deadline)
				{
					form.Close();
					return;
				}
				// Start is disabled only before any box is checked, so this branch runs once, on
				// the first turn.
				if (!start.Enabled)
				{
					foreach (string box in boxes)
						((CheckBox)find(form, box)).Checked = true;
					start.PerformClick();
				}
				else if (watch != null)
					watch(form, EventArgs.Empty);
			};
			Application.Idle += turn;
			try
			{
				Application.Run(form);
			}
			finally
			{
				Application.Idle -= turn;
				ticks.Dispose();
			}
			Assert.True(DateTime.Now <= deadline, "the run did not end");
		}

		// Answers OK to each open message box, noting its caption and text.
		private void answerDialogs()
		{
			// Open forms are copied to an array first because answering a box can close it and
			// change OpenForms.
			Form[] open = new Form[Application.OpenForms.Count];
			((ICollection)Application.OpenForms).CopyTo(open, 0);
			foreach (Form f in open)
			{
				FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
				// Only forms with a msgbox_text field count as message boxes; checking
				// DialogResult avoids recording a box twice before it closes.
				if (text != null && f.Visible && f.DialogResult == DialogResult.None)
				{
					m_dialogs.Add(f.Text + ": " + text.GetValue(f));
					// Setting DialogResult on a modal form closes it as if OK were pressed.
					f.DialogResult = DialogResult.OK;
				}
			}
		}

		private static Control find(Form form, string name)
		{
			// Searches nested controls; the [0] throws if no control has the name.
			return form.Controls.Find(name, true)[0];
		}

		private static string date(int year, int month, int day)
		{
			return date(new DateTime(year, month, day));
		}

		private static string date(DateTime day)
		{
			// The current culture's short date format is used, matching how the rows are expected
			// to be stored.
			return day.ToShortDateString();
		}

		// The column's values for the ticker, in the order the rows were written.
		private static object column(string table, string name, string symbol)
		{
			return query("SELECT GROUP_CONCAT(" + name + ", ' ') FROM (SELECT " + name + " FROM " + table + " WHERE SYMBOL='" + symbol + "' ORDER BY rowid)");
		}

		private static object query(string sql)
		{
			// A new connection per call, closed in finally, leaves the file free for the form
			// between queries.
			SqliteConnection db = new SqliteConnection("Data Source=CorporateData.mdb");
			db.Open();
			try
			{
				return new SqliteCommand(sql, db).ExecuteScalar();
			}
			finally
			{
				db.Close();
			}
		}
	}
}
