using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using SmartPreviewService.Fetchers.Sinequa;
using SmartPreviewService.Managers;
using Xunit;

namespace SmartPreview.Tests
{
    /// <summary>The preview service site (060) served by the stand-in web host, as the README starts it.</summary>
    public class SmartPreviewServiceSiteTests : IClassFixture<SmartPreviewServiceSiteTests.Site>
    {
        private readonly Site _site;

        public SmartPreviewServiceSiteTests(Site site) { _site = site; }

        [Fact]
        public void PreviewServiceSvcAnswersPreflightAndStopsGetLicenseAtTheConfigurationDatabase()
        {
            var logFile = Path.Combine(Site.Folder, "App_Data", "SmartPreviewService.log");
            var logLength = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;

            Assert.Equal(200, Call("OPTIONS", "/PreviewService.svc/isLicenseValid", null).Item1);
            var license = Call("POST", "/PreviewService.svc/isLicenseValid", "{\"securityContext\":\"\"}");

            Assert.NotEqual(200, license.Item1);
            string log;
            using (var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                reader.BaseStream.Seek(logLength, SeekOrigin.Begin);
                log = reader.ReadToEnd();
            }
            Assert.Contains("An error occurred while getting the status", log);
            Assert.Contains("ConfigurationSettingsRepository.GetStorageType", log);
        }

        [Fact]
        public void OAuthPageRedeemsTheSmartKnowledgeCodeAtTheTokenEndpoint()
        {
            using (var tokens = new Listener(_ => "{\"access_token\":\"AT-1\",\"refresh_token\":\"RT-1\"}"))
            {
                var state = "clientid=cid&clientsecret=sec&redirecturl=http://127.0.0.1/Pages/OAuth.aspx&tokensUrl=" + tokens.Url +
                            "&tenantid=t1&scope=api://hub/read&fetcher=SmartKnowledge";
                var page = Call("GET", "/Pages/OAuth.aspx?code=c-1&state=" + Uri.EscapeDataString(state), null);

                Assert.Contains("AT-1", page.Item2);
                Assert.Contains("RT-1", page.Item2);
                Assert.Equal("/t1/oauth2/v2.0/token", tokens.Requests[0].Item1);
                Assert.Contains("code=c-1", tokens.Requests[0].Item2);
                Assert.Contains("scope=api%3A%2F%2Fhub%2Fread+offline_access", tokens.Requests[0].Item2);
            }
        }

        [Fact]
        public void SinequaFetcherQueriesTheServerAndRendersTheDocumentThroughTheStylesheet()
        {
            var xsl = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xsl");
            File.WriteAllText(xsl, "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:output method=\"html\"/>" +
                                   "<xsl:template match=\"/document\"><h1><xsl:value-of select=\"title\"/></h1></xsl:template></xsl:stylesheet>");
            using (var sinequa = new Listener(_ => "{\"methodresult\":\"ok\",\"Result\":{\"Docs\":[{\"filename\":\"report.pdf\",\"title\":\"Quarterly\"}]}}"))
            {
                var fetcher = new O365FetcherManager().ExtractFetcherInstance(new global::configurationFetcher
                {
                    assembly = "SmartPreviewService",
                    className = "SmartPreviewService.Fetchers.Sinequa.SinequaFetcher",
                    settings = $"SinequaUrl:{sinequa.Url};ApiUsername:u;ProfileName:docs;DocUrlPropertyName:url1;PropsToIncludeSettingName:title,filename;XslPath:{xsl}"
                });

                var item = fetcher.GetSearchItemData(new FetcherRequestItemData { DocumentUri = "http://dms/docs/report.pdf" });

                Assert.IsType<SinequaFetcher>(fetcher);
                Assert.Equal("report.html", item.MetaData.FileName);
                Assert.Contains("<h1>Quarterly</h1>", new StreamReader(item.FileByteStream).ReadToEnd());
                Assert.Equal("/xrest", sinequa.Requests[0].Item1);
                Assert.Contains("\"column\":\"url1\",\"value\":\"http://dms/docs/report.pdf\"", sinequa.Requests[0].Item2);
            }
        }

        private Tuple<int, string> Call(string method, string path, string json)
        {
            var request = (HttpWebRequest)WebRequest.Create(_site.Url + path);
            request.Method = method;
            request.Timeout = 120000;
            if (json != null)
            {
                request.ContentType = "application/json";
                using (var writer = new StreamWriter(request.GetRequestStream())) writer.Write(json);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return Tuple.Create((int)response.StatusCode, reader.ReadToEnd());
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A server on 127.0.0.1 that answers every request with the handler's JSON and keeps path and body.</summary>
        private sealed class Listener : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public readonly List<Tuple<string, string>> Requests = new List<Tuple<string, string>>();
            public readonly string Url;

            public Listener(Func<string, string> answer)
            {
                Url = $"http://127.0.0.1:{FreePort()}";
                _listener.Prefixes.Add(Url + "/");
                _listener.Start();
                new Thread(() =>
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext ctx;
                        try { ctx = _listener.GetContext(); } catch (Exception) { return; }
                        var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                        lock (Requests) Requests.Add(Tuple.Create(ctx.Request.Url.AbsolutePath, body));
                        var bytes = Encoding.UTF8.GetBytes(answer(body));
                        ctx.Response.ContentType = "application/json";
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose() { _listener.Close(); }
        }

        /// <summary>The stand-in web host serving 060_SmartPreviewService on a free port.</summary>
        public sealed class Site : IDisposable
        {
            public static readonly string Root = FindRoot();
            public static readonly string Folder = Path.Combine(Root, "060_SmartPreviewService");
            public readonly string Url = $"http://127.0.0.1:{FreePort()}";
            private readonly Process _host;

            public Site()
            {
                var start = new ProcessStartInfo("mono", $"{Root}/stubs/WebHost/bin/Debug/net48/WebHost.exe --root {Folder} --port {new Uri(Url).Port}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                _host = Process.Start(start);
                string line;
                while ((line = _host.StandardOutput.ReadLine()) != null && !line.StartsWith("Listening on")) { }
                new Thread(() => _host.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
            }

            private static string FindRoot()
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "060_SmartPreviewService", "web.config"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }

            public void Dispose()
            {
                _host.Kill();
                _host.WaitForExit();
            }
        }
    }
}
