/*
 * Helpers that run the engines the way their caller does: building conditions, searching with a
 * fresh WaitBrowser that is disposed afterwards, and routing all requests through a chosen proxy.
 * Parallel tests are turned off for the assembly because Through swaps the process-wide
 * WebRequest.DefaultWebProxy. Tests running at once could send one test's requests through another
 * test's proxy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Renraro.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renraro.SearchEngine.Tests
{
    /// <summary>
    /// Runs the engines as their caller does, against the stand-in server that http_proxy names.
    /// </summary>
    internal static class Helper
    {
        /// <summary>
        /// A proxy where nothing listens: every page fails to be had.
        /// </summary>
        public const string DEAD_PROXY = "http://127.0.0.1:9";

        /// <summary>
        /// Zero until OtherPageProxy first starts its listener. Every later call reuses that port
        /// and its thread.
        /// </summary>
        private static int _otherPagePort;

        public static SearchCondition Words(params string[] keywords)
        {
            var cond = new SearchCondition();
            cond.Keywords.AddRange(keywords);
            return cond;
        }

        public static List<SearchResult> Search(ISearchEngine engine, SearchCondition cond)
        {
            // The browser is disposed when the search returns, so it carries nothing from one
            // search to the next.
            using (var browser = new WaitBrowser())
            {
                return engine.Search(cond, browser);
            }
        }

        public static string[] Titles(List<SearchResult> results)
        {
            return results.Select(result => result.Title).ToArray();
        }

        /// <summary>
        /// Runs action with every request sent through proxy instead.
        /// </summary>
        public static void Through(string proxy, Action action)
        {
            // The old proxy is put back in finally, so a failing assertion inside action leaves no
            // later test on the dead or fake proxy.
            var saved = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy(proxy);
            try
            {
                action();
            }
            finally
            {
                WebRequest.DefaultWebProxy = saved;
            }
        }

        /// <summary>
        /// A proxy that answers every request with a page of no engine's.
        /// </summary>
        public static string OtherPageProxy()
        {
            if (_otherPagePort == 0)
            {
                // Port 0 lets the system choose a free port, which is read back from
                // LocalEndpoint.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                _otherPagePort = ((IPEndPoint)listener.LocalEndpoint).Port;
                // Connection: close and no Content-Length, so the body ends when the socket closes
                // at the end of the using block.
                var page = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nConnection: close\r\n\r\n<html><head><title>Notice</title></head><body></body></html>");
                // As a background thread it does not keep the test process alive, and the listener
                // is never stopped.
                new Thread(() =>
                {
                    while (true)
                    {
                        using (var client = listener.AcceptTcpClient())
                        {
                            var stream = client.GetStream();
                            var head = "";
                            int b;
                            // Reads the request head one byte at a time up to the blank line that
                            // ends it, or until the client closes. Any body is left unread.
                            while (head.EndsWith("\r\n\r\n") == false && (b = stream.ReadByte()) >= 0)
                            {
                                head += (char)b;
                            }
                            stream.Write(page, 0, page.Length);
                        }
                    }
                }) { IsBackground = true }.Start();
            }
            return "http://127.0.0.1:" + _otherPagePort;
        }
    }
}
