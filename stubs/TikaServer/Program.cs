// Stand-in for the Apache Tika server (an outside server, not rebuilt): a small HTTP server that
// answers PUT /rmeta/text for text documents in Tika's shape, a JSON array with one metadata
// object per document holding "Content-Type" and the text in "X-TIKA:content".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace TikaServer
{
    public static class Program
    {
        /// <summary>
        /// Usage: TikaServer.exe [prefix], e.g. http://127.0.0.1:9998/ (the default).
        /// </summary>
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:9998/";
            Start(prefix);
            Console.WriteLine("Tika stand-in listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts serving on a background thread; stop it with the returned listener.
        /// </summary>
        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try { Handle(listener.GetContext()); }
                    catch (Exception) when (!listener.IsListening) { }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            byte[] data;
            using (var ms = new MemoryStream())
            {
                request.InputStream.CopyTo(ms);
                data = ms.ToArray();
            }

            var contentType = request.ContentType;
            // Like Tika, a missing or generic type is detected: bytes without NUL are plain text.
            if (contentType == null || contentType.StartsWith("application/octet-stream"))
                contentType = data.Contains((byte)0) ? null : "text/plain";

            if (request.HttpMethod != "PUT" || request.Url.AbsolutePath.TrimEnd('/') != "/rmeta/text")
                response.StatusCode = 404;
            else if (contentType == null || !contentType.StartsWith("text/"))
                response.StatusCode = 415;
            else
            {
                var text = Encoding.UTF8.GetString(data);
                if (contentType.StartsWith("text/html"))
                    text = HttpUtility.HtmlDecode(Regex.Replace(Regex.Replace(text, "<(script|style|title)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]*>", ""));
                var metadata = new Dictionary<string, object>
                {
                    { "Content-Type", contentType.Contains("charset") ? contentType : contentType + "; charset=UTF-8" },
                    { "Content-Encoding", "UTF-8" },
                    { "X-TIKA:content", text }
                };
                var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(new[] { metadata });
                var body = Encoding.UTF8.GetBytes(json);
                response.ContentType = "application/json";
                response.OutputStream.Write(body, 0, body.Length);
            }
            response.Close();
        }
    }
}
