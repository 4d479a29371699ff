using System.Windows.Forms;

namespace WebScraper
{
	public class ItemParseDirective
	{
		public FinancialStatements m_recordType;
		public int m_recordID;
		public string m_key;
		public string m_pattern;
		public ScrapeDataType m_dataType;
		public int m_numColumns;

		//======================================
		public ItemParseDirective(FinancialStatements rt, 
									string k, 
									string p, 
									ScrapeDataType dt, 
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
