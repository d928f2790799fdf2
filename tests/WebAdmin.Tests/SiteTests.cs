using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace WebAdmin.Tests
{
    /// <summary>
    /// Serves each site with the stand-in host. The Longitude server settings come from a registry
    /// and install folder made here: a server not yet connected to a farm (no configuration database).
    /// </summary>
    public class SiteTests : IDisposable
    {
        private static readonly string Repo = FindRepo();
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "webadmin-" + Guid.NewGuid().ToString("N"));
        private readonly StringBuilder m_Output = new StringBuilder();
        private Process m_Host;
        private int m_Port;

        public SiteTests()
        {
            string key = Path.Combine(m_Dir, "reg/LocalMachine/software/rennetec rallaren/smart previews import server");
            Directory.CreateDirectory(key);
            Directory.CreateDirectory(Path.Combine(m_Dir, "Install/Conf"));
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values><value name=\"Install\" type=\"string\">" + Path.Combine(m_Dir, "Install") + "</value></values>");
            File.WriteAllText(Path.Combine(m_Dir, "Install/Conf/Configuration.xml"),
                "<Configuration xmlns=\"http://www.RallaRen.net/Longitude/Schemas/Configuration.xsd/V2.5\">\n" +
                "<Database><ConnectionString /></Database>\n</Configuration>");
        }

        [Fact]
        public void WebAdminServesPagesControllerAndServices()
        {
            // Windows authentication: every request runs as the host's own account, which the security manager lets in.
            Start(Path.Combine(Repo, "033_RallaRen"));

            Assert.Equal("/Administration.aspx", Get("Default.aspx").Item2);
            // Not connected to a farm: the precondition sends the user to database management.
            Assert.Equal("/ConfigurationDatabaseManagement.aspx", Get("Administration.aspx").Item2);
            Assert.Contains("Database Management", Get("ConfigurationDatabaseManagement.aspx").Item3);
            Assert.Contains("Test rule", Get("Home/CreateImportRule").Item3);
            Assert.Contains("<boolean xmlns=\"http://tempuri.org/\">true</boolean>", Get("OCRService.asmx/GetStatus", "extension=pdf").Item3);
        }

        [Fact]
        public void WebAdminSendsARefusedRequestToAccessDenied()
        {
            // The same site without Windows authentication: the request has no user, and the security manager refuses it.
            string site = Path.Combine(m_Dir, "site");
            Directory.CreateDirectory(site);
            Run("bash", "-c \"ln -s '" + Repo + "033_RallaRen'/* '" + site + "'/ && rm '" + site + "/web.config'\"");
            File.WriteAllText(Path.Combine(site, "web.config"), File.ReadAllText(Path.Combine(Repo, "033_RallaRen/web.config"))
                .Replace("<authentication mode=\"Windows\" />", "<authentication mode=\"None\" />"));
            Start(site);

            Assert.Equal("/AccessDenied.aspx", Get("Default.aspx").Item2);
            var denied = Get("AccessDenied.aspx");
            Assert.Equal(HttpStatusCode.OK, denied.Item1);
            Assert.Contains("Access denied", denied.Item3);
        }

        [Fact]
        public void ZaltatecRankPagesAskTheKeyConceptsService()
        {
            Start(Path.Combine(Repo, "029_RallaRenLongitudeZaltatecRank"));

            var response = Get("Links.aspx?s=4&e=9");
            Assert.Equal(HttpStatusCode.OK, response.Item1);
            // No database here: the page logs the repository's failure and writes nothing.
            Assert.Equal("", response.Item3);
            Assert.Equal(HttpStatusCode.OK, Get("Default.aspx").Item1);
            Thread.Sleep(500);
            lock (m_Output)
                Assert.Contains("KeyConceptsRepository.GetKeyConceptDocumentUrls", m_Output.ToString());
        }

        private void Start(string root)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            m_Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var info = new ProcessStartInfo("mono", "'" + Repo + "stubs/WebHost/bin/Debug/net48/WebHost.exe' --root '" + root + "' --port " + m_Port)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(m_Dir, "reg");
            var listening = new ManualResetEvent(false);
            m_Host = Process.Start(info);
            DataReceivedEventHandler read = (s, e) =>
            {
                lock (m_Output) m_Output.AppendLine(e.Data);
                if (e.Data != null && e.Data.StartsWith("Listening on")) listening.Set();
            };
            m_Host.OutputDataReceived += read;
            m_Host.ErrorDataReceived += read;
            m_Host.BeginOutputReadLine();
            m_Host.BeginErrorReadLine();
            Assert.True(listening.WaitOne(TimeSpan.FromSeconds(60)), m_Output.ToString());
        }

        private Tuple<HttpStatusCode, string, string> Get(string path, string form = null)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + m_Port + "/" + path);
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
            if (m_Host != null && !m_Host.HasExited) m_Host.Kill();
            Directory.Delete(m_Dir, true);
        }
    }
}
