/*
 * Turns the browser's asynchronous loading into a blocking call. NavigateWait starts a load and
 * then pumps window messages until DocumentCompleted sets a flag or 30 seconds pass. A page can
 * come from the browser itself or be fetched by Http and written into DocumentText. GetHtml builds
 * on both paths, and TryGet turns skippable HTTP errors into null while rethrowing the rest. The
 * loop relies on Application.DoEvents, so calls belong on the thread that created the control.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Renraro.Common
{
    /// <summary>
    /// ページを読み終わるまで待てるブラウザ
    /// </summary>
    public class WaitBrowser : WebBrowser
    {
        /// <summary>
        /// 読み込みを待つ最大時間(ミリ秒)
        /// </summary>
        private const int TIMEOUT = 30000;

        /// <summary>
        /// DocumentCompletedが来たかどうか
        /// </summary>
        private bool _completed;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public WaitBrowser()
        {
            // This handler is the only thing that lets the wait loop end with true.
            DocumentCompleted += (sender, e) => _completed = true;
        }

        /// <summary>
        /// ブラウザを通さないHTTPアクセス
        /// </summary>
        public Http Http { get; } = new Http();

        /// <summary>
        /// ページを開いて、読み終わるまで待つ
        /// </summary>
        /// <param name="url">URL。空ならabout:blank</param>
        /// <param name="useHttp">true:Httpで取得してDocumentTextに書く、false:ブラウザで開く</param>
        /// <returns>読み終わったらtrue。取得できないか時間切れならfalse</returns>
        public bool NavigateWait(string url, bool useHttp = false)
        {
            // Cleared before the load starts; otherwise a completion left over from the previous
            // page would end the wait at once.
            _completed = false;
            if (useHttp)
            {
                var html = TryGet(url);
                if (html == null)
                {
                    return false;
                }
                // Assigning DocumentText loads the HTML asynchronously and raises
                // DocumentCompleted later, so the wait below is still needed.
                DocumentText = html;
            }
            else
            {
                Navigate(StringUtil.KaraTo(url, "about:blank"));
            }
            // With TIMEOUT at 30000, a page that has not completed 30 seconds after this point
            // makes the method return false.
            var limit = DateTime.Now.AddMilliseconds(TIMEOUT);
            while (_completed == false)
            {
                if (DateTime.Now > limit)
                {
                    return false;
                }
                // Without DoEvents the browser's messages are never processed on this thread and
                // DocumentCompleted never fires. The 10 ms sleep keeps the loop from spinning the
                // CPU.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// ページのHTMLを取る
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="useHttp">true:Httpで取得する、false:ブラウザで開く</param>
        /// <returns>HTML。取得できなければ""</returns>
        public string GetHtml(string url, bool useHttp)
        {
            if (useHttp)
            {
                return StringUtil.NullToKara(TryGet(url));
            }
            // When the load fails or times out, the caller gets "" rather than a partly loaded
            // DocumentText.
            return NavigateWait(url) ? DocumentText : "";
        }

        /// <summary>
        /// Httpでページを取得する
        /// </summary>
        /// <param name="url">URL</param>
        /// <returns>ページ。HttpUtil.AllowSkipが許すエラーならnull</returns>
        private string TryGet(string url)
        {
            try
            {
                return Http.Get(url);
            }
            catch (Exception ex)
            {
                // Errors that are not skippable propagate with their original stack trace;
                // skippable ones become null for the callers above.
                if (HttpUtil.AllowSkip(ex) == false)
                {
                    throw;
                }
                return null;
            }
        }
    }
}
