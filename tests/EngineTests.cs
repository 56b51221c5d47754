/*
 * Runs each engine once through its public Search method with a real WaitBrowser and checks what
 * it reads from the pages that SearchServer's Site writes: titles, URLs, summaries, cites, related
 * words, listings and a click redirect. Some tests also check that the engine puts the caller's
 * browser settings back. The Yahoo pages give no results, related words or redirect unless the B
 * cookie that the top page set comes back in the Cookie header.
 */
using System.Linq;
using Renraro.Common;
using Xunit;

namespace Renraro.SearchEngine.Tests
{
    /// <summary>
    /// One test for each engine, through Search with a real WaitBrowser.
    /// </summary>
    public class EngineTests
    {
        /// <summary>
        /// The NOT word trip leaves out every document whose title, summary or URL holds trip,
        /// since the server's matching is a lowercase substring test.
        /// </summary>
        [Fact]
        public void GoogleNewGivesTheNewerPagesResultsAndPutsBackTheCallersSettings()
        {
            var cond = Helper.Words("kyoto");
            cond.KeywordsNot.Add("trip");
            using (var browser = new WaitBrowser())
            {
                browser.Http.UserAgent = "caller";
                browser.Http.UseCookie = true;
                browser.Http.Cookies.Add(new System.Net.Cookie("a", "b", "/", ".google.co.jp"));
                var results = new GoogleNew().Search(cond, browser);

                // The Google page carries each result twice, under #ires and again under #rso, so
                // exactly two titles means the engine reads only one of the two layouts.
                Assert.Equal(new[] { "Cafe menu", "Cafe access" }, Helper.Titles(results));
                // A direct address is the #rso form; the #ires links are written as
                // /url?q=...&sa=U.
                Assert.Equal("https://www.cafe.example.jp/menu", results[0].Url);
                Assert.Equal("Five minutes on foot from Kyoto station; open every day.", results[1].Summary);
                Assert.Equal("caller", browser.Http.UserAgent);
                Assert.True(browser.Http.UseCookie);
                // The cookie added before the search is no longer in the jar, though UseCookie is
                // back to true.
                Assert.Empty(browser.Http.Cookies);
            }
        }

        [Fact]
        public void GoogleGivesAnEmptyListForAPageWithoutResults()
        {
            // UseListings makes the engine gather the ads as well. The server shows an ad only
            // when one of its words equals a keyword, so this query gets neither results nor ads,
            // and both come back as empty lists, not null.
            var engine = new Google { UseListings = true };
            Assert.Empty(Helper.Search(engine, Helper.Words("nothing-matches-this")));
            Assert.Empty(engine.GetListings());
        }

        [Fact]
        public void Yahoo2GivesResultsAndRelatedWordsWithTheTopPagesCookie()
        {
            var engine = new Yahoo2 { UseKanrenWords = true };
            // Helper.Search makes a new WaitBrowser on every call, so only the engine instance can
            // carry the B cookie from this search into the next one.
            Helper.Search(engine, Helper.Words("coffee", "beans"));
            // The second search sends the cookie kept from the top page on the first.
            var results = Helper.Search(engine, Helper.Words("coffee", "beans"));

            Assert.Equal(new[] { "Coffee Beans Shop", "How to brew coffee" }, Helper.Titles(results));
            Assert.Equal("https://www.coffee-beans.example/", results[0].Url);
            Assert.Equal("Fresh roasted coffee beans from Brazil and Ethiopia, delivered weekly.", results[0].Summary);
            Assert.Equal("www.coffee-beans.example/brew", results[1].Cite);
            var words = engine.GetKanrenWords();
            // The related words come from related.tsv, looked up by each keyword. AllWord is the
            // whole phrase, and Words splits it at spaces, so "coffee beans" gives coffee and
            // beans.
            Assert.Equal(new[] { "coffee beans", "coffee machine", "iced coffee" }, words.Select(word => word.AllWord));
            Assert.Equal(new[] { "coffee", "beans" }, words[0].Words);
        }

        [Fact]
        public void YahooOldGivesRelatedWords()
        {
            // With kyoto as both a keyword and a NOT word, no document matches. The server still
            // builds related words from the keywords alone, and it writes them in #Si2 even when
            // there are no results.
            var engine = new YahooOld { UseKanrenWords = true };
            var cond = Helper.Words("kyoto");
            cond.KeywordsNot.Add("kyoto");

            Assert.Empty(Helper.Search(engine, cond));
            Assert.Equal(new[] { "kyoto cafe", "kyoto station" }, engine.GetKanrenWords().Select(word => word.AllWord));
        }

        [Fact]
        public void YahooListingGivesTheListingsAndTheirRedirects()
        {
            var engine = new YahooListing();
            var results = Helper.Search(engine, Helper.Words("coffee"));

            // The same list object is expected from Search and from GetListings.
            Assert.Same(results, engine.GetListings());
            Assert.Equal(new[] { "Coffee subscription", "Coffee machines on sale" }, Helper.Titles(results));
            Assert.Equal("Fresh beans every month, first bag free.", results[0].Summary);
            Assert.Equal("machines.example.com", results[1].Cite);
            // The cookie kept from the top page is sent with the click URL, and the caller's settings are put back.
            using (var browser = new WaitBrowser())
            {
                browser.Http.UserAgent = "caller";
                // The click URL is answered with a 302 to the ad's destination only when a known B
                // cookie comes with it. Without one, the server keeps the click page and there is
                // no redirect.
                Assert.Equal("https://machines.example.com/sale", engine.GetRedirect(results[1].Url, browser));
                Assert.Equal("caller", browser.Http.UserAgent);
                // UseCookie was never set here, so false is the caller's own value coming back.
                Assert.False(browser.Http.UseCookie);
            }
        }
    }
}
