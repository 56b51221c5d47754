using System.Collections.Generic;

namespace Renraro.Common
{
    /// <summary>
    /// 検索期間
    /// </summary>
    public enum SearchDateRange
    {
        /// <summary>
        /// 指定なし
        /// </summary>
        None,

        /// <summary>
        /// 1日以内
        /// </summary>
        Day,

        /// <summary>
        /// 1週間以内
        /// </summary>
        Week,

        /// <summary>
        /// 1か月以内
        /// </summary>
        Month
    }

    /// <summary>
    /// 検索条件
    /// </summary>
    public class SearchCondition
    {
        /// <summary>
        /// 自由入力の検索語。空でなければ、そのまま検索語になり、ほかの条件は使われない
        /// </summary>
        public string FreeKeyword { get; set; }

        /// <summary>
        /// すべてを含む語
        /// </summary>
        public List<string> Keywords { get; } = new List<string>();

        /// <summary>
        /// どれかを含む語
        /// </summary>
        public List<string> KeywordsOr { get; } = new List<string>();

        /// <summary>
        /// 含まない語
        /// </summary>
        public List<string> KeywordsNot { get; } = new List<string>();

        /// <summary>
        /// 検索するサイト。エンジンは先頭だけを使う
        /// </summary>
        public List<string> Sites { get; } = new List<string>();

        /// <summary>
        /// URLに含む語
        /// </summary>
        public string InUrl { get; set; }

        /// <summary>
        /// 検索期間
        /// </summary>
        public SearchDateRange DateRange { get; set; }

        /// <summary>
        /// 1ページあたりの件数
        /// </summary>
        public int HitNumber { get; set; } = 10;

        /// <summary>
        /// ページ。1が最初のページ
        /// </summary>
        public int Page { get; set; } = 1;
    }
}
