using System.Windows.Forms;

namespace Renraro.Common
{
    /// <summary>
    /// 共通の便利関数
    /// </summary>
    public static class CommonUtil
    {
        /// <summary>
        /// 要素のhrefを取る
        /// </summary>
        /// <param name="element">要素</param>
        /// <returns>ブラウザが返すとおりのhref</returns>
        public static string GetHref(HtmlElement element)
        {
            return element.GetAttribute("href");
        }
    }
}
