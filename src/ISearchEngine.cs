using System.Collections.Generic;
using Renraro.Common;

namespace Renraro.SearchEngine
{
    /// <summary>
    /// 検索エンジン
    /// </summary>
    public interface ISearchEngine
    {
        /// <summary>
        /// 1ページで取れる最大件数
        /// </summary>
        int MaxHitNumber { get; }

        /// <summary>
        /// 関連語を使うかどうか
        /// </summary>
        bool UseKanrenWords { get; set; }

        /// <summary>
        /// 最後の検索の関連語一覧を取得する
        /// </summary>
        /// <returns>関連語リスト</returns>
        List<KanrenWord> GetKanrenWords();

        /// <summary>
        /// 広告を使うかどうか
        /// </summary>
        bool UseListings { get; set; }

        /// <summary>
        /// 最後の検索の広告一覧を取得する
        /// </summary>
        /// <returns>広告リスト</returns>
        List<SearchResult> GetListings();

        /// <summary>
        /// 検索する
        /// </summary>
        /// <param name="cond">検索条件</param>
        /// <param name="browser">ブラウザ</param>
        /// <returns>検索結果リスト。ページが取れないか、エンジンのページでなければnull</returns>
        List<SearchResult> Search(SearchCondition cond, WaitBrowser browser);
    }

    /// <summary>
    /// 何度もウェブにアクセスするもの
    /// </summary>
    public interface IManyWebAccess
    {
        /// <summary>
        /// アクセスの間隔(ミリ秒)
        /// </summary>
        double Interval { get; set; }
    }
}
