/*
 * Runs a Yahoo web search in a WaitBrowser and parses organic results and, optionally, related
 * search words from the loaded page. Search builds the query from the SearchCondition and sets
 * cookies on with a fixed user agent. It refreshes the cookie set _cc from the top page on the
 * first search and every COOKIE_RESET_COUNT searches, navigates, then restores the caller's Http
 * settings through ResetBrowser. parse reads result blocks under WS2m and rewrites each link
 * through LinkUrlParse. When UseKanrenWords is set, parseKanrenWords fills _kanrenWords from the
 * Si2 element.
 */
using System.Collections.Generic;
using System.Net;
using System.Web;
using System.Windows.Forms;
using Renraro.Common;

namespace Renraro.SearchEngine
{
    /// <summary>
    /// Yahoo下書き用
    /// </summary>
    public class YahooOld : ISearchEngine, IManyWebAccess
    {
        /// <summary>
        /// ベースURL
        /// </summary>
        private const string BASE = "https://search.yahoo.co.jp/search";

        /// <summary>
        /// Fetched only to collect a fresh cookie set into _cc.
        /// </summary>
        private const string TOP = "https://www.yahoo.co.jp";

        /// <summary>
        /// 待ち時間
        /// </summary>
        private double _interval = 1500;

        /// <summary>
        /// Cookieをreset
        /// </summary>
        private const int COOKIE_RESET_COUNT = 20;

        /// <summary>
        /// 今回の検索回数
        /// </summary>
        private int _searchCount = 0;

        /// <summary>
        /// 関連語一覧
        /// </summary>
        private List<KanrenWord> _kanrenWords = new List<KanrenWord>();

        private List<SearchResult> _listings = new List<SearchResult>();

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
        /// 最大ヒット件数
        /// </summary>
        public int MaxHitNumber
        {
            // Fixed at 10; a HitNumber of 100 is sent as 99 by Search.
            get { return 10; }
        }

        /// <summary>
        /// 関連語を使う
        /// </summary>
        public bool UseKanrenWords { get; set; }

        /// <summary>
        /// 関連語一覧を取る
        /// </summary>
        /// <returns>関連語リスト</returns>
        public List<KanrenWord> GetKanrenWords()
        {
            // Returns the live list from the most recent search that got past the cookie step. It
            // is empty when UseKanrenWords is false or the Si2 block is missing.
            return _kanrenWords;
        }

        public bool UseListings { get; set; }

        public List<SearchResult> GetListings()
        {
            return _listings;
        }

        /// <summary>
        /// クッキー
        /// </summary>
        private CookieCollection _cc = new CookieCollection();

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
            // クッキーを使用しない場合、yahooの検索URLを打つと一瞬表示されたブラウザがゴミ箱行きになる
            var useCookie = browser.Http.UseCookie;
            var userAgent = browser.Http.UserAgent;
            // useragentがリダイレクトページと同じだとクッキーが無くても自動遷移されてしまう
            browser.Http.UserAgent = "Mozilla/5.0 (Windows NT 6.3; Trident/7.0; Touch; rv:11.0) like Gecko";
            // From here on, ResetBrowser restores the saved settings on every return path: a
            // cookie-fetch failure, a failed navigation and success.
            browser.Http.UseCookie = true;
            // The refresh runs when the count is exactly 0 or COOKIE_RESET_COUNT (20), so each
            // cookie set serves 20 searches: the refreshing one and the next 19. If the top-page
            // request fails with a skippable error, null is returned and the count is not
            // advanced, so the next call tries the refresh again.
            if (_searchCount == 0 || _searchCount == COOKIE_RESET_COUNT)
            {
                browser.Http.Cookies = new CookieCollection();
                try
                {
                    // ソースをパースしないため、ナビゲートは不要
                    browser.Http.Get(TOP);
                }
                catch (System.Exception ex)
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

            // Both lists are replaced only after the cookie step has passed, so a search that
            // returns null from that step leaves the previous lists in place.
            _kanrenWords = new List<KanrenWord>();
            _listings = new List<SearchResult>();

            // 検索URL
            url.Append(BASE);
            url.Append("?p=");
            // A non-empty FreeKeyword is sent alone as p; the structured words, date range and
            // site are then ignored.
            if (StringUtil.IsKara(cond.FreeKeyword))
            {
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
                // orは本家AND、スペース、本家OR
                foreach (var word in cond.KeywordsOr)
                {
                    if (StringUtil.IsKara(word) == false)
                    {
                        if (wordCount > 0)
                        {
                            url.Append("+");
                        }
                        // As with the AND words, wordCount decides the leading +, and OR+ is added
                        // only from the second OR word on. Keywords {a}, KeywordsOr {b, c} and
                        // KeywordsNot {d} give p=a+b+OR+c+-d.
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
                        url.Append("-");
                        url.Append(HttpUtility.UrlEncode(word, System.Text.Encoding.UTF8));
                        wordCount++;
                    }
                }
                if (cond.DateRange != SearchDateRange.None)
                {
                    // The date filter is the separate vd parameter: Day sends d, Week sends w and
                    // Month sends m1.
                    url.Append("&vd=");
                    if (cond.DateRange == SearchDateRange.Day)
                    {
                        url.Append("d");
                    }
                    else if (cond.DateRange == SearchDateRange.Week)
                    {
                        url.Append("w");
                    }
                    else if (cond.DateRange == SearchDateRange.Month)
                    {
                        url.Append("m1"); //m1にしないとページに出てこない。
                    }
                }
                if (cond.Sites.Count > 0)
                {
                    // Only the first site is sent, as the encoded value of the vs parameter.
                    url.Append("&vs=");
                    url.Append(HttpUtility.UrlEncode(cond.Sites[0], System.Text.Encoding.UTF8));
                }
            }
            else
            {
                url.Append(HttpUtility.UrlEncode(cond.FreeKeyword, System.Text.Encoding.UTF8));
            }
            url.Append("&n="); // 各ページあたりの検索件数
            // A HitNumber of 100 is sent as n=99, and the same 99 is used for the b offset below,
            // so consecutive pages follow each other without gaps.
            if (cond.HitNumber == 100)
            {
                url.Append(99); // コード110: &n=100を指定しましたが、入力検索語の間違いにより結果が存在しないためサーバが処理を中止しました。
            }
            else
            {
                url.Append(cond.HitNumber);
            }

            if (cond.Page > 1)
            {
                // 何件目からか。n=90だと、2ページ目は&b=91から
                url.Append("&b=");
                // b is the 1-based index of the first result. HitNumber 10 with Page 3 gives b=21,
                // and HitNumber 100 with Page 2 gives 99*1+1=100.
                url.Append((cond.HitNumber == 100 ? 99 : cond.HitNumber) * (cond.Page - 1) + 1);
            }

            // _cc is put on the client just before navigation because ResetBrowser empties Cookies
            // after each request. The count advances even if the navigation then fails.
            browser.Http.Cookies = _cc;
            _searchCount++;
            if (browser.NavigateWait(url.ToString(), true) == false)
            {
                ResetBrowser(browser, useCookie, userAgent);
                return null;
            }
            // Settings are restored before parsing because parse and parseKanrenWords read the
            // loaded DOM, not the Http client.
            ResetBrowser(browser, useCookie, userAgent);
            var searchResults = parse(browser);
            if (UseKanrenWords)
            {
                parseKanrenWords(browser);
            }
            // The page is cleared only after both parses have read it.
            browser.NavigateWait("");
            return searchResults;
        }

        /// <summary>
        /// 検索した後よしなにする
        /// </summary>
        /// <param name="browser">ブラウザ</param>
        /// <param name="useCookie">true:クッキーを使ったか</param>
        /// <param name="userAgent">使ったユーザーエージェント</param>
        private void ResetBrowser(WaitBrowser browser, bool useCookie, string userAgent)
        {
            // Empties Cookies so the search cookies do not stay on the shared client; _cc itself
            // is kept for the next search.
            browser.Http.UserAgent = userAgent;
            browser.Http.UseCookie = useCookie;
            browser.Http.Cookies = new CookieCollection();
        }

        /// <summary>
        /// いらないURLをいらないようにする
        /// </summary>
        /// <param name="motoUrl">もとURL</param>
        /// <returns>あたらしいURL</returns>
        private string LinkUrlParse(string motoUrl)
        {
            if (StringUtil.IsKara(motoUrl))
            {
                return "";
            }
            var splitter = new string[] { "**http" };
            var r = motoUrl.Split(splitter, System.StringSplitOptions.None);
            if (r.Length < 3)
            {
                return motoUrl;
            }
            // splitter[0] with its asterisks removed is http, which restores the prefix that the
            // split removed.
            var targetUrl = splitter[0].Replace("*", "") + r[2];
            return HttpUtility.UrlDecode(targetUrl, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// パースする
        /// </summary>
        /// <param name="browser">ブラウザ</param>
        /// <returns>検索結果リスト</returns>
        private List<SearchResult> parse(WaitBrowser browser)
        {
            // Returns null for a missing page or a title without Yahoo, and an empty list when
            // WS2m is missing or has no children.
            var doc = browser.Document;
            if (doc == null)
            {
                return null;
            }
            if (StringUtil.IsKara(doc.Title))
            {
                return null;
            }
            if (doc.Title.IndexOf("Yahoo") < 0)
            {
                return null;
            }
            var contentsElement = doc.GetElementById("WS2m");
            if (contentsElement == null)
            {
                return new List<SearchResult>();
            }
            var contentsElements = contentsElement.Children;
            if (contentsElements == null || contentsElements.Count == 0)
            {
                return new List<SearchResult>();
            }
            var divElement = contentsElements[0];
            HtmlElementCollection childCollection, aCollection, pCollection;
            HtmlElement aElement;
            SearchResult result;
            var results = new List<SearchResult>();
            var n = 0;
            string clazz = null, href = null;
            // The walk starts at WS2m's first child and uses it only if its class is w. Otherwise,
            // and on every pass after a block has been processed, it moves to the next sibling.
            // Siblings whose class starts with cmm are skipped and do not count in n.
            while (true)
            {
                clazz = divElement.GetAttribute("className").ToLower();
                if (clazz != "w" || n > 0)
                {
                    divElement = divElement.NextSibling;
                }
                if (divElement == null)
                {
                    break;
                }
                clazz = divElement.GetAttribute("className").ToLower();
                if (clazz.StartsWith("cmm"))
                {
                    continue;
                }
                n++;
                // Each block's direct children are read by class: hd gives the title and link from
                // the first a of the first h3, and bd gives the summary from its first p.
                childCollection = divElement.Children;
                if (childCollection != null)
                {
                    if (childCollection.Count != 0)
                    {
                        result = new SearchResult();
                        foreach (HtmlElement element in childCollection)
                        {
                            clazz = element.GetAttribute("className").ToLower();
                            if (clazz == "hd")
                            {
                                aCollection = element.GetElementsByTagName("h3");
                                if (aCollection != null && aCollection.Count != 0)
                                {
                                    aElement = aCollection[0];
                                    if (aElement != null)
                                    {
                                        aCollection = aElement.GetElementsByTagName("a");
                                        if (aCollection != null && aCollection.Count != 0)
                                        {
                                            aElement = aCollection[0];
                                            if (aElement != null)
                                            {
                                                result.Title = StringUtil.KaraTo(aElement.InnerText, "");
                                                // A failure reading or rewriting the href is ignored
                                                // and leaves Url as it was, so the block then fails
                                                // the Url check below.
                                                try
                                                {
                                                    href = CommonUtil.GetHref(aElement);
                                                    result.Url = LinkUrlParse(href);
                                                }
                                                catch (System.Exception)
                                                {
                                                    // 何もしない
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else if (clazz == "bd")
                            {
                                result.Summary = "";
                                if (element != null)
                                {
                                    pCollection = element.GetElementsByTagName("p");
                                    if (pCollection != null && pCollection.Count != 0)
                                    {
                                        aElement = pCollection[0];
                                        if (aElement != null)
                                        {
                                            result.Summary = StringUtil.KaraTo(aElement.InnerText, "");
                                        }
                                    }
                                }
                            }
                        }
                        // Only blocks that produced a link are kept; a block with only a summary
                        // is dropped.
                        if (StringUtil.IsKara(result.Url) == false)
                        {
                            results.Add(result);
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// 関連語をパースする
        /// </summary>
        /// <param name="browser">ブラウザ</param>
        private void parseKanrenWords(WaitBrowser browser)
        {
            // Clears the list that Search has just created, then turns every a in the Si2 element
            // into a KanrenWord. AllWord is the link text and Words holds its pieces split on
            // single spaces, so "a b" gives a and b, while a double space adds an empty piece.
            var doc = browser.Document;
            _kanrenWords.Clear();
            if (doc == null)
            {
                return;
            }
            if (StringUtil.IsKara(doc.Title))
            {
                return;
            }
            if (doc.Title.IndexOf("Yahoo") < 0)
            {
                return;
            }
            var relevantElement = doc.GetElementById("Si2");
            if (relevantElement == null)
            {
                return;
            }
            var collection = relevantElement.GetElementsByTagName("a");
            if (collection == null || collection.Count == 0)
            {
                return;
            }
            KanrenWord word;
            foreach (HtmlElement element in collection)
            {
                word = new KanrenWord();
                word.AllWord = element.InnerText;
                word.Words.AddRange(word.AllWord.Split(' '));
                _kanrenWords.Add(word);
            }
            return;
        }
    }
}
