/*
 * Builds a SearchCondition from the command line, creates the engine named by the first argument
 * through reflection, and runs one search in a WaitBrowser before printing the results, listings,
 * related words and, for YahooListing only, each listing's redirect target. The engine flags are
 * set before Search, and the getters are called after it, because they return what the last search
 * collected.
 */
using System;
using System.Collections.Generic;
using Renraro.Common;
using Renraro.SearchEngine;

namespace Renraro.Example
{
    /// <summary>
    /// 検索エンジンを一つ選んで検索し、結果を表示する例
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// 引数: エンジンのクラス名、続いて語(word、-word で含まない語、or:word でどれかを含む語、site:host でサイト)
        /// </summary>
        /// <param name="args">引数</param>
        /// <returns>終了コード</returns>
        [STAThread]
        public static int Main(string[] args)
        {
            // With no arguments there is no engine name, so the program prints usage and exits
            // with code 2.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Example.exe Google|GoogleNew|Yahoo2|YahooOld|YahooListing [word | -word | or:word | site:host]...");
                return 2;
            }
            // GetType is called with throwOnError true, so a name that is not a class in the
            // engine assembly throws TypeLoadException. A class that does not implement
            // ISearchEngine fails the cast with InvalidCastException.
            var engine = (ISearchEngine)Activator.CreateInstance(typeof(ISearchEngine).Assembly.GetType("Renraro.SearchEngine." + args[0], true));
            var cond = new SearchCondition();
            for (var i = 1; i < args.Length; i++)
            {
                var word = args[i];
                // Prefixes are tested in this order, so "-site:x" becomes the excluded word
                // "site:x". "or:cat" adds "cat" to KeywordsOr, and any word without a known prefix
                // is a required keyword.
                if (word.StartsWith("-"))
                {
                    cond.KeywordsNot.Add(word.Substring(1));
                }
                else if (word.StartsWith("or:"))
                {
                    cond.KeywordsOr.Add(word.Substring(3));
                }
                else if (word.StartsWith("site:"))
                {
                    cond.Sites.Add(word.Substring(5));
                }
                else
                {
                    cond.Keywords.Add(word);
                }
            }
            // These must be set before Search so that the search gathers the data that GetListings
            // and GetKanrenWords read afterwards.
            engine.UseListings = true;
            engine.UseKanrenWords = true;

            using (var browser = new WaitBrowser())
            {
                Print("results", engine.Search(cond, browser));
                Print("listings", engine.GetListings());
                Console.WriteLine("related words:");
                foreach (var word in engine.GetKanrenWords())
                {
                    Console.WriteLine("  " + word.AllWord);
                }
                // For every other engine the cast gives null and this block is skipped. A null
                // listing list is also skipped, so the loop never iterates null.
                var listing = engine as YahooListing;
                if (listing != null && listing.GetListings() != null)
                {
                    Console.WriteLine("redirects:");
                    foreach (var result in listing.GetListings())
                    {
                        Console.WriteLine("  " + result.Url + " -> " + listing.GetRedirect(result.Url, browser));
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// 結果リストを表示する
        /// </summary>
        /// <param name="name">見出し</param>
        /// <param name="results">結果リスト。nullは取れなかったこと</param>
        private static void Print(string name, List<SearchResult> results)
        {
            // Null and empty are told apart: null prints "none", while an empty list prints a
            // count of 0.
            if (results == null)
            {
                Console.WriteLine(name + ": none (the page could not be had or is not the engine's page)");
                return;
            }
            Console.WriteLine(name + ": " + results.Count);
            foreach (var result in results)
            {
                Console.WriteLine("  " + result.Title);
                Console.WriteLine("    url: " + result.Url);
                Console.WriteLine("    summary: " + result.Summary);
                Console.WriteLine("    cite: " + result.Cite);
            }
        }
    }
}
