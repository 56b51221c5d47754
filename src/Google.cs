/*
 * Runs a Google web search in a WaitBrowser: it builds a search URL from a SearchCondition,
 * navigates to it, and reads results out of the loaded page's DOM. Search drives the flow. It
 * builds the query string and calls NavigateWait. It then hands the page to parse for organic
 * results, which calls parseSubTable for sub-links, and to parseListing for ads when UseListings
 * is set. Last, it navigates to an empty URL. Ads are kept in the _listings field, which Search
 * replaces on each call and GetListings returns, so GetListings reflects only the most recent
 * Search.
 */
using System.Collections.Generic;
using System.Web;
using System.Windows.Forms;
using Renraro.Common;

/// <summary>
/// ブラウザでグーグルを検索してHTMLをパースする
/// </summary>
namespace Renraro.SearchEngine
{
    /// <summary>
    /// Google
    /// </summary>
    public class Google : ISearchEngine, IManyWebAccess
    {
        /// <summary>
        /// グーグル検索トップ。hl=ja付き
        /// </summary>
        private const string BASE = "http://www.google.co.jp/search?hl=ja";

        /// <summary>
        /// 間隔
        /// </summary>
        public double Interval
        {
            // Backed by _interval, which starts at 1500; nothing in this class reads it.
            get { return _interval; }
            set { _interval = value; }
        }

        /// <summary>
        /// 最大ヒット数
        /// </summary>
        public int MaxHitNumber
        {
            // Fixed at 100, whatever the condition asks for.
            get { return 100; }
        }

        /// <summary>
        /// 関連語を使うかどうか
        /// </summary>
        public bool UseKanrenWords { get; set; }

        /// <summary>
        /// 関連語一覧を取得する
        /// </summary>
        /// <returns>関連語リスト</returns>
        public List<KanrenWord> GetKanrenWords()
        {
            // Always a new empty list; setting UseKanrenWords does not change this.
            return new List<KanrenWord>();
        }

        /// <summary>
        /// 広告を使うかどうか
        /// </summary>
        public bool UseListings { get; set; }

        /// <summary>
        /// 広告一覧を取得する
        /// </summary>
        /// <returns>広告リスト</returns>
        public List<SearchResult> GetListings()
        {
            // Returns the live list, not a copy: the ads from the last Search, or an empty list if
            // UseListings was false or no ad block was found.
            return _listings;
        }

        /// <summary>
        /// 検索する
        /// </summary>
        /// <param name="cond">検索条件</param>
        /// <param name="browser">ブラウザ</param>
        /// <returns>検索結果リスト</returns>
        public List<SearchResult> Search(SearchCondition cond, WaitBrowser browser)
        {
            var url = new System.Text.StringBuilder();
            var wordCount = 0;
            var hasOr = false;

            // Replaced before any request, so even when navigation fails and null is returned,
            // GetListings no longer shows ads from an earlier search.
            _listings = new List<SearchResult>();

            // 検索URL
            url.Append(BASE);
            url.Append("&q=");
            // A non-empty FreeKeyword is sent as-is and overrides the structured fields: Keywords,
            // KeywordsOr, KeywordsNot, InUrl, Sites and DateRange are all ignored in that case.
            if (StringUtil.IsKara(cond.FreeKeyword))
            {
                // Words are joined with + (an encoded space) and empty ones are skipped; wordCount
                // counts only words actually written, so the first written word gets no leading +.
                // Example: Keywords {"a", ""}, KeywordsOr {"b", "c"}, KeywordsNot {"d"} gives
                // q=a+b+OR+c+-d.
                foreach (var word in cond.Keywords)
                {
                    if (StringUtil.IsKara(word) == false)
                    {
                        if (wordCount > 0)
                        {
                            url.Append("+");
                        }
                        url.Append(HttpUtility.UrlEncode(word, System.Text.Encoding.UTF8));
                        wordCount++;
                    }
                }
                foreach (var word in cond.KeywordsOr)
                {
                    if (StringUtil.IsKara(word) == false)
                    {
                        if (wordCount > 0)
                        {
                            url.Append("+");
                        }
                        // OR+ goes only between OR words, not before the first one, so the OR
                        // group reads b OR c after the AND words.
                        if (hasOr)
                        {
                            url.Append("OR+");
                        }
                        url.Append(HttpUtility.UrlEncode(word, System.Text.Encoding.UTF8));
                        wordCount++;
                        hasOr = true;
                    }
                }
                foreach (var word in cond.KeywordsNot)
                {
                    if (StringUtil.IsKara(word) == false)
                    {
                        if (wordCount > 0)
                        {
                            url.Append("+");
                        }
                        // The minus sign is appended outside UrlEncode so that it stays a literal
                        // exclusion prefix in front of the encoded word.
                        url.Append("-");
                        url.Append(HttpUtility.UrlEncode(word, System.Text.Encoding.UTF8));
                        wordCount++;
                    }
                }
                if (StringUtil.IsKara(cond.InUrl) == false)
                {
                    url.Append("+");
                    // The operator and its value are encoded together, so the colon after inurl
                    // becomes %3A in the URL.
                    url.Append(HttpUtility.UrlEncode("inurl:" + cond.InUrl, System.Text.Encoding.UTF8));
                }
                if (cond.Sites.Count > 0)
                {
                    url.Append("+");
                    // Only the first entry of Sites is used; any further sites are ignored.
                    url.Append(HttpUtility.UrlEncode("site:" + cond.Sites[0], System.Text.Encoding.UTF8));
                }
                // tbs is a separate query parameter that ends the q value: Day sends qdr:d, Week
                // sends qdr:w and Month sends qdr:m.
                if (cond.DateRange != SearchDateRange.None)
                {
                    url.Append("&tbs=");
                    if (cond.DateRange == SearchDateRange.Day)
                    {
                        url.Append("qdr:d");
                    }
                    else if (cond.DateRange == SearchDateRange.Week)
                    {
                        url.Append("qdr:w");
                    }
                    else if (cond.DateRange == SearchDateRange.Month)
                    {
                        url.Append("qdr:m");
                    }
                }
            }
            else
            {
                url.Append(HttpUtility.UrlEncode(cond.FreeKeyword, System.Text.Encoding.UTF8));
            }
            // 「Google 検索」ボタン
            url.Append("&btnG=");
            url.Append(HttpUtility.UrlEncode("検索", System.Text.Encoding.UTF8));
            url.Append("&lr=lang_ja&aq=f&oq=");
            // num asks for cond.HitNumber results per page, and start is the zero-based offset of
            // the first result. HitNumber 100 with Page 3 gives start=200, and Page 1 or lower
            // omits start.
            url.Append("&num=");
            url.Append(cond.HitNumber);
            if (cond.Page > 1)
            {
                url.Append("&start=");
                url.Append(cond.HitNumber * (cond.Page - 1));
            }

            // A failed navigation returns null rather than an empty list, so callers can tell a
            // failed request from a page with no hits.
            if (browser.NavigateWait(url.ToString(), true) == false)
            {
                return null;
            }
            // parse can also return null, when the browser has no document or the page title lacks
            // Google.
            var searchResults = parse(browser);

            if (UseListings)
            {
                // Runs on the same loaded page before the browser is cleared below, so the ads
                // come from the same results page as the organic hits.
                parseListing(browser);
            }
            // Navigates to an empty URL after parsing so the results page is not left loaded; this
            // runs only on the success path.
            browser.NavigateWait("");
            return searchResults;
        }

        /// <summary>
        /// パースする
        /// </summary>
        /// <param name="browser">ブラウザ</param>
        /// <returns>検索結果リスト</returns>
        protected List<SearchResult> parse(WaitBrowser browser)
        {
            // Returns null when there is no document or its title does not contain Google. It
            // returns an empty list when the page is a Google page but the ires element or its
            // first ol is missing, meaning no hits.
            var doc = browser.Document;
            if (doc == null)
            {
                return null;
            }
            if (StringUtil.IsKara(doc.Title))
            {
                return null;
            }
            if (doc.Title.IndexOf("Google") < 0)
            {
                return null;
            }
            var iresElement = doc.GetElementById("ires");
            if (iresElement == null)
            {
                return new List<SearchResult>();
            }
            var collection = iresElement.GetElementsByTagName("ol");
            if (collection == null || collection.Count == 0)
            {
                return new List<SearchResult>();
            }

            // ol
            var olElement = collection[0];
            // The loop walks the ol's direct children through sibling links. n keeps the first
            // pass on FirstChild, and every later pass moves to NextSibling, including passes that
            // ended in continue, so skipped elements still advance the walk.
            var childElement = olElement.FirstChild;
            HtmlElement h3Element, aElement, divElement;
            SearchResult result;
            var results = new List<SearchResult>();
            var n = 0;
            while (true)
            {
                if (n > 0)
                {
                    childElement = childElement.NextSibling;
                }
                if (childElement == null)
                {
                    break;
                }
                n++;
                // Only div children count as result entries; any other child is skipped.
                if (childElement.CanHaveChildren == false)
                {
                    continue;
                }
                if (childElement.TagName.ToLower() != "div")
                {
                    continue;
                }
                // An entry containing any img is skipped as a news block, and a
                // NullReferenceException from the lookup also just skips the entry.
                try
                {
                    // when img exists, it is news
                    collection = childElement.GetElementsByTagName("img");
                }
                catch (System.NullReferenceException)
                {
                    continue;
                }
                if (collection != null)
                {
                    if (collection.Count > 0)
                    {
                        continue;
                    }
                }
                // Title and link come from the first a inside the first h3; an entry without an h3
                // or without an a adds no result.
                collection = childElement.GetElementsByTagName("h3");
                if (collection != null && collection.Count != 0)
                {
                    h3Element = collection[0];
                    if (h3Element != null)
                    {
                        collection = h3Element.GetElementsByTagName("a");
                        if (collection != null && collection.Count != 0)
                        {
                            aElement = collection[0];
                            result = new SearchResult();
                            result.Title = StringUtil.KaraTo(aElement.InnerText, "");
                            try
                            {
                                // Any exception from reading or rewriting the href drops the whole
                                // entry, including its summary and sub-links.
                                result.Url = ParseLinkUrl(CommonUtil.GetHref(aElement));
                            }
                            catch (System.Exception)
                            {
                                continue;
                            }

                            // The summary is read from the h3's next sibling only when that is a
                            // div; if several spans there have class st, the last one wins.
                            divElement = h3Element.NextSibling;
                            if (divElement != null && divElement.TagName.ToLower() == "div")
                            {
                                collection = divElement.GetElementsByTagName("span");
                                foreach (HtmlElement element in collection)
                                {
                                    if (element.GetAttribute("className") == "st")
                                    {
                                        result.Summary = StringUtil.KaraTo(element.InnerText, "");
                                    }
                                }
                            }
                            // Added before its sub-links, so each main result is followed in the
                            // list by the sub-link results that parseSubTable appends.
                            results.Add(result);

                            // sublink
                            if (divElement != null)
                            {
                                if (divElement.TagName.ToLower() == "div")
                                {
                                    collection = divElement.GetElementsByTagName("table");
                                    if (collection != null)
                                    {
                                        // Sub-links are parsed only when the div holds exactly one
                                        // table; zero tables or several tables give no sub-link
                                        // results.
                                        if (collection.Count == 1)
                                        {
                                            var subTable = collection[0];
                                            parseSubTable(results, subTable);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// リンクURLをパースする
        /// </summary>
        /// <param name="motoUrl">もと</param>
        /// <returns>あたらしい</returns>
        private string ParseLinkUrl(string motoUrl)
        {
            if (StringUtil.IsKara(motoUrl))
            {
                return "";
            }
            var lower = motoUrl.ToLower();
            if (lower.StartsWith("about:") == false)
            {
                return motoUrl;
            }
            // If no http follows about:, IndexOf returns -1 and Substring throws
            // ArgumentOutOfRangeException, which the catch in parse turns into a skipped entry.
            var url = motoUrl.Substring(lower.IndexOf("http"));
            if (url.ToLower().IndexOf("&sa=") < 0)
            {
                // url = about:hogehttp:....
                return url;
            }
            var pos = url.ToLower().IndexOf("&sa=");
            url = url.Substring(0, pos);
            return url;
        }

        /// <summary>
        /// 広告リンクURLをパースする
        /// </summary>
        /// <param name="motoUrl">もと</param>
        /// <returns>あたらしい</returns>
        private string ParseListingUrl(string motoUrl)
        {
            // Ad links without adurl= are returned unchanged. Otherwise the part that
            // StringParser.GetSplitWord returns for adurl= is URL-decoded with HttpUtility's
            // default UTF-8 and returned as the ad's target.
            if (StringUtil.IsKara(motoUrl))
            {
                return "";
            }
            var lower = motoUrl.ToLower();
            if (lower.IndexOf("adurl=") < 0)
            {
                return motoUrl;
            }
            var p = new StringParser(motoUrl);
            var url = p.GetSplitWord("adurl=");
            url = HttpUtility.UrlDecode(url);
            return url;
        }

        /// <summary>
        /// Default Interval value in milliseconds-sized units as callers use it; this class only
        /// stores it.
        /// </summary>
        private double _interval = 1500;

        /// <summary>
        /// Holds the ad results filled by parseListing. Search swaps in a new list on each call, so
        /// a list returned earlier by GetListings keeps its contents after later searches.
        /// </summary>
        private List<SearchResult> _listings = new List<SearchResult>();

        /// <summary>
        /// subTableをパースする
        /// </summary>
        /// <param name="results">結果一覧</param>
        /// <param name="subTable">サブテーブル</param>
        private void parseSubTable(List<SearchResult> results, HtmlElement subTable)
        {
            // Sub-links are read from the first td of the first tr of the first tbody, and each
            // step returns without adding anything if its element is missing. tbodyElement is
            // reused to hold the tr.
            var collection = subTable.GetElementsByTagName("tbody");
            if (collection == null || collection.Count == 0)
            {
                return;
            }
            var tbodyElement = collection[0];

            collection = tbodyElement.GetElementsByTagName("tr");
            if (collection == null || collection.Count == 0)
            {
                return;
            }
            tbodyElement = collection[0];

            collection = tbodyElement.GetElementsByTagName("td");
            if (collection == null || collection.Count == 0)
            {
                return;
            }
            var tdElement = collection[0];
            // Same sibling walk as in parse: n keeps the first pass on FirstChild, and only div
            // children that contain an a become results.
            var childElement = tdElement.FirstChild;
            HtmlElement aElement;
            SearchResult result;
            var n = 0;
            while (true)
            {
                if (n > 0)
                {
                    childElement = childElement.NextSibling;
                }
                if (childElement == null)
                {
                    break;
                }
                n++;
                if (childElement.TagName.ToLower() != "div")
                {
                    continue;
                }
                collection = childElement.GetElementsByTagName("a");
                if (collection != null && collection.Count != 0)
                {
                    aElement = collection[0];
                    result = new SearchResult();
                    result.Title = StringUtil.KaraTo(aElement.InnerText, "");
                    try
                    {
                        // A failure reading or cutting the href skips only this sub-link; the
                        // remaining sub-links are still read.
                        result.Url = CutUrl(CommonUtil.GetHref(aElement));
                    }
                    catch (System.Exception)
                    {
                        continue;
                    }
                    // The summary is the whole div's text, so it also contains the link title.
                    result.Summary = StringUtil.KaraTo(childElement.InnerText, "");
                    results.Add(result);
                }
            }
        }

        /// <summary>
        /// URLをカットする
        /// </summary>
        /// <param name="url">元URL</param>
        /// <returns>カット後</returns>
        private string CutUrl(string url)
        {
            // Takes the piece that StringParser.GetSplitWord returns between = and &, URL-decodes
            // it and uses it as the link. If the input or that piece is empty, the original href
            // is returned.
            if (StringUtil.IsKara(url))
            {
                return url;
            }
            var p = new StringParser(url);
            var cut = HttpUtility.UrlDecode(p.GetSplitWord("=", "&"));
            if (StringUtil.IsKara(cut))
            {
                return url;
            }
            return cut;
        }

        /// <summary>
        /// 広告リストをパースする
        /// </summary>
        /// <param name="browser">ブラウザ</param>
        private void parseListing(WaitBrowser browser)
        {
            // Clears _listings first, so it stays empty when the page is missing or is not a
            // Google page. It then collects ads from the tads, rhs_block and tadsb blocks in that
            // order, appending all of them to the same list.
            var doc = browser.Document;
            _listings.Clear();
            if (doc == null)
            {
                return;
            }
            if (StringUtil.IsKara(doc.Title))
            {
                return;
            }
            if (doc.Title.IndexOf("Google") < 0)
            {
                return;
            }
            var tadsElement = doc.GetElementById("tads");
            if (tadsElement != null)
            {
                parseListing(tadsElement);
            }
            tadsElement = doc.GetElementById("rhs_block");
            if (tadsElement != null)
            {
                parseListing(tadsElement);
            }
            tadsElement = doc.GetElementById("tadsb");
            if (tadsElement != null)
            {
                parseListing(tadsElement);
            }
        }

        /// <summary>
        /// 広告リストをパースする
        /// </summary>
        /// <param name="divTad">広告ブロック</param>
        private void parseListing(HtmlElement divTad)
        {
            // Uses the first ol in the block. Every li child becomes a result, even one with no h3
            // or span, while children that are not li are skipped.
            var collection = divTad.GetElementsByTagName("ol");
            if (collection == null || collection.Count == 0)
            {
                return;
            }

            var ol = collection[0];
            if (ol.Children.Count == 0)
            {
                return;
            }
            var child = ol.FirstChild;
            HtmlElementCollection colCite = null, aTitles = null;
            HtmlElement aTitle = null, aCite = null;
            string tagName = null;
            SearchResult result = null;
            while (true)
            {
                if (child == null)
                {
                    break;
                }
                if (child.TagName.ToLower() != "li")
                {
                    child = child.NextSibling;
                    continue;
                }
                result = new SearchResult();
                // Only direct children are checked here. The h3's first a gives the title and the
                // URL through ParseListingUrl, and a span gives the summary, with a later span
                // overwriting an earlier one.
                foreach (HtmlElement element in child.Children)
                {
                    tagName = element.TagName.ToLower();
                    if (tagName == "h3")
                    {
                        aTitles = element.GetElementsByTagName("a");
                        if (aTitles.Count > 0)
                        {
                            aTitle = aTitles[0];
                            result.Title = aTitle.InnerText;
                            result.Url = ParseListingUrl(CommonUtil.GetHref(aTitle));
                        }
                    }
                    else if (tagName == "span")
                    {
                        result.Summary = element.InnerText;
                    }
                }
                // cite
                colCite = child.GetElementsByTagName("cite");
                if (colCite != null && colCite.Count > 0)
                {
                    aCite = colCite[0];
                    result.Cite = aCite.InnerText;
                }
                _listings.Add(result);
                child = child.NextSibling;
            }
        }
    }
}
