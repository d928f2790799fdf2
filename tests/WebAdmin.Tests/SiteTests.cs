/*
 * Runs the administration, Central Administration and other sites in a separate WebHost process
 * under mono, one site at a time, and drives them over HTTP as a browser does. The constructor
 * builds a temporary folder holding a registry file. That file points Install at a configuration
 * whose database connection string is empty. Start passes the registry to the host through
 * MONO_REGISTRY_PATH. Post gets a page, copies its hidden fields, adds the given fields under the
 * m_Field prefix and posts. Get sends the request with the shared cookies and does not follow
 * redirects, so tests read the Location header. Dispose kills the host and deletes the temporary
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Tests.Shared;
using Xunit;

namespace WebAdmin.Tests
{
    /// <summary>
    /// Serves each site with the stand-in host. The Longitude server settings come from a registry
    /// and install folder made here: a server not yet connected to a farm (no configuration database),
    /// with the SQL Server stand-in on 127.0.0.1 for the databases the pages create.
    /// </summary>
    public partial class SiteTests : IDisposable, IClassFixture<SqlServerStandIn>
    {
        /// <summary>The names of a page's content fields start so (the web administration's master page).</summary>
        private string m_Field = "ctl00$MainPanePlaceHolder$";
        /// <summary>
        /// The repository root with a trailing slash, so paths are built both by plain
        /// concatenation and by Path.Combine.
        /// </summary>
        private static readonly string Repo = FindRepo();
        /// <summary>RallaRen.LongitudePreviewServices.LongitudeService's Central Administration and _layouts pages with SharePoint's own, as its build lays them out.</summary>
        private static readonly string CentralAdministration = Repo + "RallaRen.LongitudePreviewServices.LongitudeService/bin/Debug/net48/CentralAdministration";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own registry and install
        /// folder.
        /// </summary>
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "webadmin-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Collects all host output from both streams. It is locked because the output handlers run
        /// on other threads.
        /// </summary>
        private readonly StringBuilder m_Output = new StringBuilder();
        /// <summary>
        /// One cookie container for every request, so session and authentication cookies carry over
        /// from page to page.
        /// </summary>
        private readonly CookieContainer m_Cookies = new CookieContainer();
        private readonly SqlServerStandIn m_Sql;
        /// <summary>
        /// Holds the host of the site started last; m_Port is its port.
        /// </summary>
        private Process m_Host;
        private int m_Port;
        /// <summary>
        /// The last Post's answer and path, which a Post with a null path reuses.
        /// </summary>
        private string m_LastPage, m_LastPath;

        public SiteTests(SqlServerStandIn sql)
        {
            m_Sql = sql;
            // The key folder follows the registry path that mono's file-based registry reads under
            // MONO_REGISTRY_PATH, and values.xml holds that key's values.
            string key = Path.Combine(m_Dir, "reg/LocalMachine/software/rennetec rallaren/smart previews import server");
            Directory.CreateDirectory(key);
            Directory.CreateDirectory(Path.Combine(m_Dir, "Install/Conf"));
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values><value name=\"Install\" type=\"string\">" + Path.Combine(m_Dir, "Install") + "</value></values>");
            // The empty ConnectionString means no farm is connected yet. Tests look for this exact
            // text to confirm that a rejected creation saved nothing.
            File.WriteAllText(Path.Combine(m_Dir, "Install/Conf/Configuration.xml"),
                "<Configuration xmlns=\"http://www.RallaRen.net/Longitude/Schemas/Configuration.xsd/V2.5\">\n" +
                "<Database><ConnectionString /></Database>\n" +
                "<ImportProcess><ImportSourceDirectory>" + Path.Combine(m_Dir, "Install/in") + "</ImportSourceDirectory>" +
                "<ImportTemporaryDirectory>" + Path.Combine(m_Dir, "Install/tmp") + "</ImportTemporaryDirectory></ImportProcess>\n</Configuration>");
            // Creates the import source and temporary folders that the configuration names.
            Directory.CreateDirectory(Path.Combine(m_Dir, "Install/in"));
            Directory.CreateDirectory(Path.Combine(m_Dir, "Install/tmp"));
            // the installed administration site's log settings, where the farm's log level is kept
            Directory.CreateDirectory(Path.Combine(m_Dir, "Install/WebAdmin"));
            File.Copy(Path.Combine(Repo, "RallaRen.Longitude.WebAdmin/Logging.config"), Path.Combine(m_Dir, "Install/WebAdmin/Logging.config"));
        }

        [Fact]
        public void ConfigurationDatabasePageCreatesTheDatabasesAndConnectsTheFarm()
        {
            Start(Path.Combine(Repo, "RallaRen.Longitude.WebAdmin"));

            // The prefix New produces the databases NewConfig, NewProfiles and NewPreviews.
            CreateDatabases("New");

            Assert.Contains("Data Source=" + m_Sql.DataSource + ";Initial Catalog=NewConfig", File.ReadAllText(Path.Combine(m_Dir, "Install/Conf/Configuration.xml")));
            // Once the farm is connected, Administration.aspx no longer redirects and shows the
            // service link.
            Assert.Contains("m_ManageServiceLink", Get("Administration.aspx").Item3);
            // the user profiles and preview databases, as the configuration database registers them
            string databases = Get("Home/ManageDatabasesInFarm").Item3;
            Assert.Contains("Initial Catalog=NewProfiles;", databases);
            Assert.Contains("Initial Catalog=NewPreviews;", databases);
            Assert.Contains("Test rule", Get("Home/CreateImportRule").Item3);
            // Cancel on the preview database form goes back to the page it came from, or without one to the databases
            Assert.Equal("/ManageService.aspx", Get("Home/CreatePreviewDatabase", "returnUrl=%2FManageService.aspx&submitButton=Cancel").Item2);
            Assert.Equal("/Home/ManageDatabasesInFarm", Get("Home/CreatePreviewDatabase", "returnUrl=&submitButton=Cancel").Item2);
        }

        [Fact]
        public void FarmSettingsSavedOnTheirPageAreReadBack()
        {
            Start(Path.Combine(Repo, "RallaRen.Longitude.WebAdmin"));
            CreateDatabases("Farm");
            // Two folders joined by a semicolon are posted in the indexing path field.
            string folders = Path.Combine(m_Dir, "transfer1") + ";" + Path.Combine(m_Dir, "transfer2");
            Directory.CreateDirectory(Path.Combine(m_Dir, "transfer1"));
            Directory.CreateDirectory(Path.Combine(m_Dir, "transfer2"));

            // A redirect back to EditProfile.aspx marks the post as accepted. The settings are
            // then saved by a task.
            Assert.Equal("/EditProfile.aspx", Post("EditProfile.aspx", "rblServiceType=2", "indexingPathTextBox=" + folders,
                "_logLevelDropdown=INFO", "okButton=OK").Item2);
            WaitForTask();

            string page = Get("EditProfile.aspx").Item3;
            Assert.Contains("value=\"" + folders + "\"", page);
            Assert.Contains("value=\"2\" checked=\"checked\"", page);
        }

        [Fact]
        public void ConfigurationDatabasePageShowsTheMistakesItChecks()
        {
            Start(Path.Combine(Repo, "RallaRen.Longitude.WebAdmin"));

            // The server name is empty while the other names are filled in.
            Assert.Contains("Server Name required", Post("ConfigurationDatabase.aspx", "txtServerNameId=", "txtConfigurationDBId=A",
                "txtCachePreviewDBId=B", "txtUserProfileDBId=C", "createDatabases=Create").Item3);
            // advanced mode takes connection strings, and asks the server whether the databases exist
            Post("ConfigurationDatabase.aspx", "__EVENTTARGET=" + m_Field + "btnAdvancedSettings");
            // The master database always exists on the server, so the configuration database name
            // check fails.
            string page = Post(null, "txtConnConfigurationDBId=" + m_Sql.ConnectionString("master"),
                "txtConnCachePreviewDBId=" + m_Sql.ConnectionString("P"), "txtConnUserProfileDBId=" + m_Sql.ConnectionString("U"), "createDatabases=Create").Item3;
            Assert.Contains("Configuration database with specified name already exists", page);
            // Nothing was saved.
            Assert.Contains("<Database><ConnectionString /></Database>", File.ReadAllText(Path.Combine(m_Dir, "Install/Conf/Configuration.xml")));
        }

        [Fact]
        public void WebAdminServesPagesAndServices()
        {
            // Windows authentication: every request runs as the host's own account, which the security manager lets in.
            Start(Path.Combine(Repo, "RallaRen.Longitude.WebAdmin"));

            Assert.Equal("/Administration.aspx", Get("Default.aspx").Item2);
            // Not connected to a farm: the precondition sends the user to database management.
            Assert.Equal("/ConfigurationDatabaseManagement.aspx", Get("Administration.aspx").Item2);
            Assert.Contains("Database Management", Get("ConfigurationDatabaseManagement.aspx").Item3);
            // The second argument is posted as the form body, so the asmx method is called by HTTP
            // POST.
            Assert.Contains("<boolean xmlns=\"http://tempuri.org/\">true</boolean>", Get("OCRService.asmx/GetStatus", "extension=pdf").Item3);
        }

        [Fact]
        public void WebAdminSendsARefusedRequestToAccessDenied()
        {
            // The same site without Windows authentication: the request has no user, and the security manager refuses it.
            string site = Path.Combine(m_Dir, "site");
            Directory.CreateDirectory(site);
            // bash expands * into one link per top-level entry. web.config is removed so that a
            // real file can replace the link without altering the repository's copy.
            Run("bash", "-c \"ln -s '" + Repo + "RallaRen.Longitude.WebAdmin'/* '" + site + "'/ && rm '" + site + "/web.config'\"");
            File.WriteAllText(Path.Combine(site, "web.config"), File.ReadAllText(Path.Combine(Repo, "RallaRen.Longitude.WebAdmin/web.config"))
                .Replace("<authentication mode=\"Windows\" />", "<authentication mode=\"None\" />"));
            Start(site);

            // With authentication off, even Default.aspx leads to the access denied page.
            Assert.Equal("/AccessDenied.aspx", Get("Default.aspx").Item2);
            var denied = Get("AccessDenied.aspx");
            Assert.Equal(HttpStatusCode.OK, denied.Item1);
            Assert.Contains("Access denied", denied.Item3);
        }

        [Fact]
        public void ZaltatecRankPagesAskTheKeyConceptsService()
        {
            Start(Path.Combine(Repo, "RallaRen.Longitude.WebAdmin"));
            CreateDatabases("Rank");
            // Start kills the administration host and serves the rank site in its place. The
            // databases it created remain.
            Start(Path.Combine(Repo, "RallaRen.Longitude.ZaltatecRank"));

            // A new farm: no document has ranked concepts yet, so the pages link nothing.
            var response = Get("Links.aspx?s=4&e=9");
            Assert.Equal(HttpStatusCode.OK, response.Item1);
            Assert.Equal("<html> <head id=\"Head1\" runat=\"server\"> <META NAME=\"ROBOTS\" CONTENT=\"NOINDEX\"> </head></html>", response.Item3);
            Assert.EndsWith("</head></html>", Get("Default.aspx").Item3);
            // Output arrives on reader threads, so the test waits briefly before reading it.
            Thread.Sleep(500);
            // Takes the same lock as the output handler in Start.
            lock (m_Output)
                Assert.Contains("No results returned from key Concept Table", m_Output.ToString());
        }

        [Fact]
        public void CentralAdministrationCreatesTheSmartPreviewsServiceApplicationAndManagesItsSettings()
        {
            Start(Path.Combine(Repo, "RallaRen.Longitude.WebAdmin"));
            CreateDatabases("Previews");
            Start(CentralAdministration);
            const string create = "_admin/ZaltatecCache/CreateServiceApplication.aspx";
            // the preview generation service must answer at its address: a page of this site does
            string generator = "http://127.0.0.1:" + m_Port + "/_layouts/AdaptivPreview/TestPage.aspx";
            // Dialog pages nest their fields under this placeholder. Post adds the prefix to every
            // field whose name does not start with __.
            m_Field = "ctl00$PlaceHolderDialogBodySection$";
            // settings[0] posts the OK button as the event target. The array is reused below by
            // index, so its order matters: [3] is the server and [4] the database name.
            string[] settings = { "__EVENTTARGET=ctl00$OkButton", "ApplicationPoolSection$Name=SmartPreviewsPool", "PreviewGenerationUrlTextBox=" + generator,
                "DatabaseServerTextBox=" + m_Sql.DataSource, "DatabaseNameTextBox=PreviewsConfig" };

            Assert.Contains("<li>Missing service application name value</li>", Post(create, settings).Item3);
            // Adding the missing name makes the page answer with commitPopup.
            Assert.Contains("commitPopup", Post(create, settings.Concat(new[] { "ServiceApplicationNameTextBox=Smart Previews" }).ToArray()).Item3);
            // Reads the manage link from the service applications list and HTML-decodes it, so
            // &amp; in the query string becomes &.
            string manage = WebUtility.HtmlDecode(Regex.Match(Get("_admin/ServiceApplications.aspx").Item3, "href=\"/([^\"]*ManageServiceApplication[^\"]*)\"").Groups[1].Value);
            Assert.Contains("value=\"PreviewsConfig\"", Get(manage).Item3);
            // The manage page is not a dialog, so its fields have no prefix.
            m_Field = "";
            Assert.Equal("/_admin/ServiceApplications.aspx", Post(manage, "PreviewGenerationUrlTextBox=" + generator + "?saved", "OkButton=OK").Item2);
            Assert.Contains("value=\"" + generator + "?saved\"", Get(manage).Item3);
            // its Properties page (the create page in edit mode) keeps the application's pool across the postback and saves
            m_Field = "ctl00$PlaceHolderDialogBodySection$";
            // The Properties page is the create page with the same query string.
            string properties = manage.Replace("ManageServiceApplication", "CreateServiceApplication");
            // Posts only the OK target, the URL, the server and the database name; the application
            // pool is not posted again.
            Assert.Contains("commitPopup", Post(properties, settings[0], "PreviewGenerationUrlTextBox=" + generator + "?edited", settings[3], settings[4]).Item3);
            Assert.Contains("value=\"" + generator + "?edited\"", Get(manage).Item3);
        }

        [Fact]
        public void FetchersPageListsDeletesAndAddsTheRegisteredFetchers()
        {
            Start(CentralAdministration);
            // Fetcher pages have no prefix on their field names.
            m_Field = "";
            const string fetchers = "_layouts/LongitudeService/Fetchers.aspx", add = "_layouts/LongitudeService/AddNewFetcher.aspx";
            string[] fileFetcher = { "TxtClass=RallaRen.LongitudePreviewServices.LongitudeFileSystemFetcher.FileSystemFetcher",
                "TxtAssembly=RallaRen.LongitudePreviewServices.LongitudeFileSystemFetcher", "BtnAdd=Save" };

            // the fetchers that the Smart Previews feature registers in the farm
            string list = Get(fetchers).Item3;
            Assert.Contains("<td>http://*</td>", list);
            string delete = Regex.Match(list, "__doPostBack\\(&#39;([^&]*)&#39;,&#39;&#39;\\)\">Delete</a>\\s*</td><td>[^<]*</td><td>[^<]*</td><td>file://\\*</td>").Groups[1].Value;
            Assert.DoesNotContain("<td>file://*</td>", Post(fetchers, "__EVENTTARGET=" + delete).Item3);
            // Without TxtScheme, the page asks for the URL template.
            Assert.Contains("Enter the URL template.", Post(add, fileFetcher).Item3);
            // The redirect back to the list shows the fetcher was added.
            Assert.Equal("/" + fetchers, Post(add, fileFetcher.Concat(new[] { "TxtScheme=file://*" }).ToArray()).Item2);
            Assert.Contains("<td>file://*</td>", Get(fetchers).Item3);
        }

        /// <summary>Creates the farm's databases on the stand-in from the configuration database page, as a user does.</summary>
        private void CreateDatabases(string prefix)
        {
            Assert.Equal("/Administration.aspx", Post("ConfigurationDatabase.aspx", "txtServerNameId=" + m_Sql.DataSource,
                "txtConfigurationDBId=" + prefix + "Config", "txtUserProfileDBId=" + prefix + "Profiles",
                "txtCachePreviewDBId=" + prefix + "Previews", "createDatabases=Create").Item2);
            WaitForTask();
        }

        /// <summary>The long-running task page sends the user back to the page that started the task once it succeeded.</summary>
        private void WaitForTask()
        {
            // Polls up to 120 times, 500 ms apart, for about a minute. A 302 Found answer is the
            // redirect back. A failed task fails the test at once, with the page as the message.
            for (int i = 0; i < 120; i++)
            {
                var page = Get("TaskIsRunning.aspx");
                Assert.False(page.Item3.Contains("Long-running task failed"), page.Item3);
                if (page.Item1 == HttpStatusCode.Found)
                    return;
                Thread.Sleep(500);
            }
            throw new TimeoutException("The long-running task did not end.");
        }

        private void Start(string root)
        {
            // Only one site runs at a time. The earlier host is killed and waited for before a new
            // one starts.
            if (m_Host != null) { m_Host.Kill(); m_Host.WaitForExit(); }
            // Port 0 lets the system pick a free port, which is released for the host to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            m_Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Quotes keep paths that contain spaces as single arguments.
            var info = new ProcessStartInfo("mono", "'" + Repo + "stubs/WebHost/bin/Debug/net48/WebHost.exe' --root '" + root + "' --port " + m_Port)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(m_Dir, "reg");
            // Set when the host prints a line that starts with Listening on.
            var listening = new ManualResetEvent(false);
            m_Host = Process.Start(info);
            // One handler serves both streams. e.Data is null when a stream closes, and that still
            // appends an empty line.
            DataReceivedEventHandler read = (s, e) =>
            {
                lock (m_Output) m_Output.AppendLine(e.Data);
                if (e.Data != null && e.Data.StartsWith("Listening on")) listening.Set();
            };
            m_Host.OutputDataReceived += read;
            m_Host.ErrorDataReceived += read;
            m_Host.BeginOutputReadLine();
            m_Host.BeginErrorReadLine();
            // If the host does not announce that it is listening within 60 seconds, the test fails
            // and shows all output so far.
            Assert.True(listening.WaitOne(TimeSpan.FromSeconds(60)), m_Output.ToString());
        }

        /// <summary>
        /// Posts a page's form back with the given fields of its content (name=value) and its hidden fields, as a browser does:
        /// the page is got first, or with no path the last page posted is posted again.
        /// </summary>
        private Tuple<HttpStatusCode, string, string> Post(string path, params string[] fields)
        {
            // A null path reuses the last page and path instead of fetching the page again.
            string page = path == null ? m_LastPage : Get(path).Item3;
            path = path ?? m_LastPath;
            var values = new System.Collections.Generic.Dictionary<string, string>();
            // Matches hidden inputs with their attributes in any order, and HTML-decodes names and
            // values.
            foreach (Match hidden in Regex.Matches(page, "<input type=\"hidden\"[^>]*>"))
                values[WebUtility.HtmlDecode(Regex.Match(hidden.Value, "name=\"([^\"]*)\"").Groups[1].Value)] =
                    WebUtility.HtmlDecode(Regex.Match(hidden.Value, "value=\"([^\"]*)\"").Groups[1].Value);
            foreach (string field in fields)
            {
                int equals = field.IndexOf('=');
                // Each field must contain =. Names starting with __, such as __EVENTTARGET, are
                // kept as they are; all others get m_Field, and a given field overrides a hidden
                // one of the same name. For example, with m_Field set to
                // ctl00$MainPanePlaceHolder$, tbQuery=budget is posted as
                // ctl00$MainPanePlaceHolder$tbQuery=budget.
                values[(field.StartsWith("__") ? "" : m_Field) + field.Substring(0, equals)] = field.Substring(equals + 1);
            }
            var form = new StringBuilder();
            foreach (var value in values)
                form.Append(Uri.EscapeDataString(value.Key)).Append('=').Append(Uri.EscapeDataString(value.Value)).Append('&');
            // Passing a form body makes Get send a POST.
            var response = Get(path, form.ToString());
            m_LastPage = response.Item3;
            m_LastPath = path;
            return response;
        }

        private Tuple<HttpStatusCode, string, string> Get(string path, string form = null)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + m_Port + "/" + path);
            request.CookieContainer = m_Cookies;
            // Redirects are not followed, so tests can assert the Location header.
            request.AllowAutoRedirect = false;
            request.Timeout = 120000;
            if (form != null)
            {
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                using (var writer = new StreamWriter(request.GetRequestStream())) writer.Write(form);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return Tuple.Create(response.StatusCode, response.Headers["Location"], reader.ReadToEnd());
        }

        private static void Run(string file, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })) p.WaitForExit();
        }

        private static string FindRepo()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "RallaRen.sln"))) dir = dir.Parent;
            return dir.FullName.TrimEnd('/') + "/";
        }

        public void Dispose()
        {
            // Kills the host only if it is still running, then deletes the temporary folder and
            // everything in it.
            if (m_Host != null && !m_Host.HasExited) m_Host.Kill();
            Directory.Delete(m_Dir, true);
        }
    }
}
