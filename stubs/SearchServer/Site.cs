// Part of the stand-in for the Google and Yahoo servers (see Program.cs): it searches the data
// files for real and writes the pages in the markup that each engine's parser reads.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace SearchServer
{
    /// <summary>
    /// An answer: status, body and the headers the engines read.
    /// </summary>
    public class Response
    {
        public int Status = 200;
        public string Body = "";
        public string Location;
        public string SetCookie;
    }

    /// <summary>
    /// A document that can be found.
    /// </summary>
    public class Document
    {
        public string Url, Title, Summary;
        public int Age;
        public List<string[]> Sublinks = new List<string[]>();
    }

    /// <summary>
    /// An ad: the words it is shown for, title, text, destination and cite.
    /// </summary>
    public class Ad
    {
        public string[] Words;
        public string Title, Text, Destination, Cite;
    }

    /// <summary>
    /// A query as the engines write it: "+" (a space) between words, "OR" between OR words, "-"
    /// before NOT words, and site: and inurl: limits.
    /// </summary>
    public class Query
    {
        public List<string> Keywords = new List<string>(), OrWords = new List<string>(), NotWords = new List<string>();
        public string Site, InUrl;
        public int MaxAge = int.MaxValue;

        public Query(string text)
        {
            var words = (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < words.Length; i++)
            {
                var word = words[i];
                if (word == "OR")
                {
                    // "a OR b": the word before the first OR is an OR word too.
                    if (OrWords.Count == 0 && Keywords.Count > 0)
                    {
                        OrWords.Add(Keywords[Keywords.Count - 1]);
                        Keywords.RemoveAt(Keywords.Count - 1);
                    }
                    if (i + 1 < words.Length)
                    {
                        OrWords.Add(words[++i]);
                    }
                }
                else if (word.StartsWith("-") && word.Length > 1)
                {
                    NotWords.Add(word.Substring(1));
                }
                else if (word.StartsWith("site:"))
                {
                    Site = word.Substring(5);
                }
                else if (word.StartsWith("inurl:"))
                {
                    InUrl = word.Substring(6);
                }
                else
                {
                    Keywords.Add(word);
                }
            }
        }


        /// <summary>
        /// Whether the document holds every keyword, one of the OR words when there are any, none
        /// of the NOT words, and is within the site, inurl and age limits.
        /// </summary>
        public bool Matches(Document document)
        {
            var text = (document.Title + " " + document.Summary + " " + document.Url).ToLowerInvariant();
            var host = new Uri(document.Url).Host;
            return Keywords.All(word => text.Contains(word.ToLowerInvariant()))
                && (OrWords.Count == 0 || OrWords.Any(word => text.Contains(word.ToLowerInvariant())))
                && NotWords.Any(word => text.Contains(word.ToLowerInvariant())) == false
                && (Site == null || host == Site || host.EndsWith("." + Site))
                && (InUrl == null || document.Url.Contains(InUrl))
                && document.Age <= MaxAge;
        }

        /// <summary>
        /// Whether one of the ad's words is a keyword or an OR word.
        /// </summary>
        public bool Matches(Ad ad)
        {
            return ad.Words.Any(word => Keywords.Concat(OrWords).Any(keyword => string.Equals(word, keyword, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// The hosts: www.google.co.jp/search, www.yahoo.co.jp, search.yahoo.co.jp/search and
    /// search.yahoo.co.jp/search/ss with its click URLs.
    /// </summary>
    public class Site
    {
        private const string CLICK = "http://search.yahoo.co.jp/search/ss/click?ad=";

        private readonly List<Document> _documents = new List<Document>();
        private readonly List<Ad> _ads = new List<Ad>();
        private readonly Dictionary<string, string[]> _related = new Dictionary<string, string[]>();
        private readonly HashSet<string> _cookies = new HashSet<string>();

        /// <summary>
        /// Reads documents.tsv, ads.tsv and related.tsv from the folder.
        /// </summary>
        public Site(string folder)
        {
            foreach (var row in Read(Path.Combine(folder, "documents.tsv")))
            {
                var document = new Document { Url = row[0], Title = row[1], Summary = row[2], Age = int.Parse(row[3]) };
                foreach (var link in row[4].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    document.Sublinks.Add(link.Split('|'));
                }
                _documents.Add(document);
            }
            foreach (var row in Read(Path.Combine(folder, "ads.tsv")))
            {
                _ads.Add(new Ad { Words = row[0].Split(' '), Title = row[1], Text = row[2], Destination = row[3], Cite = row[4] });
            }
            foreach (var row in Read(Path.Combine(folder, "related.tsv")))
            {
                _related[row[0]] = row[1].Split(';');
            }
        }

        private static IEnumerable<string[]> Read(string file)
        {
            return File.ReadAllLines(file, Encoding.UTF8).Where(line => line.Length > 0 && line.StartsWith("#") == false).Select(line => line.Split('\t'));
        }

        /// <summary>
        /// Answers a request.
        /// </summary>
        /// <param name="url">the address asked for</param>
        /// <param name="cookie">the Cookie header</param>
        public Response Answer(Uri url, string cookie)
        {
            var query = HttpUtility.ParseQueryString(url.Query, Encoding.UTF8);
            switch (url.Host + url.AbsolutePath)
            {
                case "www.google.co.jp/search":
                    return Google(query);
                case "www.yahoo.co.jp/":
                    return Top();
                case "search.yahoo.co.jp/search":
                    return Yahoo(query, cookie);
                case "search.yahoo.co.jp/search/ss":
                    return Listing(query);
                case "search.yahoo.co.jp/search/ss/click":
                    int ad;
                    if (int.TryParse(query["ad"], out ad) && ad >= 0 && ad < _ads.Count)
                    {
                        // Without the top page's cookie the click page stays and leads nowhere.
                        return Known(cookie) ? new Response { Status = 302, Location = _ads[ad].Destination } : new Response { Body = "<html><head><title>Yahoo!</title></head><body></body></html>" };
                    }
                    break;
            }
            return new Response { Status = 404, Body = "<html><head><title>404 Not Found</title></head><body></body></html>" };
        }

        /// <summary>
        /// The documents that match, sliced.
        /// </summary>
        private List<Document> Find(Query query, int skip, int take)
        {
            return _documents.Where(query.Matches).Skip(skip).Take(take).ToList();
        }

        private static int Number(string value, int alt)
        {
            int n;
            return int.TryParse(value, out n) ? Math.Max(n, 0) : alt;
        }

        private static string Encode(string text)
        {
            return HttpUtility.HtmlEncode(text);
        }

        /// <summary>
        /// Google: the older layout (#ires ol) and the newer one (#rso div.g) on one page, and the
        /// ads in #tads, #rhs_block and #tadsb.
        /// </summary>
        private Response Google(NameValueCollection parameters)
        {
            var q = parameters["q"] ?? "";
            var query = new Query(q);
            switch (parameters["tbs"])
            {
                case "qdr:d": query.MaxAge = 1; break;
                case "qdr:w": query.MaxAge = 7; break;
                case "qdr:m": query.MaxAge = 31; break;
            }
            var documents = Find(query, Number(parameters["start"], 0), Number(parameters["num"], 10));
            var ads = _ads.Where(query.Matches).ToList();
            var html = new StringBuilder("<html><head><title>" + Encode(q) + " - Google 検索</title></head><body>");
            GoogleAds(html, "tads", ads.Take(1));
            if (documents.Count == 0)
            {
                html.Append("<p>" + Encode(q) + " に一致する情報は見つかりませんでした。</p>");
            }
            else
            {
                GoogleResults(html, documents);
            }
            GoogleAds(html, "rhs_block", ads.Skip(1).Take(1));
            GoogleAds(html, "tadsb", ads.Skip(2));
            return new Response { Body = html + "</body></html>" };
        }

        private static void GoogleResults(StringBuilder html, List<Document> documents)
        {
            html.Append("<div id=\"ires\"><ol>");
            foreach (var document in documents)
            {
                html.Append("<div class=\"g\"><h3 class=\"r\"><a href=\"/url?q=" + Encode(document.Url) + "&amp;sa=U\">" + Encode(document.Title) + "</a></h3>");
                html.Append("<div class=\"s\"><span class=\"st\">" + Encode(document.Summary) + "</span>");
                if (document.Sublinks.Count > 0)
                {
                    html.Append("<table><tbody><tr><td>");
                    foreach (var link in document.Sublinks)
                    {
                        html.Append("<div><a href=\"/url?q=" + Encode(link[1]) + "&amp;sa=U\">" + Encode(link[0]) + "</a></div>");
                    }
                    html.Append("</td></tr></tbody></table>");
                }
                html.Append("</div></div>");
            }
            html.Append("</ol></div><div id=\"rso\">");
            foreach (var document in documents)
            {
                html.Append("<div class=\"g\"><div class=\"r\"><a href=\"" + Encode(document.Url) + "\"><h3>" + Encode(document.Title) + "</h3></a></div>");
                html.Append("<div class=\"s\"><span class=\"st\">" + Encode(document.Summary) + "</span></div></div>");
            }
            html.Append("</div>");
        }

        private void GoogleAds(StringBuilder html, string id, IEnumerable<Ad> ads)
        {
            if (ads.Any() == false)
            {
                return;
            }
            html.Append("<div id=\"" + id + "\"><ol>");
            foreach (var ad in ads)
            {
                html.Append("<li><h3><a href=\"/aclk?sa=L&amp;ai=" + _ads.IndexOf(ad) + "&amp;adurl=" + Encode(HttpUtility.UrlEncode(ad.Destination)) + "\">" + Encode(ad.Title) + "</a></h3>");
                html.Append("<span>" + Encode(ad.Text) + "</span><div><cite>" + Encode(ad.Cite) + "</cite></div></li>");
            }
            html.Append("</ol></div>");
        }

        /// <summary>
        /// Yahoo's top page sets the cookie that its search asks for.
        /// </summary>
        private Response Top()
        {
            var value = Guid.NewGuid().ToString("N");
            lock (_cookies)
            {
                _cookies.Add(value);
            }
            return new Response
            {
                Body = "<html><head><title>Yahoo! JAPAN</title></head><body></body></html>",
                SetCookie = "B=" + value + "; path=/; domain=.yahoo.co.jp"
            };
        }

        /// <summary>
        /// Whether the Cookie header holds a cookie that the top page set.
        /// </summary>
        private bool Known(string cookie)
        {
            lock (_cookies)
            {
                return cookie.Split(';').Any(part => part.Trim().StartsWith("B=") && _cookies.Contains(part.Trim().Substring(2)));
            }
        }

        /// <summary>
        /// Yahoo search: the older layout (#WS2m, #Si2) and the newer one (.Contents__innerGroupBody,
        /// .Contents__innerGroupFooter) on one page. Without the top page's cookie it has no results,
        /// and more than 99 a page stops the search (code 110).
        /// </summary>
        private Response Yahoo(NameValueCollection parameters, string cookie)
        {
            var p = parameters["p"] ?? "";
            var query = new Query(p);
            query.Site = parameters["vs"] ?? query.Site;
            switch (parameters["vd"])
            {
                case "d": query.MaxAge = 1; break;
                case "w": query.MaxAge = 7; break;
                case "m1": query.MaxAge = 31; break;
            }
            var known = Known(cookie);
            var documents = new List<Document>();
            var related = new List<string>();
            if (known && Number(parameters["n"], 10) <= 99)
            {
                documents = Find(query, Number(parameters["b"], 1) - 1, Number(parameters["n"], 10));
                related = query.Keywords.Where(_related.ContainsKey).SelectMany(word => _related[word]).ToList();
            }
            var html = new StringBuilder("<html><head><title>「" + Encode(p) + "」の検索結果 - Yahoo!検索</title></head><body>");
            if (documents.Count > 0)
            {
                html.Append("<div id=\"WS2m\">");
                foreach (var document in documents)
                {
                    html.Append("<div class=\"w\"><div class=\"hd\"><h3><a href=\"" + Encode(Redirect(document.Url)) + "\">" + Encode(document.Title) + "</a></h3></div>");
                    html.Append("<div class=\"bd\"><p>" + Encode(document.Summary) + "</p></div></div>");
                }
                html.Append("</div><div class=\"Contents__innerGroupBody\">");
                foreach (var document in documents)
                {
                    html.Append("<div><section class=\"sw-Card Algo\"><a class=\"sw-Card__titleInner\" href=\"" + Encode(Redirect(document.Url)) + "\">");
                    html.Append("<h3 class=\"sw-Card__titleMain\">" + Encode(document.Title) + "</h3></a><cite>" + Encode(document.Url.Split(new[] { "//" }, 2, StringSplitOptions.None)[1]) + "</cite>");
                    html.Append("<p class=\"sw-Card__summary\">" + Encode(document.Summary) + "</p></section></div>");
                }
                html.Append("</div>");
            }
            html.Append("<div class=\"Contents__innerGroupFooter\"><ul class=\"unit__list\">");
            foreach (var word in related)
            {
                html.Append("<li><a href=\"/search?p=" + Encode(HttpUtility.UrlEncode(word)) + "\">" + Encode(word) + "</a></li>");
            }
            html.Append("</ul></div><div id=\"Si2\">");
            foreach (var word in related)
            {
                html.Append("<a href=\"/search?p=" + Encode(HttpUtility.UrlEncode(word)) + "\">" + Encode(word) + "</a> ");
            }
            return new Response { Body = html + "</div></body></html>" };
        }

        /// <summary>
        /// Yahoo's logging link: the destination follows its second "**http".
        /// </summary>
        private static string Redirect(string url)
        {
            return "https://search.yahoo.co.jp/r/_ylt=A/RV=2/RE=0/RU=**" + HttpUtility.UrlEncode("http://search.yahoo.co.jp/") + "/RK=0/RS=**" + HttpUtility.UrlEncode(url);
        }

        /// <summary>
        /// Yahoo's sponsored search: the matching ads in #contents ul li, each with its click URL;
        /// a query no ad matches gets div.error and some links.
        /// </summary>
        private Response Listing(NameValueCollection parameters)
        {
            var p = parameters["p"] ?? "";
            var query = new Query(p);
            var ads = _ads.Where(query.Matches).Skip(Number(parameters["pstart"], 1) - 1).ToList();
            var html = new StringBuilder("<html><head><title>「" + Encode(p) + "」のスポンサーサイト - Yahoo!検索</title></head><body><div id=\"contents\">");
            if (ads.Count == 0)
            {
                html.Append("<div class=\"error\">「" + Encode(p) + "」に一致するスポンサーサイトはありません。</div>");
                html.Append("<ul><li><a href=\"http://search.yahoo.co.jp/\">Yahoo!検索</a></li><li><a href=\"http://www.yahoo.co.jp/\">Yahoo! JAPAN</a></li></ul>");
            }
            else
            {
                html.Append("<ul>");
                foreach (var ad in ads)
                {
                    html.Append("<li><a href=\"" + CLICK + _ads.IndexOf(ad) + "\">" + Encode(ad.Title) + "</a><p>" + Encode(ad.Text) + "</p><cite>" + Encode(ad.Cite) + "</cite></li>");
                }
                html.Append("</ul>");
            }
            return new Response { Body = html + "</div></body></html>" };
        }
    }
}
