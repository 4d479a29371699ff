// Stand-in for Internet Explorer's automation types (SHDocVw and mshtml), which
// can't be had here. It holds only what WebScraper.cs calls: Navigate reads the
// page through System.Net.WebClient (http addresses and local files), and the
// document's body text is the page with its tags taken out and entities decoded.
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace SHDocVw
{
	public enum tagREADYSTATE
	{
		READYSTATE_COMPLETE = 4
	}

	public interface InternetExplorer
	{
		void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers);
		tagREADYSTATE ReadyState { get; }
		object Document { get; }
	}

	public class InternetExplorerClass : InternetExplorer
	{
		private tagREADYSTATE m_readyState;
		private mshtml.IHTMLDocument2 m_document;

		public void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
		{
			string page = new WebClient().DownloadString(URL);
			m_document = new mshtml.HTMLDocumentClass(page);
			m_readyState = tagREADYSTATE.READYSTATE_COMPLETE;
		}

		public tagREADYSTATE ReadyState
		{
			get { return m_readyState; }
		}

		public object Document
		{
			get { return m_document; }
		}
	}
}

namespace mshtml
{
	public interface IHTMLElement
	{
		string outerText { get; }
	}

	public interface IHTMLDocument2
	{
		IHTMLElement body { get; }
	}

	public class HTMLDocumentClass : IHTMLDocument2, IHTMLElement
	{
		private string m_text;

		public HTMLDocumentClass(string page)
		{
			Match body = Regex.Match(page, "<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
			string html = body.Success ? body.Groups[1].Value : page;
			m_text = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", ""));
		}

		public IHTMLElement body
		{
			get { return this; }
		}

		public string outerText
		{
			get { return m_text; }
		}
	}
}
