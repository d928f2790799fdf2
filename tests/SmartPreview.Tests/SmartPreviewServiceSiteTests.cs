/*
 * Runs integration tests against the SmartPreviewService web site, which the nested Site fixture
 * copies into a temporary folder, points at SQL Server databases made through SqlServerStandIn,
 * and serves with a separate mono WebHost process on a free loopback port. Tests reach the site
 * over HTTP through Call and Post, reading WebForms inputs back with Form so that each POST
 * resubmits the page's view state and fields. Listener plays an outside token endpoint or search
 * server and records each request's path and body for assertions. Service operations that cannot
 * be driven over HTTP go through SiteCall, created in an ASP.NET application domain over the same
 * folder. xUnit shares one Site among all tests of the class, so tests that change stored settings
 * either put them back or add entries under their own prefix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Linq;
using RallaRen.DocumentConversion;
using RallaRen.Library.DAL.Repositories.Configuration;
using RallaRen.Library.DocumentPreviewGenerator;
using RallaRen.Library.Entities;
using RallaRen.Library.Entities.Enums;
using RallaRen.SmartPreviews.DAL.Repositories.SqlServer;
using RallaRen.SmartPreviews.Logging;
using SmartPreviewService;
using SmartPreview.Common.Utils;
using Tests.Shared;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using SmartPreviewService.Fetchers.Sinequa;
using SmartPreviewService.Managers;
using Xunit;

namespace SmartPreview.Tests
{
    /// <summary>The preview service site (SmartPreviewService) served by the stand-in web host, as the README starts it.</summary>
    public class SmartPreviewServiceSiteTests : IClassFixture<SmartPreviewServiceSiteTests.Site>
    {
        /// <summary>
        /// The single Site that xUnit creates for the class and hands to each test's constructor;
        /// it is disposed after the class's last test.
        /// </summary>
        private readonly Site _site;

        public SmartPreviewServiceSiteTests(Site site) { _site = site; }

        [Fact]
        public void PreviewServiceSvcAnswersPreflightAndTheLicenceFromTheConfigurationDatabase()
        {
            // The preflight on the same operation must answer 200 before the JSON POST is tried.
            Assert.Equal(200, Call("OPTIONS", "/PreviewService.svc/isLicenseValid", null).Item1);
            // The body carries an empty securityContext, and the expected answer is a JSON empty
            // string.
            var license = Call("POST", "/PreviewService.svc/isLicenseValid", "{\"securityContext\":\"\"}");

            // The storage type (ConfigurationSettingsRepository) and the licence come from the configuration database: none is stored.
            Assert.Equal(Tuple.Create(200, "\"\""), license);
        }

        [Fact]
        public void ConfigurePageSavesAConnectionStringOnlyWhenItReachesTheDatabase()
        {
            // Starts from the page's own inputs so that the POST carries its view state and other
            // hidden fields back.
            var form = Form(Call("GET", "/Pages/Configure.aspx", null).Item2);
            // A well-formed string whose server cannot be reached, with a two-second timeout so
            // that the rejection comes quickly.
            form["DataBaseConnectionString"] = "Data Source=127.0.0.1,1;Initial Catalog=SmartPreviews;Integrated Security=True;Connect Timeout=2";
            // The submit button's name must be added by hand, because Form leaves out submit
            // inputs; it tells the page which button was pressed.
            form["loadCertificate"] = "Save";
            Assert.Contains("Invalid DataBase Connection string", Post("/Pages/Configure.aspx", form));

            // The same form is reused with the fixture's own SmartPreviews string, which reaches
            // the database and must be accepted.
            form["DataBaseConnectionString"] = _site.Configuration;
            var page = Post("/Pages/Configure.aspx", form);

            Assert.Contains("Configuration saved successfully", page);
            // The page echoes the stored string HTML-encoded in the input's value, hence the
            // decode before comparing.
            Assert.Equal(_site.Configuration, WebUtility.HtmlDecode(Form(page)["DataBaseConnectionString"]));
        }

        [Fact]
        public void ConfigurePageRefusesAMalformedConnectionStringAndKeepsTheEditsBesideAHiddenPassword()
        {
            var form = Form(Call("GET", "/Pages/Configure.aspx", null).Item2);
            // A key with no value, so the string cannot be parsed as a connection string at all.
            form["DataBaseConnectionString"] = "Data Source";
            form["loadCertificate"] = "Save";
            Assert.Contains("Invalid DataBase Connection string", Post("/Pages/Configure.aspx", form));

            // Saved with a SQL login, the page shows the password hidden; the database changed beside it is what the next save keeps.
            form["DataBaseConnectionString"] = $"Data Source={_site.Sql.DataSource};Initial Catalog=SmartPreviewsCache;User ID={SqlServerStandIn.SqlLogin};Password={SqlServerStandIn.SqlPassword};Connect Timeout=5";
            // The page returned after saving against SmartPreviewsCache becomes the next form,
            // with the password as that page shows it.
            form = Form(Post("/Pages/Configure.aspx", form));
            // Only the database name is switched back to SmartPreviews; the masked password is
            // left exactly as the page showed it.
            var edited = WebUtility.HtmlDecode(form["DataBaseConnectionString"]).Replace("SmartPreviewsCache", "SmartPreviews");
            Assert.Contains("Password=********", edited);
            form["DataBaseConnectionString"] = edited;
            form["loadCertificate"] = "Save";
            var page = Post("/Pages/Configure.aspx", form);

            Assert.Contains("Configuration saved successfully", page);
            // The save succeeded even though the form carried only asterisks, and the echo still
            // shows the edited string with the password hidden.
            Assert.Equal(edited, WebUtility.HtmlDecode(Form(page)["DataBaseConnectionString"]));

            // Puts back the fixture's integrated-security string, since every test of the class
            // shares this site.
            form = Form(page);
            form["DataBaseConnectionString"] = _site.Configuration;
            form["loadCertificate"] = "Save";
            Assert.Contains("Configuration saved successfully", Post("/Pages/Configure.aspx", form));
        }

        [Fact]
        public void EditPageSaveKeepsTheStoredFetcherPasswordThatItShowsHidden()
        {
            // Edits the site's fetcher file directly; Site made this file a real copy rather than
            // a link, so the write stays in the temporary folder.
            var file = Path.Combine(_site.Folder, "App_Data", "FetcherConfiguration.xml");
            var config = ConfigureUtils<global::configuration>.Load(file);
            // Settings pairs are separated by ';' and split at ':', with backslash escapes, so
            // p\;w\:1 parses to the password p;w:1 that is asserted below.
            config.Fetchers = config.Fetchers.Concat(new[] { new global::configurationFetcher { name = "Shares", urlPrefix = "http://shares/", assembly = "SmartPreviewService",
                className = "SmartPreviewService.Fetchers.FileSystemFetcher", settings = "root:x;name:u;password:p\\;w\\:1;authenticationMode:userAuth" } }).ToArray();
            ConfigureUtils<global::configuration>.Save(file, config);

            // The prefix is escaped because it is itself a URL inside the query string.
            var path = "/Pages/EditPage.aspx?urlPrefix=" + Uri.EscapeDataString("http://shares/");
            var form = Form(Call("GET", path, null).Item2);
            // The edit page must not put the stored password into its text box.
            Assert.DoesNotContain("p;w:1", form["passTextBox"]);
            // The form is saved as the page served it, so the password box holds only what the
            // page showed.
            form["save"] = "Save";
            Post(path, form);

            // Found by the test's own urlPrefix; Single throws if the save left no entry or more
            // than one.
            var saved = ConfigureUtils<global::configuration>.Load(file).Fetchers.Single(f => f.urlPrefix == "http://shares/").settings;
            // The stored password survives a save whose form never carried it, and so does the
            // user name.
            Assert.Equal("p;w:1", Util.GetSpecificParameter(Util.GetParameters(saved), "password"));
            Assert.Equal("u", Util.GetSpecificParameter(Util.GetParameters(saved), "name"));
        }

        [Fact]
        public void PreviewOfAFetchedFileStoredInSqlServerAnswersStatusAndProfileAndItsPageUpToTheWpfRenderer()
        {
            var file = Path.Combine(Path.GetTempPath(), "sp-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, "The quarterly budget was approved.");
            var uri = "file://" + file;

            // The fetch and the service calls run inside the site's own ASP.NET domain, so they
            // read its web.config and fetcher file.
            var site = _site.InSite();

            // Stored as the preview generator stores a preview: converted, put in the preview database, recorded as processed.
            var fetched = site.Fetch(uri);
            // The fetched file name feeds RequestParameters.FromPath, and the bytes go to the
            // converter as a stream.
            var converted = new ConverterWrapper().Convert(new MemoryStream(fetched.Item2), RequestParameters.FromPath(fetched.Item1));
            var logs = new SmartPreviewsLogManager();
            // The preview goes into the SmartPreviewsCache database, and the returned id links it
            // to the processed-document row below.
            int id = new PreviewStorageFactory(logs).GetInstance(_site.Sql.ConnectionString("SmartPreviewsCache")).InsertDocument(DocumentContainerBuilder.CreateInstance(uri, converted.Document));
            // The processed row is written through the SmartPreviews string, with status OK and
            // the preview id of the stored document.
            new ProcessedDocumentsRepository(new SimpleConnectionStringProvider(_site.Configuration), logs).InsertProcessedDocument(new ProcessedDocument
            {
                DocumentUri = uri, ContentSourceId = 1, PreviewId = id, Hash = new byte[16], LastModifiedTime = DateTime.UtcNow, DocumentStatus = (short)DocumentStatus.OK
            });
            // The answers are, in order, the status JSON, the profile JSON, and the log text
            // written during the two later calls.
            var answers = site.Answer(uri);

            // The status is keyed by the escaped URI, with one entry per requested document.
            Assert.Equal("[{\"k\":\"" + Uri.EscapeDataString(uri) + "\",\"v\":5}]", answers[0]);
            // The single line of text converts to one page.
            Assert.Contains("\"PageCount\":1", answers[1]);
            // The page is read from the preview database; its HTML is drawn through WPF, which Mono lacks.
            Assert.Contains("GetDocumentPage", answers[2]);
            Assert.Contains("An error occurred while converting the page", answers[2]);
            Assert.Contains("PresentationFramework", answers[2]);
            // A document with no stored preview: the code's own error, logged with its correlation id.
            Assert.Contains("An error occurred while retrieving the document information", answers[2]);
        }

        [Fact]
        public void OAuthPageRedeemsTheSmartKnowledgeCodeAtTheTokenEndpoint()
        {
            // Answers every request with the same access and refresh tokens, and records what the
            // page sent.
            using (var tokens = new Listener(_ => "{\"access_token\":\"AT-1\",\"refresh_token\":\"RT-1\"}"))
            {
                // The state carries what the page needs to redeem the code: client credentials,
                // redirect URL, token URL base, tenant, scope and fetcher name; the code arrives
                // separately as code=c-1.
                var state = "clientid=cid&clientsecret=sec&redirecturl=http://127.0.0.1/Pages/OAuth.aspx&tokensUrl=" + tokens.Url +
                            "&tenantid=t1&scope=api://hub/read&fetcher=SmartKnowledge";
                var page = Call("GET", "/Pages/OAuth.aspx?code=c-1&state=" + Uri.EscapeDataString(state), null);

                Assert.Contains("AT-1", page.Item2);
                Assert.Contains("RT-1", page.Item2);
                // The tenant t1 from the state goes into the token path after tokensUrl.
                Assert.Equal("/t1/oauth2/v2.0/token", tokens.Requests[0].Item1);
                Assert.Contains("code=c-1", tokens.Requests[0].Item2);
                // The scope is form-encoded and sent with offline_access appended.
                Assert.Contains("scope=api%3A%2F%2Fhub%2Fread+offline_access", tokens.Requests[0].Item2);
            }
        }

        [Fact]
        public void SinequaFetcherQueriesTheServerAndRendersTheDocumentThroughTheStylesheet()
        {
            // The stylesheet turns the document element's title into an h1, so the output shows
            // whether the XSL file was applied.
            var xsl = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xsl");
            File.WriteAllText(xsl, "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:output method=\"html\"/>" +
                                   "<xsl:template match=\"/document\"><h1><xsl:value-of select=\"title\"/></h1></xsl:template></xsl:stylesheet>");
            // Returns one document whose filename and title match the properties listed in the
            // settings.
            using (var sinequa = new Listener(_ => "{\"methodresult\":\"ok\",\"Result\":{\"Docs\":[{\"filename\":\"report.pdf\",\"title\":\"Quarterly\"}]}}"))
            {
                // The fetcher is built from a configuration entry by assembly and class name,
                // without the site's fetcher file.
                var fetcher = new O365FetcherManager().ExtractFetcherInstance(new global::configurationFetcher
                {
                    // The settings name the server, API user, profile, the column holding document
                    // URLs, the properties to include and the stylesheet.
                    assembly = "SmartPreviewService",
                    className = "SmartPreviewService.Fetchers.Sinequa.SinequaFetcher",
                    settings = $"SinequaUrl:{sinequa.Url};ApiUsername:u;ProfileName:docs;DocUrlPropertyName:url1;PropsToIncludeSettingName:title,filename;XslPath:{xsl}"
                });

                var item = fetcher.GetSearchItemData(new FetcherRequestItemData { DocumentUri = "http://dms/docs/report.pdf" });

                Assert.IsType<SinequaFetcher>(fetcher);
                // The base name is kept but the extension becomes .html, matching the transformed
                // content rather than the PDF.
                Assert.Equal("report.html", item.MetaData.FileName);
                Assert.Contains("<h1>Quarterly</h1>", new StreamReader(item.FileByteStream).ReadToEnd());
                // The query goes to /xrest and filters column url1 on the requested URI.
                Assert.Equal("/xrest", sinequa.Requests[0].Item1);
                Assert.Contains("\"column\":\"url1\",\"value\":\"http://dms/docs/report.pdf\"", sinequa.Requests[0].Item2);
            }
        }

        /// <summary>
        /// Returns the status code and body; error statuses come back through the WebException's
        /// response instead of throwing, while failures with no response (timeouts, refused
        /// connections) still throw. The timeout is two minutes.
        /// </summary>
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

        /// <summary>
        /// Binding port 0 lets the system choose a free loopback port, which is released right away
        /// so that the caller can bind it.
        /// </summary>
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
            /// <summary>
            /// Each entry is one request's path and body, in arrival order, and is added under a
            /// lock by the serving thread.
            /// </summary>
            public readonly List<Tuple<string, string>> Requests = new List<Tuple<string, string>>();
            public readonly string Url;

            public Listener(Func<string, string> answer)
            {
                // HttpListener prefixes must end in a slash, hence the one added below.
                Url = $"http://127.0.0.1:{FreePort()}";
                _listener.Prefixes.Add(Url + "/");
                _listener.Start();
                // Serves one request at a time until Dispose closes the listener; GetContext then
                // throws and the thread returns.
                new Thread(() =>
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext ctx;
                        try { ctx = _listener.GetContext(); } catch (Exception) { return; }
                        var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                        lock (Requests) Requests.Add(Tuple.Create(ctx.Request.Url.AbsolutePath, body));
                        // The handler receives the request body, and its string is sent back as
                        // UTF-8 JSON.
                        var bytes = Encoding.UTF8.GetBytes(answer(body));
                        ctx.Response.ContentType = "application/json";
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose() { _listener.Close(); }
        }

        /// <summary>The named inputs of a WebForms page (view state, fields) with their values.</summary>
        private static Dictionary<string, string> Form(string page)
        {
            // Later inputs with the same name overwrite earlier ones, and an input with no value
            // attribute gets an empty string from the failed match.
            var form = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(page, "<input[^>]*>"))
            {
                var name = Regex.Match(input.Value, "name=\"([^\"]*)\"");
                // Submit and button inputs are left out, so that a post names only the button the
                // caller adds.
                if (name.Success && !Regex.IsMatch(input.Value, "type=\"(submit|button)\""))
                    form[name.Groups[1].Value] = Regex.Match(input.Value, "value=\"([^\"]*)\"").Groups[1].Value;
            }
            return form;
        }

        private string Post(string path, Dictionary<string, string> form)
        {
            var request = (HttpWebRequest)WebRequest.Create(_site.Url + path);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            using (var writer = new StreamWriter(request.GetRequestStream()))
                writer.Write(string.Join("&", form.Select(f => f.Key + "=" + Uri.EscapeDataString(WebUtility.HtmlDecode(f.Value)))));
            // Unlike Call, this throws on any error status.
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// The stand-in web host serving a copy of SmartPreviewService on a free port: its web.config's connection
        /// strings name the SQL Server stand-in, whose databases the web administration's creation path made.
        /// </summary>
        public sealed class Site : IDisposable
        {
            /// <summary>
            /// Found once, by walking up from the test binaries.
            /// </summary>
            public static readonly string Root = FindRoot();
            public readonly SqlServerStandIn Sql = new SqlServerStandIn();
            public readonly string Folder = Path.Combine(Path.GetTempPath(), "site060-" + Guid.NewGuid().ToString("N"));
            public readonly string Url = $"http://127.0.0.1:{FreePort()}";
            private readonly Process _host;

            public string Configuration => Sql.ConnectionString("SmartPreviews");

            public Site()
            {
                // The three databases are created first, so that the web.config written below
                // names databases that exist.
                ImportServerInstall.CreateDatabases(Configuration, Sql.ConnectionString("SmartPreviewsProfiles"), Sql.ConnectionString("SmartPreviewsCache"));

                // The site's files linked, its settings copied: the databases on the stand-in's port, the service on this host's.
                var site = Path.Combine(Root, "SmartPreviewService");
                // cp -rs fills the folder with links to the site's files, so the two files
                // rewritten below are deleted first to keep writes from going through the links
                // into the source tree.
                Process.Start("cp", $"-rs {site}/. {Folder}").WaitForExit();
                foreach (var name in new[] { "web.config", "App_Data/FetcherConfiguration.xml" })
                    File.Delete(Path.Combine(Folder, name));
                File.Copy(Path.Combine(site, "App_Data/FetcherConfiguration.xml"), Path.Combine(Folder, "App_Data/FetcherConfiguration.xml"));
                File.WriteAllText(Path.Combine(Folder, "web.config"), File.ReadAllText(Path.Combine(site, "web.config"))
                    .Replace("Data Source=127.0.0.1;", $"Data Source={Sql.DataSource};").Replace("127.0.0.1:8080", new Uri(Url).Authority));
                // The test assembly goes into bin so that SiteCall can be loaded in the ASP.NET
                // domain created over this folder.
                File.Copy(typeof(Site).Assembly.Location, Path.Combine(Folder, "bin", Path.GetFileName(typeof(Site).Assembly.Location)));

                _host = Serve(Folder, new Uri(Url).Port);
            }

            /// <summary>Serves a site folder with the stand-in host; returns once the host listens.</summary>
            public static Process Serve(string folder, int port)
            {
                var start = new ProcessStartInfo("mono", $"{Root}/stubs/WebHost/bin/Debug/net48/WebHost.exe --root {folder} --port {port}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                // MONO_IOMAP=all makes Mono resolve file paths case-insensitively.
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                var host = Process.Start(start);
                string line;
                // Waits for the host's "Listening on" line; if the output ends first, the loop
                // stops at null and the process is returned anyway.
                while ((line = host.StandardOutput.ReadLine()) != null && !line.StartsWith("Listening on")) { }
                // Keeps draining the output so that the host never blocks on a full pipe.
                new Thread(() => host.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
                return host;
            }

            /// <summary>
            /// Creates SiteCall in a new ASP.NET application domain rooted at the folder and
            /// returns a proxy to it, since SiteCall is a MarshalByRefObject.
            /// </summary>
            public SiteCall InSite() => (SiteCall)System.Web.Hosting.ApplicationHost.CreateApplicationHost(typeof(SiteCall), "/", Folder);

            private static string FindRoot()
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "SmartPreviewService", "web.config"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }

            public void Dispose()
            {
                // The host is stopped before the databases and the folder are removed, so that it
                // no longer uses them.
                _host.Kill();
                _host.WaitForExit();
                Sql.Dispose();
                Directory.Delete(Folder, true);
            }
        }
    }

    /// <summary>
    /// Runs in an ASP.NET domain over the site's folder (its web.config, bin/), as the service class runs in the site:
    /// Mono's WCF does not read the JSON requests of these operations, whose wrapped bodies have several parameters.
    /// </summary>
    public class SiteCall : MarshalByRefObject
    {
        /// <summary>The file's name and content as the site's fetcher for its address reads them.</summary>
        public Tuple<string, byte[]> Fetch(string uri)
        {
            // The fetcher is chosen from the URI using this domain's fetcher configuration.
            var item = new O365FetcherManager().GetFetcherForUri(uri).GetSearchItemData(new FetcherRequestItemData { DocumentUri = uri });
            using (var content = new MemoryStream())
            {
                // The content is copied into memory and the stream closed, so that only plain data
                // crosses back over the domain boundary.
                item.FileByteStream.CopyTo(content);
                item.FileByteStream.Close();
                return Tuple.Create(item.MetaData.FileName, content.ToArray());
            }
        }

        /// <summary>
        /// The document's preview status and profile, then what the service logged while asked for its first page and for
        /// the profile of a file with no stored preview (operations that fail answer a fault, which Mono's WCF cannot build).
        /// </summary>
        public string[] Answer(string uri)
        {
            var service = new PreviewService();
            // Each requested document is a JSON object holding its Url.
            var status = service.GetPreviewStatus(new[] { "{\"Url\":\"" + uri + "\"}" });
            var profile = service.GetDocumentProfile(uri, 1, 1, null, 0, 0, false);
            var log = Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "SmartPreviewService.log");
            // The log's length before the failing calls marks where their entries begin.
            var logged = new FileInfo(log).Length;
            // Failures are swallowed on purpose, since the test reads what was logged rather than
            // what was thrown.
            try { service.GetHtmlPage(uri, 1, 1, null, false); }
            catch (Exception) { }
            try { service.GetDocumentProfile(uri + ".missing", 1, 1, null, 0, 0, false); }
            catch (Exception) { }
            // Opened with read-write sharing so that the read works while the service's logger may
            // still hold the file.
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                reader.BaseStream.Seek(logged, SeekOrigin.Begin);
                return new[] { status, profile, reader.ReadToEnd() };
            }
        }
    }
}
