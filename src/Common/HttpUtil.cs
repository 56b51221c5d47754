/*
 * Classifies an exception as a network or HTTP failure that lets the caller move on to the next
 * search. Any other exception must be rethrown by the caller.
 */
using System;
using System.Net;

namespace Renraro.Common
{
    /// <summary>
    /// HTTPの便利関数
    /// </summary>
    public static class HttpUtil
    {
        /// <summary>
        /// この検索を飛ばして次へ進んでよいエラーかどうか
        /// </summary>
        /// <param name="ex">例外</param>
        /// <returns>時間切れ、接続できない、名前が引けない、エラー応答ならtrue</returns>
        public static bool AllowSkip(Exception ex)
        {
            // Anything that is not a WebException, including null, is not skippable.
            var webException = ex as WebException;
            if (webException == null)
            {
                return false;
            }
            switch (webException.Status)
            {
                case WebExceptionStatus.Timeout:
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                // ProtocolError is the status HttpWebRequest uses for error replies such as 404 or
                // 503.
                case WebExceptionStatus.ProtocolError:
                    return true;
                default:
                    return false;
            }
        }
    }
}
