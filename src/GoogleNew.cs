/*
 * Builds a Google search URL from a SearchCondition, loads it in a WaitBrowser, and scrapes
 * organic results from the rendered DOM, plus ad listings when UseListings is set. Search saves
 * the browser's cookie flag and user agent and sets its own user agent. It hands the loaded page
 * to parse, then to parseListing. ResetBrowser restores the saved settings and empties the cookie
 * jar on both return paths. parseListing fills the shared _listings field that GetListings
 * returns, so that list reflects only the latest Search call. GetKanrenWords always returns a new
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Web;
using Renraro.Common;

namespace Renraro.SearchEngine
{
	public class GoogleNew:ISearchEngine,IManyWebAccess
	{
		public double Interval
		{
			get { return _interval; }
			set { _interval = value; }
		}
		public int MaxHitNumber{get{return 100;}}
		public bool UseKanrenWords { get; set; }
		public List<KanrenWord> GetKanrenWords()
		{
			return new List<KanrenWord>();
		}
		public bool UseListings { get; set; }
		public List<SearchResult> GetListings()
		{
			return _listings;
		}
		/// <summary>
		/// Returns the parsed results, or an empty list when the page has no result container.
		/// Returns null when navigation fails or the loaded page is not a Google page.
		/// </summary>
		public List<SearchResult> Search(SearchCondition cond,WaitBrowser browser)
		{
			StringBuilder SB = new StringBuilder();
			int n = 0;
			bool hasOr = false;
			// The caller's cookie setting and user agent are captured before any change so
			// ResetBrowser can put them back.
			bool useCookie = browser.Http.UseCookie;
			string userAgent = browser.Http.UserAgent;

			// Replaced on each call, so listings from an earlier search never show up in
			// GetListings after this one.
			_listings = new List<SearchResult>();

			browser.Http.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:70.0) Gecko/20100101 Firefox/73.0";

			SB.Append(BASE);
			SB.Append("&q=");

			// A non-empty FreeKeyword is sent as is, and the inurl, site and date filters below
			// are skipped. Otherwise terms are joined with '+'. For example, Keywords {a,b},
			// KeywordsOr {c,d} and KeywordsNot {e} give q=a+b+c+OR+d+-e: n decides whether a
			// separator is needed, and hasOr puts OR only before the second and later OR terms.
			if(StringUtil.IsKara(cond.FreeKeyword))
			{
				foreach(string keyword in cond.Keywords)
				{
					if(StringUtil.IsKara(keyword)) continue;
					if(n>0) SB.Append("+");
					SB.Append(HttpUtility.UrlEncode(keyword,Encoding.UTF8));
					n++;
				}
				foreach(string keyword in cond.KeywordsOr)
				{
					if(StringUtil.IsKara(keyword)) continue;
					if(n>0) SB.Append("+");
					if(hasOr) SB.Append("OR+");
					SB.Append(HttpUtility.UrlEncode(keyword,Encoding.UTF8));
					n++;
					hasOr = true;
				}
				foreach(string keyword in cond.KeywordsNot)
				{
					if(StringUtil.IsKara(keyword)) continue;
					if(n>0) SB.Append("+");
					SB.Append("-");
					SB.Append(HttpUtility.UrlEncode(keyword,Encoding.UTF8));
					n++;
				}
				if(!StringUtil.IsKara(cond.InUrl))
				{
					SB.Append("+");
					SB.Append(HttpUtility.UrlEncode("inurl:" + cond.InUrl,Encoding.UTF8));
				}
				// Only the first entry of Sites becomes a site: operator; any further sites are
				// ignored.
				if(cond.Sites.Count>0)
				{
					SB.Append("+");
					SB.Append(HttpUtility.UrlEncode("site:" + cond.Sites[0],Encoding.UTF8));
				}
				// tbs is its own query parameter, appended once q is complete. A DateRange other
				// than None, Day, Week or Month leaves tbs empty.
				if(cond.DateRange!=SearchDateRange.None)
				{
					SB.Append("&tbs=");
					if(cond.DateRange==SearchDateRange.Day)
					{
						SB.Append("qdr:d");
					}
					else if(cond.DateRange==SearchDateRange.Week)
					{
						SB.Append("qdr:w");
					}
					else if(cond.DateRange==SearchDateRange.Month)
					{
						SB.Append("qdr:m");
					}
				}
			}
			else
			{
				SB.Append(HttpUtility.UrlEncode(cond.FreeKeyword,Encoding.UTF8));
			}

			SB.Append("&btnG=");
			SB.Append(HttpUtility.UrlEncode("検索",Encoding.UTF8));
			SB.Append("&lr=lang_ja&aq=f&oq=");
			SB.Append("&num=");
			SB.Append(cond.HitNumber);
			// Page is 1-based and start is the zero-based offset of the first hit. For example,
			// HitNumber 10 and Page 3 give start=20; page 1 sends no start.
			if(cond.Page>1)
			{
				SB.Append("&start=");
				SB.Append(cond.HitNumber*(cond.Page-1));
			}

			// If NavigateWait reports failure, the settings are restored and null is returned
			// without parsing.
			if(browser.NavigateWait(SB.ToString(),true)==false)
			{
				ResetBrowser(browser,useCookie,userAgent);

				return null;
			}
			
			List<SearchResult> retResults = parse(browser);
			if(UseListings)
			{
				parseListing(browser);
			}

			// Restores the caller's settings and drops the cookies gathered during this search,
			// then navigates the browser to an empty address.
			ResetBrowser(browser,useCookie,userAgent);

			browser.NavigateWait("");

			return retResults;

		}
		/// <summary>
		/// Replacing the cookie collection with an empty one keeps no cookies from this search on
		/// the shared browser.
		/// </summary>
		private void ResetBrowser(WaitBrowser browser,bool useCookie,string userAgent)
		{
			browser.Http.UseCookie = useCookie;
			browser.Http.UserAgent = userAgent;
			browser.Http.Cookies = new System.Net.CookieCollection();
		}
		#region 解析

		/// <summary>
		/// Null means the page is missing or its title lacks 'Google'. An empty list means a Google
		/// page with no 'rso' container or no children in it. Callers can therefore tell a
		/// non-results page from zero hits.
		/// </summary>
		protected List<SearchResult> parse(WaitBrowser browser)
		{
			HtmlDocument doc = browser.Document;
			if(doc==null) return null;
			if(StringUtil.IsKara(doc.Title)) return null;
			if(doc.Title.IndexOf("Google")<0) return null;

			HtmlElement rsoElement = doc.GetElementById("rso");
			if(rsoElement==null)
			{
				return new List<SearchResult>();
			}

			HtmlElementCollection eles = rsoElement.Children;
			if(eles==null || eles.Count==0) return new List<SearchResult>();

			List<SearchResult> results = new List<SearchResult>();
			SearchResult result;

			HtmlElementCollection imgChildren = null;
			HtmlElementCollection h3 = null;	//見出し
            HtmlElementCollection span = null;	//本文
            HtmlElement h3Element;
			HtmlElement partBox;

			// A candidate must be a div child of rso with class 'g' (WinForms HtmlElement reads
			// the class attribute as 'className'). It must contain no img and must contain an h3.
			// Blocks that fail any test are skipped rather than ending the loop.
			foreach(HtmlElement ele in eles)
			{
				if(ele.GetAttribute("className")!="g") continue;
                if (ele.CanHaveChildren==false) continue;
				if(ele.TagName.ToLower()!="div") continue;

                try
                {
                    imgChildren = ele.GetElementsByTagName("img");
                }
                catch (NullReferenceException)
                {
                    continue;
                }
                if(imgChildren!=null && imgChildren.Count>0)
				{
					continue;
				}

				h3 = ele.GetElementsByTagName("h3");	//見出し
				if(h3==null ||h3.Count==0) continue;
				h3Element = h3[0];
				if(h3Element==null) continue;
				// The URL comes from the h3's parent element through CommonUtil.GetHref. Any
				// exception there drops this block instead of adding a result without a URL.
				partBox = h3Element.Parent;
				
				result = new SearchResult();

				result.Title = StringUtil.KaraTo(h3Element.InnerText,"");

				try
				{
					result.Url = ParseLinkUrl(CommonUtil.GetHref(partBox));
				}
				catch(Exception)
				{
					continue;
				}

				span = ele.GetElementsByTagName("span");
				if(span==null ||span.Count==0) continue;
				// Every span with class 'st' overwrites Summary, so the last one wins. A block
				// with spans but no 'st' span is still added with Summary unset; a block with no
				// span at all was skipped above.
				foreach(HtmlElement spanElement in span)
				{
					if(spanElement.GetAttribute("className")=="st")
					{
						result.Summary = StringUtil.KaraTo(spanElement.InnerText,"");
					}
				}

				results.Add(result);
			}

			return results;
		}
		private string ParseLinkUrl(string motoUrl)
		{
			if(StringUtil.IsKara(motoUrl)) return "";
			string lower;
			string ret;

			lower = motoUrl.ToLower();
			if(lower.StartsWith("about:")==false) return motoUrl;

			ret = motoUrl.Substring(lower.IndexOf("http"));
			if(ret.ToLower().IndexOf("&sa=")<0) return ret;

			ret = ret.Substring(0,ret.ToLower().IndexOf("&sa="));
			return ret;
		}
		/// <summary>
		/// When the text contains 'adurl=' (checked ignoring case), returns the URL-decoded part
		/// that StringParser.GetSplitWord gives for that marker. Other values come back unchanged;
		/// empty input gives an empty string.
		/// </summary>
		private string ParseListingUrl(string motoUrl)
		{
			if(StringUtil.IsKara(motoUrl)) return "";
			string lower = motoUrl.ToLower();
			if(lower.IndexOf("adurl=")<0) return motoUrl;

			StringParser SP = new StringParser(motoUrl);
			string ret = SP.GetSplitWord("adurl=");
			ret = HttpUtility.UrlDecode(ret);

			return ret;
		}
		private void parseSubTable(List<SearchResult> results,HtmlElement subTable)
		{
			HtmlElementCollection tbodies = subTable.GetElementsByTagName("tbody");
			if(tbodies==null ||tbodies.Count==0) return;

			HtmlElement tbody = tbodies[0];
			
			HtmlElementCollection trs = tbody.GetElementsByTagName("tr");
			if(trs==null ||trs.Count==0) return;

			HtmlElement tr = trs[0];

			HtmlElementCollection tds = tr.GetElementsByTagName("td");
			if(tds==null ||tds.Count==0) return;
			
			HtmlElement td = tds[0];
			HtmlElement child = td.FirstChild;

			int i = 0;
			HtmlElement a;
			SearchResult result;

			while(true)
			{
				if(i!=0)
					child = child.NextSibling;
				i++;
				if(child==null) break;

				if(child.TagName.ToLower()!="div") continue;
	
				HtmlElementCollection As = child.GetElementsByTagName("a");
				if(As==null ||As.Count==0) continue;
	
				a = As[0];
				result = new SearchResult();
				
				result.Title = StringUtil.KaraTo(a.InnerText,"");

				try
				{
					result.Url = CutUrl(CommonUtil.GetHref(a));

				}
				catch(Exception)
				{
					continue;
				}

				result.Summary = StringUtil.KaraTo(child.InnerText,"");

				results.Add(result);

			}
		}
		private string CutUrl(string url)
		{
			if(StringUtil.IsKara(url)) return url;

			StringParser SP = new StringParser(url);
			string retUrl = HttpUtility.UrlDecode(SP.GetSplitWord("=","&"));
			if(StringUtil.IsKara(retUrl)) return url;
			return retUrl;
		}
		/// <summary>
		/// _listings is cleared before the title checks, so a non-Google page leaves GetListings
		/// empty rather than stale.
		/// </summary>
		private void parseListing(WaitBrowser browser)
		{
			HtmlDocument doc = browser.Document;
			_listings.Clear();

			if(doc==null) return;
			if(StringUtil.IsKara(doc.Title)) return;
			if(doc.Title.IndexOf("Google")<0) return;

			// All three containers append to the same list, so GetListings holds entries from
			// 'tads', then 'rhs_block', then 'tadsb'. A missing container is simply skipped.
			HtmlElement divTad = doc.GetElementById("tads");
			if(divTad!=null)
			{
				parseListing(divTad);
			}
			
			divTad = doc.GetElementById("rhs_block");
			if(divTad!=null)
			{
				parseListing(divTad);
			}

			divTad = doc.GetElementById("tadsb");
			if(divTad!=null)
			{
				parseListing(divTad);
			}
		}
		/// <summary>
		/// Reads only the first ol under the container and walks its direct children through
		/// NextSibling, skipping anything that is not an li. Each li yields one SearchResult, even
		/// when it has no title, link or summary.
		/// </summary>
		private void parseListing(HtmlElement divTad)
		{
			HtmlElementCollection ols = divTad.GetElementsByTagName("ol");
			if(ols==null || ols.Count==0) return;
			HtmlElement ol = ols[0];
			if(ol.Children.Count==0) return;

			HtmlElement child = ol.FirstChild;
			HtmlElementCollection cites = null;
			HtmlElement cite = null;
			HtmlElementCollection aTitles = null;
			HtmlElement aTitle = null;
			string tagName = null;
			SearchResult result = null;

			while(true)
			{
				if(child==null) break;
				if(child.TagName.ToLower()!="li")
				{
					child = child.NextSibling;
					continue;
				}
				
				result = new SearchResult();
				// Only direct h3 and span children count. The h3's first a supplies Title and,
				// through ParseListingUrl, Url. Each span overwrites Summary, so the last one
				// wins.
				foreach(HtmlElement ele in child.Children)
				{
					tagName = ele.TagName.ToLower();
					if(tagName=="h3")
					{
						aTitles = ele.GetElementsByTagName("a");
						if(aTitles.Count>0)
						{
							aTitle = aTitles[0];
							result.Title = aTitle.InnerText;
							result.Url = ParseListingUrl(CommonUtil.GetHref(aTitle));
						}
					}
					else if(tagName=="span")
					{
						result.Summary = ele.InnerText;
					}
				}

				// Cite comes from the first cite anywhere inside the li, not only among its direct
				// children.
				cites = child.GetElementsByTagName("cite");
				if(cites!=null && cites.Count>0)
				{
					cite = cites[0];
					result.Cite = cite.InnerText;
				}

				_listings.Add(result);

				child = child.NextSibling;
			}

		}

		#endregion

		private double _interval = 1500;
		private List<SearchResult> _listings = new List<SearchResult>();
		/// <summary>
		/// hl=ja is already in the base URL, so Search adds every further parameter with '&amp;'.
		/// </summary>
		private const string BASE = "http://www.google.co.jp/search?hl=ja";
	}
}
