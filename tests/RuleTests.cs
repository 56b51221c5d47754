/*
 * Checks, engine by engine, how a SearchCondition turns into the query the server sees, judged by
 * which documents come back. It covers free keywords, empty words, site and inurl limits, date
 * ranges, hit numbers and paging, and what Search returns when the page cannot be had or is no
 * engine's page. The expected titles and counts rest on the server's data files and on its Query
 * matching.
 */
using System;
using Renraro.Common;
using Xunit;

namespace Renraro.SearchEngine.Tests
{
    /// <summary>
    /// The rules the engines' searches rest on, seen through what Search gives back from the stand-in server.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Builds Renraro.SearchEngine.&lt;name&gt; from the assembly that defines ISearchEngine,
        /// so one Theory covers several engines. The type needs a parameterless constructor, and an
        /// unknown name gives a null type, which CreateInstance throws on.
        /// </summary>
        private static ISearchEngine Engine(string name)
        {
            return (ISearchEngine)Activator.CreateInstance(typeof(ISearchEngine).Assembly.GetType("Renraro.SearchEngine." + name));
        }

        [Theory]
        [InlineData("GoogleNew")]
        [InlineData("Yahoo2")]
        public void FreeKeywordAloneIsTheQuery(string engine)
        {
            // "Kyoto trip" among the results shows that, once FreeKeyword is set, the keyword
            // coffee and the NOT word kyoto are not sent.
            var cond = Helper.Words("coffee");
            cond.FreeKeyword = "green tea";
            cond.KeywordsNot.Add("kyoto");

            Assert.Equal(new[] { "Green tea guide", "Cafe menu", "Kyoto trip", "Teapot for green tea" }, Helper.Titles(Helper.Search(Engine(engine), cond)));
        }

        [Theory]
        [InlineData("GoogleNew")]
        [InlineData("Yahoo2")]
        public void KeywordsOrAndNotWordsSkipEmptyWords(string engine)
        {
            // An empty NOT word written as a bare "-" would reach the server as a keyword, because
            // Query treats a lone "-" as a plain word. The expected query is tea, kyoto OR
            // shizuoka, and no trip.
            var cond = Helper.Words("", "tea");
            cond.KeywordsOr.AddRange(new[] { "kyoto", "", "shizuoka" });
            cond.KeywordsNot.AddRange(new[] { "", "trip" });

            Assert.Equal(new[] { "Green tea guide", "Cafe menu" }, Helper.Titles(Helper.Search(Engine(engine), cond)));
        }

        [Fact]
        public void GoogleNewSendsTheFirstSiteAndInUrl()
        {
            // Only example.org is expected to be sent. The server accepts a host equal to the site
            // or ending in "." plus the site, and inurl is a case-sensitive substring test on the
            // URL.
            var cond = Helper.Words("tea");
            cond.Sites.AddRange(new[] { "example.org", "example.com" });
            cond.InUrl = "green";

            Assert.Equal(new[] { "Green tea guide" }, Helper.Titles(Helper.Search(new GoogleNew(), cond)));
        }

        [Fact]
        public void Yahoo2SendsTheFirstSite()
        {
            // The server lets Yahoo's vs parameter replace any site: in the query. The two titles
            // are those under example.org alone.
            var cond = Helper.Words("tea");
            cond.Sites.AddRange(new[] { "example.org", "example.com" });

            Assert.Equal(new[] { "Green tea guide", "Black tea and milk" }, Helper.Titles(Helper.Search(new Yahoo2(), cond)));
        }

        [Theory]
        [InlineData("GoogleNew", SearchDateRange.Day, 1)]
        [InlineData("GoogleNew", SearchDateRange.Week, 3)]
        [InlineData("GoogleNew", SearchDateRange.Month, 4)]
        [InlineData("Yahoo2", SearchDateRange.Day, 1)]
        [InlineData("Yahoo2", SearchDateRange.Week, 3)]
        [InlineData("Yahoo2", SearchDateRange.Month, 4)]
        public void DateRangeLimitsTheAge(string engine, SearchDateRange range, int count)
        {
            // The server maps day, week and month to a maximum age of 1, 7 and 31 (qdr:d/w/m for
            // Google, vd=d/w/m1 for Yahoo). The count grows as the limit widens: 1, then 3, then
            // 4.
            var cond = Helper.Words("tea");
            cond.DateRange = range;

            Assert.Equal(count, Helper.Search(Engine(engine), cond).Count);
        }

        [Fact]
        public void Yahoo2SendsHitNumber100As99()
        {
            // The server gives no results at all when n is above 99, so getting six documents back
            // shows the engine asked for 99 or fewer.
            var cond = Helper.Words("coffee");
            cond.HitNumber = 100;

            Assert.Equal(6, Helper.Search(new Yahoo2(), cond).Count);
        }

        [Theory]
        [InlineData("GoogleNew")]
        [InlineData("Yahoo2")]
        public void PageSkipsTheEarlierPages(string engine)
        {
            // Google's start counts from 0 and Yahoo's b from 1, so page 2 of 2 needs start=2 or
            // b=3. Either way it skips two matches and gives the third and fourth.
            var cond = Helper.Words("coffee");
            cond.HitNumber = 2;
            cond.Page = 2;

            Assert.Equal(new[] { "Black tea and milk", "Coffee prices rise again" }, Helper.Titles(Helper.Search(Engine(engine), cond)));
        }

        [Fact]
        public void YahooListingGivesAnEmptyListForItsErrorPage()
        {
            // The server's no-ad page holds div.error, and the engine answers it with an empty
            // list, not null.
            var engine = new YahooListing();

            Assert.Empty(Helper.Search(engine, Helper.Words("nothing-matches-this")));
            Assert.Empty(engine.GetListings());
        }

        [Theory]
        [InlineData("Google")]
        [InlineData("GoogleNew")]
        [InlineData("Yahoo2")]
        [InlineData("YahooOld")]
        [InlineData("YahooListing")]
        public void SearchGivesNullWhenThePageCannotBeHad(string engine)
        {
            // Nothing listens on port 9, so every request fails and each engine returns null.
            Helper.Through(Helper.DEAD_PROXY, () => Assert.Null(Helper.Search(Engine(engine), Helper.Words("coffee"))));
        }

        [Theory]
        [InlineData("Google")]
        [InlineData("GoogleNew")]
        [InlineData("YahooListing")]
        public void SearchGivesNullForAPageThatIsNotTheEngines(string engine)
        {
            // The proxy's page, titled Notice, holds none of the engines' markup.
            Helper.Through(Helper.OtherPageProxy(), () => Assert.Null(Helper.Search(Engine(engine), Helper.Words("coffee"))));
        }

        [Fact]
        public void Yahoo2RethrowsAnErrorItMayNotSkip()
        {
            // For that same page, Yahoo2 is expected to throw a WebException instead of returning
            // null.
            Helper.Through(Helper.OtherPageProxy(), () => Assert.Throws<System.Net.WebException>(() => Helper.Search(new Yahoo2(), Helper.Words("coffee"))));
        }
    }
}
