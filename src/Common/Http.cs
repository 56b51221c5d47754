/*
 * Fetches pages with HttpWebRequest outside the browser, sending UserAgent and, when UseCookie is
 * set, the Cookies collection. Get and GetRedirectURL share GetResponse, which refreshes
 * ResponseCookies on each successful response.
 */
using System.IO;
using System.Net;
using System.Text;

namespace Renraro.Common
{
    /// <summary>
    /// ブラウザを通さないHTTPアクセス。標準のプロキシ設定に従う
    /// </summary>
    public class Http
    {
        /// <summary>
        /// クッキーを使うかどうか
        /// </summary>
        public bool UseCookie { get; set; }

        /// <summary>
        /// 送るユーザーエージェント
        /// </summary>
        public string UserAgent { get; set; }

        /// <summary>
        /// UseCookieのとき、リクエストに付けるクッキー
        /// </summary>
        public CookieCollection Cookies { get; set; } = new CookieCollection();

        /// <summary>
        /// UseCookieのとき、最後の応答が設定したクッキー
        /// </summary>
        public CookieCollection ResponseCookies { get; private set; } = new CookieCollection();

        /// <summary>
        /// ページを取得する
        /// </summary>
        /// <param name="url">URL</param>
        /// <returns>応答の文字コードで読んだページ</returns>
        public string Get(string url)
        {
            using (var response = GetResponse(url, true))
            {
                // Without a charset the body is read as UTF-8. A name such as "Shift_JIS" is
                // looked up with GetEncoding, which throws ArgumentException for an unknown name.
                var encoding = StringUtil.IsKara(response.CharacterSet) ? Encoding.UTF8 : Encoding.GetEncoding(response.CharacterSet);
                using (var reader = new StreamReader(response.GetResponseStream(), encoding))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// リダイレクト先を取る。リダイレクト先へはアクセスしない
        /// </summary>
        /// <param name="url">URL</param>
        /// <returns>応答のLocation。リダイレクトでなければnull</returns>
        public string GetRedirectURL(string url)
        {
            // Redirects are not followed here, so a 3xx reply is returned as is and its Location
            // header is read. Any other reply has no such header and gives null.
            using (var response = GetResponse(url, false))
            {
                return response.Headers[HttpResponseHeader.Location];
            }
        }

        /// <summary>
        /// ユーザーエージェントとクッキーを付けてリクエストする
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="allowRedirect">リダイレクトをたどるかどうか</param>
        /// <returns>応答</returns>
        private HttpWebResponse GetResponse(string url, bool allowRedirect)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = UserAgent;
            request.AllowAutoRedirect = allowRedirect;
            if (UseCookie)
            {
                // A new container is built for every request, so cookies set by one response reach
                // the next request only if the caller copies ResponseCookies into Cookies.
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(Cookies);
            }
            // Error statuses and network failures throw WebException here, so the next line is
            // skipped and ResponseCookies keeps the previous response's value.
            var response = (HttpWebResponse)request.GetResponse();
            // Reset to empty when cookies are off so that cookies from an earlier call do not
            // remain.
            ResponseCookies = UseCookie ? response.Cookies : new CookieCollection();
            return response;
        }
    }
}
