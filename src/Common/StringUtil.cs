namespace Renraro.Common
{
    /// <summary>
    /// 文字列の便利関数
    /// </summary>
    public static class StringUtil
    {
        /// <summary>
        /// 空かどうか
        /// </summary>
        /// <param name="s">文字列</param>
        /// <returns>nullか空文字ならtrue</returns>
        public static bool IsKara(string s)
        {
            return string.IsNullOrEmpty(s);
        }

        /// <summary>
        /// 空なら代わりの文字列にする
        /// </summary>
        /// <param name="s">文字列</param>
        /// <param name="alt">空のときの代わり</param>
        /// <returns>sが空ならalt、でなければs</returns>
        public static string KaraTo(string s, string alt)
        {
            return IsKara(s) ? alt : s;
        }

        /// <summary>
        /// nullを空文字にする
        /// </summary>
        /// <param name="s">文字列</param>
        /// <returns>nullなら""、でなければs</returns>
        public static string NullToKara(string s)
        {
            return s ?? "";
        }
    }
}
