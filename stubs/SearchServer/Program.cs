// Stand-in for the Google and Yahoo servers that the engines call. It is an HTTP proxy on
// 127.0.0.1: the engines reach it through http_proxy, and https comes through CONNECT, answered
// with TLS and the certificate given at start. Site.cs answers the requests from the data files
// beside it. Usage: SearchServer.exe port certificate.pfx password
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace SearchServer
{
    /// <summary>
    /// The proxy: reads each request and writes Site's answer.
    /// </summary>
    public static class Program
    {
        private static X509Certificate2 _certificate;

        private static Site _site;

        /// <summary>
        /// Listens on 127.0.0.1 at the given port until the process is stopped.
        /// </summary>
        /// <param name="args">port, certificate file (PKCS12), its password</param>
        public static void Main(string[] args)
        {
            _certificate = new X509Certificate2(args[1], args[2]);
            _site = new Site(AppDomain.CurrentDomain.BaseDirectory);
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("search server listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(state => Serve(client));
            }
        }

        /// <summary>
        /// Answers one connection: a plain request in absolute form, or a CONNECT tunnel that
        /// carries one request over TLS.
        /// </summary>
        /// <param name="client">the connection</param>
        private static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    var head = ReadHead(stream);
                    var requestLine = head[0].Split(' ');
                    var url = requestLine[1];
                    if (requestLine[0] == "CONNECT")
                    {
                        Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                        var ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(_certificate);
                        stream = ssl;
                        head = ReadHead(stream);
                        url = "https://" + url.Split(':')[0] + head[0].Split(' ')[1];
                    }
                    var cookie = "";
                    foreach (var line in head)
                    {
                        if (line.StartsWith("Cookie:", StringComparison.OrdinalIgnoreCase))
                        {
                            cookie = line.Substring(7).Trim();
                        }
                    }
                    var response = _site.Answer(new Uri(url), cookie);
                    Console.WriteLine(response.Status + " " + url);
                    var body = Encoding.UTF8.GetBytes(response.Body);
                    var text = new StringBuilder();
                    text.Append("HTTP/1.1 " + response.Status + " " + (HttpStatusCode)response.Status + "\r\n");
                    text.Append("Content-Type: text/html; charset=utf-8\r\n");
                    text.Append("Content-Length: " + body.Length + "\r\n");
                    text.Append("Connection: close\r\n");
                    if (response.Location != null)
                    {
                        text.Append("Location: " + response.Location + "\r\n");
                    }
                    if (response.SetCookie != null)
                    {
                        text.Append("Set-Cookie: " + response.SetCookie + "\r\n");
                    }
                    Write(stream, text + "\r\n");
                    stream.Write(body, 0, body.Length);
                    stream.Flush();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("search server: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads the request line and headers, up to the empty line.
        /// </summary>
        /// <param name="stream">the connection</param>
        /// <returns>the lines</returns>
        private static List<string> ReadHead(Stream stream)
        {
            var lines = new List<string>();
            var line = new List<byte>();
            while (true)
            {
                var b = stream.ReadByte();
                if (b < 0)
                {
                    throw new IOException("the connection closed before the request ended");
                }
                if (b != '\n')
                {
                    line.Add((byte)b);
                    continue;
                }
                var text = Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
                if (text.Length == 0)
                {
                    return lines;
                }
                lines.Add(text);
                line.Clear();
            }
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
