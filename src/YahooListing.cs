/*
 * Searches Yahoo at BASE for a keyword set and turns the ul/li entries of the page's contents
 * element into SearchResult items. Search and GetRedirect each switch the browser's Http settings
 * to cookies on with a fixed user agent and apply the cookie set kept in _cc. Both restore the
 * caller's settings through ResetBrowser afterwards. CheckCookie refreshes _cc from the top page
 * on the first request and every COOKIE_RESET_COUNT searches, and only Search advances that
 * counter. The parsed list is stored in _listings, which GetListings returns.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web;
using System.Windows.Forms;
using Renraro.Common;

namespace Renraro.SearchEngine
{
    /// <summary>
    /// Yahooリスティング
    /// </summary>
    public class YahooListing : ISearchEngine, IManyWebAccess
    {
        /// <summary>
        /// ベースURL
        /// </summary>
        private const string BASE = "http://search.yahoo.co.jp/search/ss";

        /// <summary>
        /// Requested by CheckCookie only to collect a fresh cookie set into _cc.
        /// </summary>
        private const string TOP = "http://www.yahoo.co.jp";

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
        /// リスティング一覧
        /// </summary>
        private List<SearchResult> _listings = new List<SearchResult>();

        /// <summary>
        /// 間隔
        /// </summary>
        public double Interval
        {
            get { return _interval; }
            set { _interval = value; }
        }

        /// <summary>
        /// 最大ヒット件数
        /// </summary>
        public int MaxHitNumber
        {
            // Fixed at 10.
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
            // Always a new empty list; this engine reads no related words.
            return new List<KanrenWord>();
        }

        public bool UseListings { get; set; }

        public List<SearchResult> GetListings()
        {
            // Returns the same list object that Search last returned, not a copy. It is empty
            // before the first search and after a failed navigation.
            return _listings;
        }

        /// <summary>
        /// クッキー
        /// </summary>
        private CookieCollection _cc = new CookieCollection();

        /// <summary>
        /// Refreshes _cc from TOP on the first call and again every COOKIE_RESET_COUNT (20)
        /// searches. Errors that HttpUtil.AllowSkip accepts leave _cc unchanged and the count at
        /// COOKIE_RESET_COUNT or above, so the next call tries again.
        /// </summary>
        private void CheckCookie(WaitBrowser browser)
        {
            if (_searchCount == 0 || _searchCount >= COOKIE_RESET_COUNT)
            {
                browser.Http.Cookies = new CookieCollection();
                try
                {
                    // ソースをパースしないため、ナビゲートは不要
                    browser.Http.Get(TOP);
                }
                catch (System.Exception ex)
                {
                    if (HttpUtil.AllowSkip(ex) == false)
                    {
                        throw ex;
                    }
                    _searchCount = COOKIE_RESET_COUNT;
                    return;
                }
                // The counter restarts only after a successful fetch, so each cookie set serves 20
                // searches: the refreshing one and the next 19.
                _cc = browser.Http.ResponseCookies;
                _searchCount = 0;
            }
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

            // The caller's UseCookie and UserAgent are saved here and restored by ResetBrowser on
            // both navigation outcomes.
            var useCookie = browser.Http.UseCookie;
            var userAgent = browser.Http.UserAgent;
            // useragentがリダイレクトページと同じだとクッキーが無くても自動遷移されてしまう
            browser.Http.UserAgent = "Mozilla/5.0 (Windows NT 6.3; Trident/7.0; Touch; rv:11.0) like Gecko";
            browser.Http.UseCookie = true;

            // Runs after cookies and the fixed user agent are switched on, so the top page is
            // requested under the same settings as the search itself.
            CheckCookie(browser);

            _listings = new List<SearchResult>();

            // 検索URL
            url.Append(BASE);
            url.Append("?p=");
            // Only Keywords are sent; FreeKeyword, OR and NOT words, sites and the date range in
            // the condition are not used by this engine. Empty words are skipped and the rest are
            // joined with +.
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

            if (cond.Page > 1)
            {
                // 何件目からか。n=90だと、2ページ目は91から
                url.Append("&pstart=");
                // pstart is 1-based: HitNumber 10 with Page 3 gives pstart=21, and Page 1 omits
                // it. No per-page count is sent, so HitNumber only shifts the offset.
                url.Append(cond.HitNumber * (cond.Page - 1) + 1);
            }

            // _cc is assigned just before navigation because ResetBrowser empties Cookies at the
            // end of every request.
            browser.Http.Cookies = _cc;
            // Counted before navigating, so failed searches also move toward the next cookie
            // refresh.
            _searchCount++;
            if (browser.NavigateWait(url.ToString(), true) == false)
            {
                ResetBrowser(browser, useCookie, userAgent);
                return null;
            }
            // Settings are restored before parsing because parse reads only the loaded DOM, not
            // the Http client.
            ResetBrowser(browser, useCookie, userAgent);
            _listings = parse(browser);
            // Clears the page after parsing. The returned value and _listings are the same list,
            // or both null when the page was not a Yahoo page.
            browser.NavigateWait("");
            return _listings;
        }

        /// <summary>
        /// 直リンクを取る
        /// </summary>
        /// <param name="url">直リンク先URL</param>
        /// <param name="browser">ブラウザ</param>
        /// <returns>リダイレクトの結果</returns>
        public string GetRedirect(string url, WaitBrowser browser)
        {
            // Uses the same cookie and user-agent setup as Search and returns what GetRedirectURL
            // resolves for url. It does not advance _searchCount, so before the first Search every
            // call fetches the top page again.
            var useCookie = browser.Http.UseCookie;
            var userAgent = browser.Http.UserAgent;
            // useragentがリダイレクトページと同じだとクッキーが無くても自動遷移されてしまう
            browser.Http.UserAgent = "Mozilla/5.0 (Windows NT 6.3; Trident/7.0; Touch; rv:11.0) like Gecko";
            browser.Http.UseCookie = true;

            CheckCookie(browser);
            browser.Http.Cookies = _cc;
            // extrequireみたいな古いのはリダイレクトしてくれない
            var result = browser.Http.GetRedirectURL(url);
            ResetBrowser(browser, useCookie, userAgent);

            return result;
        }

        /// <summary>
        /// 検索した後よしなにする
        /// </summary>
        /// <param name="browser">ブラウザ</param>
        /// <param name="useCookie">true:クッキーを使ったか</param>
        /// <param name="userAgent">使ったユーザーエージェント</param>
        private void ResetBrowser(WaitBrowser browser, bool useCookie, string userAgent)
        {
            // Empties Cookies so _cc is not left on the shared client between requests, while _cc
            // itself is kept for the next call.
            browser.Http.UserAgent = userAgent;
            browser.Http.UseCookie = useCookie;
            browser.Http.Cookies = new CookieCollection();
        }

        /// <summary>
        /// パースする
        /// </summary>
        /// <param name="browser">ブラウザ</param>
        /// <returns>検索結果リスト</returns>
        private List<SearchResult> parse(WaitBrowser browser)
        {
            // Returns null for a missing page or a title without Yahoo. It returns an empty list
            // when the contents element is missing, when any div in it has className error, or
            // when it holds no ul.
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
            var contentsElement = doc.GetElementById("contents");
            if (contentsElement == null)
            {
                // 広告が無い検索ワードの場合消える
                return new List<SearchResult>();
            }
            var collection = contentsElement.GetElementsByTagName("div");
            foreach (HtmlElement element in collection)
            {
                if (element.GetAttribute("className") == "error")
                {
                    // 検索キーワードが駄目でもリンクは出てくるが、
                    // error divが出るので、エラーにして次のキーワードに行く。
                    return new List<SearchResult>();
                }
            }
            collection = contentsElement.GetElementsByTagName("ul");
            if (collection == null || collection.Count == 0)
            {
                return new List<SearchResult>();
            }
            HtmlElementCollection itemCollection, aCollection, pCollection, citeCollection;
            HtmlElement aElement, pElement;
            SearchResult result;
            var results = new List<SearchResult>();
            // Every ul inside contents is read, nested ones included. Each direct li gives one
            // result even if it has no a, p or cite, and for each of these the first one found
            // anywhere inside the li is used.
            foreach (HtmlElement element in collection)
            {
                itemCollection = element.GetElementsByTagName("li");
                if (itemCollection == null || itemCollection.Count == 0)
                {
                    continue;
                }
                // An li nested inside another li is listed by each ul it sits in, so only the ul's
                // own items are taken from it.
                foreach (HtmlElement itemElement in itemCollection)
                {
                    if (itemElement.Parent != element)
                    {
                        continue;
                    }
                    result = new SearchResult();
                    aCollection = itemElement.GetElementsByTagName("a");
                    if (aCollection != null && aCollection.Count > 0)
                    {
                        aElement = aCollection[0];
                        result.Title = aElement.InnerText;
                        result.Url = CommonUtil.GetHref(aElement);
                    }
                    pCollection = itemElement.GetElementsByTagName("p");
                    if (pCollection != null && pCollection.Count > 0)
                    {
                        pElement = pCollection[0];
                        result.Summary = pElement.InnerText;
                    }
                    citeCollection = itemElement.GetElementsByTagName("cite");
                    if (citeCollection != null && citeCollection.Count > 0)
                    {
                        aElement = citeCollection[0];
                        result.Cite = aElement.InnerText;
                    }
                    results.Add(result);
                }
            }
            return results;
        }
    }
}
