/*
 * Holds one parse rule for a financial statement item: record type, key, pattern, data type and
 * column count, all set by the constructor.
 */
using System.Windows.Forms;

namespace WebScraper
{
	public class ItemParseDirective
	{
		public WebScraper.FinancialStatements m_recordType;
		/// <summary>
		/// The constructor doesn't set this, so it stays 0 until assigned.
		/// </summary>
		public int m_recordID;
		public string m_key;
		public string m_pattern;
		public WebScraper.ScrapeDataType m_dataType;
		public int m_numColumns;

		//======================================
		public ItemParseDirective(WebScraper.FinancialStatements rt, 
									string k, 
									string p, 
									WebScraper.ScrapeDataType dt, 
									int nc)
		{
			m_recordType = rt;
			m_key = k;
			m_pattern = p;
			m_dataType = dt;
			m_numColumns = nc;
		}
	}
}
