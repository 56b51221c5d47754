namespace Renraro.Common
{
    /// <summary>
    /// 文字列を区切りで切り出す
    /// </summary>
    public class StringParser
    {
        /// <summary>
        /// 元の文字列
        /// </summary>
        private readonly string _text;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="text">元の文字列</param>
        public StringParser(string text)
        {
            _text = StringUtil.NullToKara(text);
        }

        /// <summary>
        /// 最初のstartの後ろを取る
        /// </summary>
        /// <param name="start">開始の区切り</param>
        /// <returns>startの後ろ。startが無ければ""</returns>
        public string GetSplitWord(string start)
        {
            var pos = _text.IndexOf(start);
            return pos < 0 ? "" : _text.Substring(pos + start.Length);
        }

        /// <summary>
        /// 最初のstartと、その後の最初のendの間を取る
        /// </summary>
        /// <param name="start">開始の区切り</param>
        /// <param name="end">終了の区切り</param>
        /// <returns>間の文字列。endが無ければ最後まで、startが無ければ""</returns>
        public string GetSplitWord(string start, string end)
        {
            var word = GetSplitWord(start);
            var pos = word.IndexOf(end);
            return pos < 0 ? word : word.Substring(0, pos);
        }
    }
}
