/*
 * Drives each remote fetcher of SmartPreviewService end to end against the nested Server, a
 * loopback HTTP and HTTPS server that records every request and answers through a per-test
 * handler. A fetcher is built from an entry whose settings string is parsed by the same manager
 * the service uses. Configure also writes that entry into App_Data/FetcherConfiguration.xml beside
 * the defaults before building the fetcher. Each fetch test asks for one document, then checks the
 * file name, the content read back, and the recorded targets, headers and bodies in arrival order.
 * The settings tests post a form back to ExtractSettings and check which stored values survive.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.UI;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using SmartPreview.Common.Utils;
using SmartPreviewService.Fetchers.Egynte;
using SmartPreviewService.Fetchers.Sinequa;
using SmartPreviewService.Fetchers.SmartKnowledge;
using SmartPreviewService.Managers;
using Xunit;

namespace SmartPreview.Tests
{
    /// <summary>
    /// The remote fetchers of SmartPreviewService, each made from its settings string as O365FetcherManager makes it,
    /// against a stand-in server on 127.0.0.1.
    /// </summary>
    public class FetcherTests
    {
        /// <summary>
        /// Process-wide and set once for the class: certificates without policy errors still pass,
        /// and the server's self-signed certificate passes by its hash, which the HTTPS tests need.
        /// </summary>
        static FetcherTests()
        {
            // Besides the certificates the machine trusts, the client trusts the stand-in's own.
            ServicePointManager.ServerCertificateValidationCallback = (s, c, chain, errors) =>
                errors == SslPolicyErrors.None || c.GetCertHashString() == Server.Certificate.GetCertHashString();
        }

        [Fact]
        public void IManageFetcherRefreshesARefusedTokenAndDownloadsTheDocument()
        {
            // The handler order matters. The token endpoint is matched first, then any path other
            // than /api (download or metadata). Only /api itself checks the token, so AT-1 is
            // refused and AT-2 is accepted with customer 7.
            using (var server = new Server(r =>
                r.Target == "/auth/oauth2/token" ? "{\"access_token\":\"AT-2\",\"refresh_token\":\"RT-2\"}" :
                r.Target != "/api" ? (r.Target.Contains("/download/") ? "document bytes" : "{\"data\":{\"extension\":\"pdf\"}}") :
                r.Headers["X-Auth-Token"] == "AT-2" ? "{\"data\":{\"auth_status\":\"ok\",\"user\":{\"customer_id\":\"7\"}}}" :
                "{\"data\":{\"auth_status\":\"not-authenticated\"}}"))
            {
                var url = "http://" + server.Address;
                var fetcher = Configure(url + "/", "iManage.IManageFetcher", $"ClientId:cid;ClientSecret:sec;AccessToken:AT-1;RefreshToken:RT-1;ServerAddress:{url}");

                // Expected flow: [0] /api with AT-1 is refused, [1] refresh, [2] /api with AT-2,
                // [3] document metadata giving pdf, [4] download. The indexes below rely on this
                // order.
                var item = fetcher.GetSearchItemData(new FetcherRequestItemData { DocumentUri = url + "/work/d/LIB!42.1" });

                // The name joins the document id from the URI, LIB!42.1, with the extension from
                // the metadata reply.
                Assert.Equal("LIB!42.1.pdf", item.MetaData.FileName);
                Assert.Equal("document bytes", Read(item));
                Assert.Equal("AT-1", server.Requests[0].Headers["X-Auth-Token"]);
                Assert.Contains("grant_type=refresh_token&refresh_token=RT-1&client_id=cid&client_secret=sec", server.Requests[1].Body);
                Assert.Equal("/api/v2/customers/7/libraries/LIB/documents/LIB!42.1", server.Requests[3].Target);
                Assert.StartsWith("/api/v2/customers/7/libraries/LIB/documents/LIB!42.1/download/", server.Requests[4].Target);
                Assert.Equal("AT-2", server.Requests[4].Headers["X-Auth-Token"]);
            }
        }

        [Fact]
        public void IManageFetcherRefreshesOnceWhenTheNewTokenIsRefusedToo()
        {
            // Past the third refresh the token endpoint refuses, so a fetcher that keeps retrying ends too.
            int refreshes = 0;
            // Every request other than a token request is refused. The token endpoint answers the
            // first three refreshes and gives 400 after that.
            using (var server = new Server(r =>
                r.Target != "/auth/oauth2/token" ? "{\"data\":{\"auth_status\":\"not-authenticated\"}}" :
                ++refreshes > 3 ? Reply(r, "", "", 400) : "{\"access_token\":\"AT-2\",\"refresh_token\":\"RT-2\"}"))
            {
                var url = "http://" + server.Address;
                var fetcher = Configure(url + "/", "iManage.IManageFetcher", $"ClientId:cid;ClientSecret:sec;AccessToken:AT-1;RefreshToken:RT-1;ServerAddress:{url}");

                var error = Assert.Throws<WebException>(() => fetcher.GetSearchItemData(new FetcherRequestItemData { DocumentUri = url + "/work/d/LIB!42.1" }));

                Assert.Equal("not-authenticated", error.Message);
                // Three good refresh replies leave room for a fetcher that loops to show itself. A
                // count of 1 means it refreshed once and then raised the second refusal.
                Assert.Equal(1, refreshes);
            }
        }

        [Fact]
        public void EgnyteFetcherReadsTheFileDetailsAndContentOverHttps()
        {
            // The content path starts with /pubapi/v1/fs-content/, not /pubapi/v1/fs/, so only the
            // details request gets the JSON and the content request gets plan.
            using (var server = new Server(r => r.Target.StartsWith("/pubapi/v1/fs/") ? "{\"name\":\"plan.docx\",\"size\":4}" : "plan"))
            {
                // The domain setting is the server's host and port. The document URI below is
                // HTTPS, so Serve sees a TLS connection.
                var fetcher = Create("Egynte.EgnyteFetcher", $"accesstoken:AT-1;domain:{server.Address}");

                var item = fetcher.GetSearchItemData(new FetcherRequestItemData { DocumentUri = $"https://{server.Address}/pubapi/v1/fs-content/ids/file/f-1" });

                Assert.Equal("plan.docx", item.MetaData.FileName);
                Assert.Equal("plan", Read(item));
                // The details path is the content path without -content. Both calls carry the
                // access token as a Bearer header.
                Assert.Equal(new[] { "/pubapi/v1/fs/ids/file/f-1", "/pubapi/v1/fs-content/ids/file/f-1" }, server.Requests.Select(r => r.Target));
                Assert.All(server.Requests, r => Assert.Equal("Bearer AT-1", r.Headers["Authorization"]));
            }
        }

        [Fact]
        public void PubMedFetcherAsksEutilsForThePmcArticleThroughTheProxySetting()
        {
            // Every request gets the same XML body and attachment header; the name in that header
            // differs from the one the fetcher reports.
            using (var server = new Server(r => { r.ReplyHeaders = "Content-Disposition: attachment; filename=PMC7142106.xml\r\n"; return "<article/>"; }))
            {
                var fetcher = Create("PubMedFetcher", "apikey:K-1");
                var proxy = WebRequest.DefaultWebProxy;
                // Sends all requests through the local server. The eutils host is not local, so it
                // is not bypassed; as an HTTPS target it arrives as CONNECT, which Serve answers
                // before reading the tunneled request. The finally restores the proxy so later
                // tests connect directly.
                WebRequest.DefaultWebProxy = new WebProxy("http://" + server.Address) { BypassProxyOnLocal = true };
                FetcherItemResponseMessage item;
                try
                {
                    item = fetcher.GetSearchItemData(new FetcherRequestItemData { SearchUri = "https://www.ncbi.nlm.nih.gov/pmc/articles/PMC7142106/?report=reader" });
                }
                finally { WebRequest.DefaultWebProxy = proxy; }

                // The PMC id comes from the article URI. It is used both in the file name, with a
                // pmc_ prefix, and in the efetch query, together with the apikey setting.
                Assert.Equal("pmc_PMC7142106.xml", item.MetaData.FileName);
                Assert.Equal("<article/>", Read(item));
                Assert.Equal("eutils.ncbi.nlm.nih.gov", server.Requests[0].Headers["Host"]);
                Assert.Equal("/entrez/eutils/efetch.fcgi?db=pmc&id=PMC7142106&retmode=xml&api_key=K-1", server.Requests[0].Target);
            }
        }

        [Fact]
        public void ConnectorFrameworkFetcherSignsInAtTheDocLoaderAndNamesTheFileFromTheReply()
        {
            // A first request without Authorization gets a Basic challenge, so the fetcher must
            // resend with credentials. Only then are the memo and its Content-Disposition
            // returned.
            using (var server = new Server(r => Refused(r) ? "" : Reply(r, "Content-Disposition: attachment; filename=\"memo.docx\"\r\n", "memo")))
            {
                var fetcher = Create("ConnectorFrameworkFetcher", $"name:alice@corp;password:pw;site:http://{server.Address}/sites/a/");

                var item = fetcher.GetSearchItemData(new FetcherRequestItemData { DocumentUri = "dms://lib/memo.docx" });

                Assert.Equal("memo.docx", item.MetaData.FileName);
                Assert.Equal("memo", Read(item));
                var request = server.Requests.Last();
                Assert.StartsWith("/sites/a/_layouts/15/ESC.Search.Services/DocLoader.aspx?", request.Target);
                // The SOURCE query parameter carries the document URI wrapped in double quotes.
                Assert.Equal("\"dms://lib/memo.docx\"", HttpUtility.ParseQueryString(request.Target.Split('?')[1])["SOURCE"]);
                Assert.Equal(Basic("alice@corp:pw"), request.Headers["Authorization"]);
            }
        }

        [Fact]
        public void SharePointFetcherReadsARemoteDocumentWithTheConfiguredAccount()
        {
            using (var server = new Server(r => Refused(r) ? "" : "minutes"))
            {
                var fetcher = Create("SharePointFetcher", "RemoteConnection:true;name:alice@corp;password:pw");

                var item = fetcher.GetSearchItemData(new FetcherRequestItemData { DocumentUri = $"http://{server.Address}/sites/a/Shared%20Documents/minutes.txt" });

                // The file name is the last path segment of the URI.
                Assert.Equal("minutes.txt", item.MetaData.FileName);
                Assert.Equal("minutes", Read(item));
                Assert.Equal(Basic("corp\\alice:pw"), server.Requests.Last().Headers["Authorization"]);
            }
        }

        [Fact]
        public void SmartKnowledgeFetcherRenewsARefusedTokenAndReadsTheDocument()
        {
            // The reply carries the content as base64, which the fetcher decodes back to the text
            // notes.
            var blob = Convert.ToBase64String(Encoding.UTF8.GetBytes("notes"));
            // POSTs are token requests. A GET is answered only when it carries Bearer AT-2 and
            // gets 401 otherwise, so the first GET with AT-1 forces a renewal.
            using (var server = new Server(r =>
                r.Method == "POST" ? "{\"access_token\":\"AT-2\",\"refresh_token\":\"RT-2\"}" :
                r.Headers["Authorization"] == "Bearer AT-2" ? "{\"Id\":\"notes.txt\",\"Blob\":\"" + blob + "\"}" : Reply(r, "", "", 401)))
            {
                var url = "http://" + server.Address;
                var fetcher = Configure(url + "/api/", "SmartKnowledge.SmartKnowledgeFetcher",
                    $"SmartHubAddress:{url};MSLoginEndpoint:{url};TenantId:t1;ClientId:cid;ClientSecret:sec;AccessToken:AT-1;RefreshToken:RT-1;Scope:api://hub/read");

                var item = fetcher.GetSearchItemData(new FetcherRequestItemData { DocumentUri = url + "/api/documents/doc-9" });

                Assert.Equal("notes.txt", item.MetaData.FileName);
                Assert.Equal("notes", Read(item));
                // Requests: [0] the refused GET, [1] the token POST under the tenant id on the
                // login endpoint, [2] the retried GET.
                Assert.Equal("/t1/oauth2/v2.0/token", server.Requests[1].Target);
                // The scope setting is sent form-encoded, with offline_access appended after a
                // space that is encoded as +.
                Assert.Contains("refresh_token=RT-1&client_id=cid&client_secret=sec&scope=api%3A%2F%2Fhub%2Fread+offline_access", server.Requests[1].Body);
                Assert.Equal("/api/documents/doc-9", server.Requests[2].Target);
            }
        }

        [Fact]
        public void SinequaSettingsSaveKeepsTheStoredPasswordsWhoseBoxesStillShowThePlaceholder()
        {
            // The form shows this placeholder in place of each stored password (Mono's System.Web lacks the
            // AntiXssEncoder that the form itself needs, so it is posted here as the browser sends it back).
            const string placeholder = "*************************************";
            // Backslashes escape the separators inside values: n\;1\:2 parses to n;1:2 and a\;b to
            // a;b, which the assertions below expect back.
            var stored = Util.GetParameters("SinequaUrl:http\\://sinequa;NtlmUsername:u;NtlmPassword:n\\;1\\:2;ApiUsername:v;ApiPassword:a\\;b");
            // Only these three boxes are posted, and both password boxes hold the placeholder
            // instead of a new value.
            var form = new NameValueCollection { { "SinequaNTLMUsername_TextBox", "u" }, { "SinequaNTLMPassword_TextBox", placeholder }, { "SinequaAPIPassword_TextBox", placeholder } };

            // ExtractSettings also gets the stored parameters, so a box still showing the
            // placeholder keeps the stored password instead of saving the placeholder text.
            var saved = Util.GetParameters(new SinequaFetcher(stored).ExtractSettings("http://sinequa/", form, stored));

            Assert.Equal("n;1:2", Util.GetSpecificParameter(saved, "NtlmPassword"));
            Assert.Equal("a;b", Util.GetSpecificParameter(saved, "ApiPassword"));
            Assert.Equal("u", Util.GetSpecificParameter(saved, "NtlmUsername"));
        }

        [Fact]
        public void EgnyteSettingsSaveKeepsTheStoredClientSecretAndAccessTokenWhoseBoxesComeBackEmpty()
        {
            // The form does not show the stored client secret and access token, so their boxes come back empty unless typed
            // (posted here as the browser sends it: Mono's System.Web lacks the AntiXssEncoder the form needs).
            var stored = Util.GetParameters("accesstoken:AT-1;clientid:cid;clientsecret:s\\;1;domain:acme.egnyte.com");
            // The secret and token boxes are empty, which must keep the stored values; clientid
            // and domain are posted unchanged.
            var form = new NameValueCollection { { "EgnyteClientId_TextBox", "cid" }, { "EgnyteClientSecret_TextBox", "" }, { "EgnyteAccessToken_TextBox", "" }, { "EgnyteDomain_TextBox", "acme.egnyte.com" } };

            var saved = Util.GetParameters(new EgnyteFetcher(stored).ExtractSettings("https://acme.egnyte.com/", form, stored));

            // The stored secret s\;1 comes back unescaped as s;1.
            Assert.Equal("s;1", Util.GetSpecificParameter(saved, "clientsecret"));
            Assert.Equal("AT-1", Util.GetSpecificParameter(saved, "accesstoken"));
            Assert.Equal("cid", Util.GetSpecificParameter(saved, "clientid"));
        }

        [Fact]
        public void SmartKnowledgeSettingsFormShowsNoStoredSecretOrTokenAndASaveKeepsThem()
        {
            const string stored = "SmartHubAddress:http\\://hub;MSLoginEndpoint:http\\://login;TenantId:t1;ClientId:cid;ClientSecret:secret-1;AccessToken:AT-1;RefreshToken:RT-1;Scope:read";
            var fetcher = (SmartKnowledgeFetcher)Create("SmartKnowledge.SmartKnowledgeFetcher", stored);

            // The form is rendered from the stored entry, and its inputs are posted back exactly
            // as shown. Any secret the form leaves blank must therefore be kept by
            // ExtractSettings.
            var page = Render(fetcher.BuildCustomControl(Entry("SmartKnowledge.SmartKnowledgeFetcher", stored, "http://hub/api/")));
            var saved = Util.GetParameters(fetcher.ExtractSettings("http://hub/api/", Inputs(page), Util.GetParameters(stored)));

            Assert.Contains("value=\"cid\"", page);
            Assert.DoesNotContain("secret-1", page);
            Assert.DoesNotContain("AT-1", page);
            Assert.DoesNotContain("RT-1", page);
            // Comparing key=value pairs in order checks that an untouched round trip saves every
            // stored setting unchanged, secrets and tokens included.
            Assert.Equal(Util.GetParameters(stored).Select(p => p.Key + "=" + p.Value), saved.Select(p => p.Key + "=" + p.Value));
        }

        private static Fetcher Create(string className, string settings)
        {
            // Builds with no urlPrefix and no saved configuration.
            return new O365FetcherManager().ExtractFetcherInstance(Entry(className, settings, null));
        }

        /// <summary>The fetcher, with its entry stored beside the defaults where it saves renewed tokens.</summary>
        private static Fetcher Configure(string urlPrefix, string className, string settings)
        {
            // The entry with its URL prefix is appended to the default fetchers. The file is
            // rewritten on each call, so it holds only the latest configured entry besides the
            // defaults.
            var entry = Entry(className, settings, urlPrefix);
            var appData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
            Directory.CreateDirectory(appData);
            ConfigureUtils<global::configuration>.Save(Path.Combine(appData, "FetcherConfiguration.xml"),
                new global::configuration { Fetchers = Util.CreateDefaultFetchers().Concat(new[] { entry }).ToArray() });
            return new O365FetcherManager().ExtractFetcherInstance(entry);
        }

        private static global::configurationFetcher Entry(string className, string settings, string urlPrefix)
        {
            // The class name is qualified with the SmartPreviewService.Fetchers namespace and also
            // serves as the entry's name.
            return new global::configurationFetcher { name = className, urlPrefix = urlPrefix, assembly = "SmartPreviewService", className = "SmartPreviewService.Fetchers." + className, settings = settings };
        }

        /// <summary>The HTML of a settings form as the edit page renders it.</summary>
        private static string Render(Control control)
        {
            var html = new StringWriter();
            control.RenderControl(new HtmlTextWriter(html));
            return html.ToString();
        }

        /// <summary>The named inputs of a rendered form with their values, as the browser posts them back untouched.</summary>
        private static NameValueCollection Inputs(string page)
        {
            var form = new NameValueCollection();
            // Scans the input tags with regexes. A tag without a value yields an empty string,
            // because the group of a failed match is empty.
            foreach (Match input in Regex.Matches(page, "<input[^>]*>"))
            {
                var name = Regex.Match(input.Value, "name=\"([^\"]*)\"");
                // Submit and button inputs are skipped, since a browser posts only the one
                // clicked. A later input with the same name replaces an earlier one.
                if (name.Success && !Regex.IsMatch(input.Value, "type=\"(submit|button)\""))
                    form[name.Groups[1].Value] = WebUtility.HtmlDecode(Regex.Match(input.Value, "value=\"([^\"]*)\"").Groups[1].Value);
            }
            return form;
        }

        private static string Read(FetcherItemResponseMessage item)
        {
            using (var reader = new StreamReader(item.FileByteStream)) return reader.ReadToEnd();
        }

        private static string Basic(string account)
        {
            // Built the way a client builds a Basic header: the ASCII bytes of user:password, in
            // base64.
            return "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(account));
        }

        /// <summary>Asks a request without credentials for Basic ones.</summary>
        private static bool Refused(Server.Request r)
        {
            // An Authorization header of any scheme lets the request through.
            if (r.Headers["Authorization"] != null) return false;
            // Marks the request 401 with a Basic challenge; the caller then answers with an empty
            // body.
            Reply(r, "WWW-Authenticate: Basic realm=\"stand-in\"\r\n", "", 401);
            return true;
        }

        private static string Reply(Server.Request r, string headers, string body, int status = 200)
        {
            // Sets the status and headers on the request before Serve writes the head, so a
            // handler can choose them inline within its expression.
            r.Status = status;
            r.ReplyHeaders = headers;
            return body;
        }

        /// <summary>
        /// A server on 127.0.0.1 with a free port. It answers plain HTTP, HTTPS with its own certificate,
        /// and as a proxy opens CONNECT tunnels (then HTTPS). Each request gets the handler's body, with
        /// the status and headers the handler set on it, and is kept.
        /// </summary>
        private sealed class Server : IDisposable
        {
            /// <summary>
            /// Created once per process by openssl and shared by every Server instance and by the
            /// validation callback.
            /// </summary>
            public static readonly X509Certificate2 Certificate = MakeCertificate();
            /// <summary>
            /// Port 0 lets the system pick a free port, which is read back into Address after
            /// Start.
            /// </summary>
            private readonly TcpListener _tcp = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// Filled by the accept thread; the tests read it after the fetcher call has returned.
            /// </summary>
            public readonly List<Request> Requests = new List<Request>();
            public readonly string Address;

            public sealed class Request
            {
                public string Method, Target, Body, ReplyHeaders = "";
                public int Status = 200;
                public readonly NameValueCollection Headers = new NameValueCollection();
            }

            public Server(Func<Request, string> answer)
            {
                _tcp.Start();
                Address = "127.0.0.1:" + ((IPEndPoint)_tcp.LocalEndpoint).Port;
                // One background thread accepts and serves connections one after another. Dispose
                // stops the listener, AcceptTcpClient then throws, and the loop returns. Because
                // it is a background thread, it does not keep the test process alive.
                new Thread(() =>
                {
                    while (true)
                    {
                        TcpClient client;
                        try { client = _tcp.AcceptTcpClient(); } catch (Exception) { return; }
                        using (client) Serve(client, answer);
                    }
                }) { IsBackground = true }.Start();
            }

            private void Serve(TcpClient client, Func<Request, string> answer)
            {
                Stream stream = client.GetStream();
                var first = new byte[1];
                // Peeking leaves the byte in the socket, so either the TLS handshake or the HTTP
                // reader still sees it. A first byte of 0x16 switches the stream to TLS.
                if (client.Client.Receive(first, SocketFlags.Peek) == 1 && first[0] == 0x16) stream = Tls(stream);
                var request = Read(stream);
                // A proxy client opens a tunnel with CONNECT. After the 200, the same connection
                // carries a TLS handshake and then the real request, which is the one recorded.
                if (request.Method == "CONNECT")
                {
                    Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                    request = Read(stream = Tls(stream));
                }
                // The request is recorded before the handler runs, so the handler's changes to
                // Status and ReplyHeaders also show in the kept request.
                lock (Requests) Requests.Add(request);
                var body = Encoding.UTF8.GetBytes(answer(request));
                // Content-Length and Connection: close limit each connection to one request. A
                // client retry, such as after a 401, therefore arrives as a new connection and a
                // new entry.
                Write(stream, $"HTTP/1.1 {request.Status} Stand-in\r\n{request.ReplyHeaders}Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                stream.Write(body, 0, body.Length);
                stream.Flush();
            }

            private static Request Read(Stream stream)
            {
                // The request line is split on spaces into the method and then the target; the
                // version is ignored.
                var line = Line(stream).Split(' ');
                var request = new Request { Method = line[0], Target = line[1] };
                // Headers end at the first empty line. Each header is split at its first colon, so
                // values such as host:port stay whole.
                for (var header = Line(stream); header.Length > 0; header = Line(stream))
                    request.Headers.Add(header.Substring(0, header.IndexOf(':')), header.Substring(header.IndexOf(':') + 1).Trim());
                // A client that sent Expect waits for this interim 100 before sending its body, so
                // without it the body read below would stall.
                if (request.Headers["Expect"] != null) Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                // The body length comes only from Content-Length and is 0 when that header is
                // absent.
                var body = new byte[int.Parse(request.Headers["Content-Length"] ?? "0")];
                // Loops until the body is full or Read returns 0 at the end of the stream.
                for (int read = 0, n = 1; read < body.Length && n > 0; read += n) n = stream.Read(body, read, body.Length - read);
                request.Body = Encoding.UTF8.GetString(body);
                return request;
            }

            private static string Line(Stream stream)
            {
                var line = new StringBuilder();
                // Reads byte by byte up to LF and drops CR. At the end of the stream it returns an
                // empty string, which also ends the header loop.
                for (int c = stream.ReadByte(); c != -1 && c != '\n'; c = stream.ReadByte())
                    if (c != '\r') line.Append((char)c);
                return line.ToString();
            }

            private static void Write(Stream stream, string text)
            {
                var bytes = Encoding.ASCII.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }

            private static Stream Tls(Stream stream)
            {
                var tls = new SslStream(stream);
                // Server-side handshake with the self-signed certificate; no client certificate is
                // requested.
                tls.AuthenticateAsServer(Certificate);
                return tls;
            }

            private static X509Certificate2 MakeCertificate()
            {
                var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                var script = "openssl req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -subj /CN=stand-in -days 1 && " +
                             "openssl pkcs12 -export -in c.pem -inkey k.pem -out c.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1";
                using (var p = Process.Start(new ProcessStartInfo("sh", $"-c \"{script}\"") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true }))
                {
                    // Draining stderr before waiting keeps the child from blocking on a full pipe.
                    p.StandardError.ReadToEnd();
                    p.WaitForExit();
                }
                return new X509Certificate2(Path.Combine(dir, "c.pfx"), "");
            }

            public void Dispose()
            {
                // Stopping the listener makes the pending accept throw, which ends the accept
                // thread.
                _tcp.Stop();
            }
        }
    }
}
