using System.Collections.Generic;

namespace Renraro.Common
{
    /// <summary>
    /// 検索結果。広告にも使う
    /// </summary>
    public class SearchResult
    {
        /// <summary>
        /// タイトル
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// URL
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// 概要
        /// </summary>
        public string Summary { get; set; }

        /// <summary>
        /// 表示URL
        /// </summary>
        public string Cite { get; set; }
    }

    /// <summary>
    /// 関連語
    /// </summary>
    public class KanrenWord
    {
        /// <summary>
        /// 関連語の全体
        /// </summary>
        public string AllWord { get; set; }

        /// <summary>
        /// 関連語を空白で分けた語
        /// </summary>
        public List<string> Words { get; } = new List<string>();
    }
}
