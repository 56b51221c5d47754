/*
 * Builds a Yahoo Japan search URL from a SearchCondition and fetches the raw HTML with the
 * WaitBrowser's HTTP client. AngleSharp then parses the HTML into organic results, and into
 * related-word suggestions when UseKanrenWords is set. Cookies persist across calls in _cc. On the
 * first search and after every COOKIE_RESET_COUNT searches, the top page is fetched for a fresh
 * cookie set, which is then loaded for each query. Search sets its own user agent and cookie mode,
 * and ResetBrowser restores the caller's settings once the HTML is fetched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Web;
using System.Net;
using Renraro.Common;

using AngleSharp;
using AngleSharp.Html;
using AngleSharp.Html.Parser;
using AngleSharp.Html.Dom;
using AngleSharp.Dom;

namespace Renraro.SearchEngine
{
	public class Yahoo2:ISearchEngine,IManyWebAccess
	{
		public double Interval
		{
			get { return _interval; }
			set { _interval = value; }
		}

		public int MaxHitNumber { get { return 10; } }
		public bool UseKanrenWords { get; set; }
		public List<KanrenWord> GetKanrenWords()
		{
			return _kanrenWords;
		}
		public bool UseListings { get; set; }
		public List<SearchResult> GetListings()
		{
			return _listings;
		}
		/// <summary>
		/// Returns parsed results, an empty list when the result container is missing, or null.
		/// Null comes when the top-page request fails with an exception HttpUtil.AllowSkip accepts,
		/// or when the HTML is not a Yahoo page. Other exceptions from that request are rethrown
		/// after the browser settings are restored.
		/// </summary>
		public List<SearchResult> Search(SearchCondition cond, WaitBrowser browser)
		{
			StringBuilder	SB = new StringBuilder();
			int n = 0;
			bool hasOr = false;
			bool useCookie = browser.Http.UseCookie;
			string userAgent = browser.Http.UserAgent;

			browser.Http.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:70.0) Gecko/20100101 Firefox/70.0";
			browser.Http.UseCookie = true;


			// Refreshes when the counter is 0 (first call, or a failed refresh) or 20. Cookies are
			// cleared, the top page is fetched, its response cookies become _cc, and the counter
			// restarts. So the refresh runs before searches 1, 21, 41 and so on.
			if (_searchCount == 0 || _searchCount==COOKIE_RESET_COUNT)
			{
				//クッキーリセットのため、トップへアクセス
				browser.Http.Cookies = new System.Net.CookieCollection();
				try
				{
					browser.Http.Get(Yahoo2.TOP);
				}
				catch (Exception ex)
				{
					ResetBrowser(browser, useCookie, userAgent);
					if (HttpUtil.AllowSkip(ex) == false)
					{
						throw ex;
					}

					return null;
				}
				_cc = browser.Http.ResponseCookies;
				_searchCount = 0;
			}

			// Replaced before the query is built, so the getters never return data from an earlier
			// search.
			_kanrenWords = new List<KanrenWord>();
			_listings = new List<SearchResult>();

			SB.Append(BASE);
			SB.Append("?p=");

			// A non-empty FreeKeyword is sent alone and the date and site filters are skipped.
			// Otherwise AND terms, OR terms (with OR before the second and later) and '-' NOT
			// terms are joined with '+'.
			if (StringUtil.IsKara(cond.FreeKeyword))
			{
				foreach (string keyword in cond.Keywords)
				{
					if (StringUtil.IsKara(keyword)) continue;
					if (n > 0) SB.Append("+");
					SB.Append(HttpUtility.UrlEncode(keyword, Encoding.UTF8));
					n++;
				}
				foreach (string keyword in cond.KeywordsOr)
				{
					if (StringUtil.IsKara(keyword)) continue;
					if (n > 0) SB.Append("+");
					if (hasOr) SB.Append("OR+");
					SB.Append(HttpUtility.UrlEncode(keyword, Encoding.UTF8));
					n++;
					hasOr = true;
				}
				foreach (string keyword in cond.KeywordsNot)
				{
					if (StringUtil.IsKara(keyword)) continue;
					if (n > 0) SB.Append("+");
					SB.Append("-");
					SB.Append(HttpUtility.UrlEncode(keyword, Encoding.UTF8));
					n++;
				}
				// Date limits go in vd: Day maps to 'd', Week to 'w', Month to 'm1'.
				if (cond.DateRange != SearchDateRange.None)
				{
					SB.Append("&vd=");
					if (cond.DateRange == SearchDateRange.Day)
					{
						SB.Append("d");
					}
					else if (cond.DateRange == SearchDateRange.Week)
					{
						SB.Append("w");
					}
					else if (cond.DateRange == SearchDateRange.Month)
					{
						SB.Append("m1");
					}
				}
				// Only the first entry of Sites is sent, as the separate vs parameter rather than
				// a query operator.
				if (cond.Sites.Count > 0)
				{
					SB.Append("&vs=");
					//検索エンジンにやらせる
					SB.Append(HttpUtility.UrlEncode(cond.Sites[0], Encoding.UTF8));
				}
			}
			else
			{
				SB.Append(HttpUtility.UrlEncode(cond.FreeKeyword, Encoding.UTF8));
			}

			// A HitNumber of 100 is sent as 99, and the same value is used for the offset. b is
			// the 1-based index of the first hit. For example, HitNumber 10 and Page 3 give b=21,
			// and HitNumber 100 with Page 2 gives 99*1+1, so b=100.
			SB.Append("&n=");
			if (cond.HitNumber == 100)
			{
				SB.Append(99);
			}
			else
			{
				SB.Append(cond.HitNumber);
			}
			if (cond.Page > 1)
			{
				SB.Append("&b=");
				SB.Append((cond.HitNumber == 100 ? 99 : cond.HitNumber) * (cond.Page - 1) + 1);
			}

			// The stored cookies must be loaded right before the request, because ResetBrowser
			// empties the cookie jar after every search. The counter counts queries attempted, not
			// queries that succeeded.
			browser.Http.Cookies = _cc;
			_searchCount++;
			string ret = browser.GetHtml(SB.ToString(), true);
			// Settings are restored right after the fetch; parsing works only on the returned
			// string.
			ResetBrowser(browser, useCookie, userAgent);

			List<SearchResult> retResults = parse(ret);
			if (UseKanrenWords)
			{
				parseKanrenWords(ret);
			}

			browser.NavigateWait("");

			return retResults;

		}
		private void ResetBrowser(WaitBrowser browser,bool useCookie,string userAgent)
		{
			browser.Http.UserAgent = userAgent;
			browser.Http.UseCookie = useCookie;
			browser.Http.Cookies = new System.Net.CookieCollection();
		}
		#region 解析
		/// <summary>
		/// クリックしたらリダイレクトしてくるyahooのログ機能無効化して、正しいアドレスを取り出す
		/// </summary>
		/// <param name="motoUrl"></param>
		/// <returns></returns>
		private string LinkUrlParse(string motoUrl)
		{
			if (StringUtil.IsKara(motoUrl)) return "";
			string[] splitter = new string[1] { "**http" };
			string[] temps;
			string ret = "";

			temps = motoUrl.Split(splitter, StringSplitOptions.None);
			if (temps.Length < 3)
			{
				return motoUrl;
			}
			ret = splitter[0].Replace("*", "") + temps[2];
			return HttpUtility.UrlDecode(ret, Encoding.UTF8);
		}

		private List<SearchResult> parse(string html)
		{
			
			//AngleSharp
			HtmlParser ps = new HtmlParser();
			// Returns null for a missing document or a title without 'Yahoo'. Returns an empty
			// list when the YAHOO_FIRST_CLASS_NAME container or its children are absent; only the
			// first such container is read.
			IHtmlDocument doc = ps.ParseDocument(html);

			if (doc == null) return null;
			if (StringUtil.IsKara(doc.Title)) return null;
			if (doc.Title.IndexOf("Yahoo") < 0) return null;

			IHtmlCollection<IElement> resultListEles = doc.GetElementsByClassName(YAHOO_FIRST_CLASS_NAME);
			if (resultListEles == null || resultListEles.Length == 0)
			{
				return new List<SearchResult>();
			}

			IElement resultListEle = resultListEles[0];
			
			IHtmlCollection<IElement> eles = resultListEle.Children;
			if (eles == null || eles.Length == 0) return new List<SearchResult>();

			List<SearchResult> results = new List<SearchResult>();
			SearchResult result;
			IElement ele;
			IHtmlCollection<IElement> h3, pes, aes, cites;
			string className = null;

			// A child counts as a result only when its own first child has a class containing
			// 'algo' but not 'answerimage', compared in lower case.
			foreach (IElement element in eles)
			{
				if (element.Children.Length == 0) continue;
				ele = element.Children[0];

				className = StringUtil.NullToKara(ele.ClassName).ToLower();
				if (className.IndexOf("answerimage") < 0 && className.IndexOf("algo") >= 0)
				{
					result = new SearchResult();

					// Title, Summary and Url each take the last matching h3, p or a in the block,
					// since later matches overwrite earlier ones. Cite takes only the first cite.
					h3 = element.GetElementsByTagName("h3");
					foreach (IElement eh3 in h3)
					{
						className = StringUtil.NullToKara(eh3.ClassName).ToLower();
						if (className.IndexOf(YAHOO_SET_CLASS_H3_TITLE) >= 0)
						{
							result.Title = eh3.Text();
						}
					}

					pes = element.GetElementsByTagName("p");
					foreach (IElement ep in pes)
					{
						className = StringUtil.NullToKara(ep.ClassName).ToLower();
						if (className.IndexOf(YAHOO_SET_CLASS_P_SUMMARY) >= 0)
						{
							result.Summary = ep.Text();
						}
					}

					aes = element.GetElementsByTagName("a");
					foreach (IElement ea in aes)
					{
						className = StringUtil.NullToKara(ea.ClassName).ToLower();
						if (className.IndexOf(YAHOO_SET_CLASS_A_TITLE_INNER) >= 0)
						{
							result.Url = LinkUrlParse(ea.GetAttribute("href"));
						}
					}

					cites = element.GetElementsByTagName("cite");
					foreach (IElement ecite in cites)
					{
						result.Cite = ecite.Text();
						break;
					}

					// Blocks without a link are dropped, so every returned result has a non-empty
					// Url.
					if (StringUtil.IsKara(result.Url) == false)
					{
						results.Add(result);
					}
				}
			}

			return results;
		}

		/// <summary>
		/// キーワード調査
		/// </summary>
		/// <param name="html"></param>
		private void parseKanrenWords(string html)
		{
			// Parses the HTML a second time. Only the first footer element is searched, and among
			// its ul elements the last one whose class contains 'unit__list' is used.
			HtmlParser ps = new HtmlParser();
			IHtmlDocument doc = ps.ParseDocument(html);

			_kanrenWords.Clear();
			if (doc == null) return;
			if (StringUtil.IsKara(doc.Title)) return;
			if (doc.Title.IndexOf("Yahoo") < 0) return;

			IHtmlCollection<IElement> footerEles = doc.GetElementsByClassName(YAHOO_KANRENWORD_CLASS_NAME_FIRST);
			if (footerEles == null || footerEles.Length == 0)
			{
				return;
			}

			IElement footerEle = footerEles[0];

			IHtmlCollection<IElement> lists = footerEle.GetElementsByTagName("ul");
			IElement list = null;
			string className = null;
			if (lists == null || lists.Length == 0) return;
			foreach (IElement e in lists)
			{
				className = StringUtil.NullToKara(e.ClassName).ToLower();
				if (className.IndexOf(YAHOO_KANRENWORD_CLASS_NAME_SECOND) >= 0)
				{
					list = e;
				}
			}
			if (list == null) return;

			IHtmlCollection<IElement> lis = list.GetElementsByTagName("li");
			if (lis == null || lis.Length == 0) return;
		
			KanrenWord w;
			// Each li holding a link becomes one KanrenWord. AllWord is its text and Words is that
			// text split on single spaces; for example, 'tokyo weather' gives 'tokyo' and
			// 'weather'.
			foreach (IElement e in lis)
			{
				if (e.GetElementsByTagName("a").Length == 0) continue;
				w = new KanrenWord();
				w.AllWord = e.Text();
				w.Words.AddRange(w.AllWord.Split(' '));
				_kanrenWords.Add(w);
			}
		}
		#endregion

		/// <summary>
		/// Number of queries sent on one cookie set before the top page is visited again.
		/// </summary>
		const int COOKIE_RESET_COUNT = 20;
		private double _interval = 1500;
		private int _searchCount;
		private List<KanrenWord> _kanrenWords = new List<KanrenWord>();
		private List<SearchResult> _listings = new List<SearchResult>();
		/// <summary>
		/// Cookies from the last top-page visit, reused for every query until the next refresh.
		/// </summary>
		private System.Net.CookieCollection _cc = new System.Net.CookieCollection();

		private const string BASE= "https://search.yahoo.co.jp/search";
		private const string TOP = "https://www.yahoo.co.jp";

		/// <summary>
		/// parse lowercases element classes before matching, so the three sw-card values must stay
		/// lower case to match.
		/// </summary>
		const string YAHOO_FIRST_CLASS_NAME = "Contents__innerGroupBody";
		const string YAHOO_SET_CLASS_H3_TITLE = "sw-card__titlemain";
		const string YAHOO_SET_CLASS_P_SUMMARY = "sw-card__summary";
		const string YAHOO_SET_CLASS_A_TITLE_INNER = "sw-card__titleinner";

		const string YAHOO_KANRENWORD_CLASS_NAME_FIRST = "Contents__innerGroupFooter";
		const string YAHOO_KANRENWORD_CLASS_NAME_SECOND = "unit__list";
	}
}
