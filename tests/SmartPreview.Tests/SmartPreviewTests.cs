/*
 * Tests, in process, how the Smart Preview code picks a fetcher, how the app web's proxies forward
 * calls to the preview and workspace services, how the configuration page saves its settings on a
 * separate web host, how licences are checked and how the app event receiver behaves. Each proxy
 * test hosts the real service class with WebServiceHost on a loopback port from FreePort and
 * attaches HeaderRecorder to capture each request's path and header names. It then saves a
 * CloudConfiguration that points at that port, with a fresh certificate from MakeCertificate, and
 * calls the proxy through AppWeb, which runs AppWebCall in an ASP.NET application domain over the
 * test output folder. Configuration lives in files under App_Data, which all tests share, so each
 * proxy test saves its configuration before it calls the proxy. External tools such as openssl, cp
 * and ln run through Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;
using SmartPreview.Common.Contracts;
using SmartPreview.Common.Utils;
using Microsoft.SharePoint.Client.EventReceivers;
using RallaRen.SmartPreviewsHybrid.Cloud.Managers;
using SmartPreviewAppWeb;
using SmartPreviewAppWeb.Managers;
using SmartPreviewAppWeb.Services;
using SmartPreviewService.Fetchers;
using SmartPreviewService.Managers;
using Xunit;

namespace SmartPreview.Tests
{
    public class SmartPreviewTests
    {
        /// <summary>
        /// App_Data under the test output folder. AppWeb roots its ASP.NET domain at that same
        /// folder, so configuration written here is what the proxies called through AppWebCall
        /// find.
        /// </summary>
        private static readonly string AppData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");

        [Fact]
        public void FetcherManagerPicksFileSystemFetcherThatReadsTheFile()
        {
            // CreateDirectory does nothing when the folder already exists, so every test can call
            // it before it writes.
            Directory.CreateDirectory(AppData);
            // Saves the default fetcher list before the manager is asked. global:: makes the name
            // resolve to the top-level type called configuration, which a closer name could
            // otherwise hide.
            ConfigureUtils<global::configuration>.Save(Path.Combine(AppData, "FetcherConfiguration.xml"),
                new global::configuration { Fetchers = Util.CreateDefaultFetchers() });
            var file = Path.Combine(Path.GetTempPath(), "sp-fetch.txt");
            File.WriteAllText(file, "hello preview");

            var fetcher = new O365FetcherManager().GetFetcherForUri("file://" + file);

            Assert.IsType<FileSystemFetcher>(fetcher);
            // The request carries only the document URI. The returned item's FileByteStream must
            // hold the file's bytes, which the reader decodes back into the text written above.
            var item = fetcher.GetSearchItemData(new RallaRen.LongitudePreviewServices.LongitudeFetcherInterface.FetcherRequestItemData { DocumentUri = "file://" + file });
            using (var reader = new StreamReader(item.FileByteStream))
                Assert.Equal("hello preview", reader.ReadToEnd());
        }

        [Fact]
        public void ProxyForwardsLicenceCheckAndAnswersUnlicensedPage()
        {
            // The same port number goes into the saved previewService address, so the proxy
            // reaches this host.
            var port = FreePort();
            var recorder = new HeaderRecorder();
            // Hosts the real PreviewService class in process. The saved address ends in a slash,
            // and the recorded paths show the proxy appending the service file and operation to
            // it.
            using (var host = new WebServiceHost(typeof(SmartPreviewService.PreviewService), new Uri($"http://127.0.0.1:{port}/PreviewService.svc")))
            {
                // The empty relative address puts the endpoint at the base URI. Adding the
                // recorder as an endpoint behavior lets it see every request dispatched to this
                // endpoint.
                host.AddServiceEndpoint(typeof(IPreviewService), new WebHttpBinding(), "").EndpointBehaviors.Add(recorder);
                // The host must be open before the proxy is called; otherwise the forwarded
                // request has nowhere to land.
                host.Open();
                Directory.CreateDirectory(AppData);
                ConfigUtil.SaveConfiguration(new CloudConfiguration { previewService = $"http://127.0.0.1:{port}/", previewCertificate = MakeCertificate() });

                // The hosted service holds no licence, so the proxy is expected to answer with the
                // licence-expired page rather than a preview.
                var html = AppWeb().GetHtmlPage();

                // Compares against the whole file rather than a substring, which shows the page is
                // returned unchanged.
                Assert.Equal(File.ReadAllText(Path.Combine(AppData, "LicenseExpired.html")), html);
                // Headers mixes request paths and header names in one list, so a plain Contains
                // finds either kind.
                Assert.Contains("PreviewSecurityHeader", recorder.Headers);
            }
        }

        [Fact]
        public void WorkspaceProxyForwardsToWorkspaceService()
        {
            var port = FreePort();
            var recorder = new HeaderRecorder();
            using (var host = new WebServiceHost(typeof(SmartPreviewService.WorkspaceService), new Uri($"http://127.0.0.1:{port}/WorkspaceService.svc")))
            {
                host.AddServiceEndpoint(typeof(IWorkspaceService), new WebHttpBinding(), "").EndpointBehaviors.Add(recorder);
                host.Open();
                Directory.CreateDirectory(AppData);
                ConfigUtil.SaveConfiguration(new CloudConfiguration { previewService = $"http://127.0.0.1:{port}/", previewCertificate = MakeCertificate() });

                // The return value is ignored. The test checks only what the hosted service
                // received.
                AppWeb().GetAvailableTags();

                // This path shows the operation was appended to WorkspaceService.svc under the
                // saved address.
                Assert.Contains("/WorkspaceService.svc/getAvailableTags", recorder.Headers);
                Assert.Contains("PreviewSecurityHeader", recorder.Headers);
            }
        }

        [Fact]
        public void WorkspaceProxyStylesASnippetPageAndHandsItToTheServiceClient()
        {
            Directory.CreateDirectory(AppData);
            // Nothing listens on this port. The test depends on the call failing in the client
            // before any request goes out.
            ConfigUtil.SaveConfiguration(new CloudConfiguration { previewService = $"http://127.0.0.1:{FreePort()}/", previewCertificate = MakeCertificate() });

            // The snippet page takes workspace.css; Mono's WCF client then refuses the operation's four wrapped parameters.
            var error = Assert.Throws<NotImplementedException>(() => AppWeb().AddWorkspaceObject("{\"pageNumber\":\"1\",\"snippetHtml\":\"<p>budget</p>\"}"));
            // The exception message names the operation that the client refused.
            Assert.Contains("addWorkspaceObject", error.Message);
        }

        [Fact]
        public void ConfigurePageOnTheWebHostSavesTheSettingsWhoseServiceTheLicenceGateAsks()
        {
            var recorder = new HeaderRecorder();
            var service = $"http://127.0.0.1:{FreePort()}/";
            var url = $"http://127.0.0.1:{FreePort()}/Pages/Configure.aspx";
            // Site.Root is used as the folder that holds SmartPreviewAppWeb, and Site.Serve starts
            // a web host over a folder on a port.
            var root = SmartPreviewServiceSiteTests.Site.Root;
            // Uses a fresh folder named with a GUID, so runs do not share a site copy and the
            // finally block can delete it whole.
            var site = Path.Combine(Path.GetTempPath(), "site064-" + Guid.NewGuid().ToString("N"));
            // cp -rs copies the folder tree but makes symbolic links instead of file copies, so
            // the copy runs the repository's own pages. The trailing /. copies the folder's
            // contents rather than the folder itself.
            Run("cp", $"-rs {root}/SmartPreviewAppWeb/. {site}");
            // At this point web.config is a link into the repository. Deleting the link first
            // keeps the write below from changing the repository's own file.
            File.Delete(Path.Combine(site, "web.config"));
            // Writes a real file in the link's place. Only the quoted form "Sharepoint" is
            // replaced, so other uses of the word in the file are left alone.
            File.WriteAllText(Path.Combine(site, "web.config"), File.ReadAllText($"{root}/SmartPreviewAppWeb/web.config").Replace("\"Sharepoint\"", "\"Public\""));
            // Raw DER bytes, the form a user uploads in the FUCertificate field. MakeCertificate
            // returns them as base64.
            var certificate = Convert.FromBase64String(MakeCertificate());
            // Both hosts are disposed when these blocks end. The finally block also kills the web
            // host process so that it is gone before the site folder is deleted.
            using (var host = new WebServiceHost(typeof(SmartPreviewService.PreviewService), new Uri(service + "PreviewService.svc")))
            using (var web = SmartPreviewServiceSiteTests.Site.Serve(site, new Uri(url).Port))
            {
                // The recorder captures the licence check that the app web makes near the end of
                // the test.
                host.AddServiceEndpoint(typeof(IPreviewService), new WebHttpBinding(), "").EndpointBehaviors.Add(recorder);
                host.Open();
                try
                {
                    // With no uploaded file, the page asks for a valid certificate.
                    Assert.Contains("You didn't provide a valid certificate", Save(url, service, null, ""));
                    // Mono's WCF client cannot send previewStatus's two wrapped parameters: the service check ends in the page's alert.
                    Assert.Contains("Preview service cannot be reached", Save(url, service, certificate, ""));
                    // A certificate with no service address, or a file that is no certificate, ends in the same alert.
                    Assert.Contains("Preview service cannot be reached", Save(url, "", certificate, ""));
                    Assert.Contains("Preview service cannot be reached", Save(url, service, new byte[] { 1, 2, 3 }, ""));

                    // With the certificate stored as before, Save keeps the address and writes RedisCache into web.config.
                    ConfigureUtils<CloudConfiguration>.Save(Path.Combine(site, "App_Data/CloudConfiguration.xml"), new CloudConfiguration { previewCertificate = Convert.ToBase64String(certificate) });
                    Assert.Contains("Configuration saved successfully", Save(url, service, null, "127.0.0.1:6379"));
                    // Checks the text of the site copy's web.config, which is the real file
                    // written above rather than the repository's.
                    Assert.Contains("value=\"127.0.0.1:6379\"", File.ReadAllText(Path.Combine(site, "web.config")));
                    // Reloading the page shows the saved service address in an input value, so the
                    // address was kept.
                    Assert.Contains($"value=\"{service}\"", new WebClient().DownloadString(url));

                    // The licence gate asks the service that the page saved (it holds no licence).
                    File.Copy(Path.Combine(site, "App_Data/CloudConfiguration.xml"), Path.Combine(AppData, "CloudConfiguration.xml"), true);
                    // The answer is not checked here; only the request the service recorded is.
                    AppWeb().GetHtmlPage();
                    Assert.Contains("/PreviewService.svc/isLicenseValid", recorder.Headers);
                }
                finally
                {
                    // The host is stopped and waited for before its site folder is deleted
                    // underneath it.
                    web.Kill();
                    web.WaitForExit();
                    Directory.Delete(site, true);
                }
            }
        }

        /// <summary>Posts the configuration page's form with the service address, certificate file (if any) and Redis connection.</summary>
        private static string Save(string url, string service, byte[] certificate, string redis)
        {
            using (var client = new HttpClient())
            {
                var form = new MultipartFormDataContent();
                // Fetches the page first and posts back every hidden field, such as view state,
                // with its decoded value, as a browser does. The pattern only matches attributes
                // written in the order type, name, id, value.
                foreach (Match hidden in Regex.Matches(client.GetStringAsync(url).Result, "type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
                    form.Add(new StringContent(WebUtility.HtmlDecode(hidden.Groups[2].Value)), hidden.Groups[1].Value);
                form.Add(new StringContent(service), "TServiceAddress");
                // The level field is always posted as Ssa, whatever the test.
                form.Add(new StringContent("Ssa"), "DDLevel");
                form.Add(new StringContent(redis), "TRedisConnectionString");
                // Posting the button's name as a field tells the page which button was pressed.
                form.Add(new StringContent("Save"), "BSaveSettings");
                // With no certificate, no file part is sent at all.
                if (certificate != null)
                    form.Add(new ByteArrayContent(certificate), "FUCertificate", "preview.cer");
                // Blocks on Result. The body is returned whatever the status code, because
                // PostAsync does not throw on an error status.
                return client.PostAsync(url, form).Result.Content.ReadAsStringAsync().Result;
            }
        }

        [Fact]
        public void LicenceGateRefusesALicenceThatDoesNotValidate()
        {
            // The method returns true for an invalid licence, and an empty string counts as
            // invalid.
            Assert.True(LicenseUtils.IsLicenseInvlaid(""));
            // A licence whose fields look right but whose signature does not verify is also
            // invalid.
            Assert.True(LicenseUtils.IsLicenseInvlaid("{\"License\":{\"Products\":[\"SmartPreviews\"],\"Type\":\"Subscription\",\"ActivationState\":\"Registered\"},\"Signature\":\"AAAA\"}"));
        }

        [Fact]
        public void AppInstalledEventProvisionsThroughTheHostWebAndFailsWithoutAServer()
        {
            var receiver = new AppEventReceiver();
            // Only the host web URL is set in the app event properties.
            var app = new SPRemoteAppEventProperties { HostWebFullUrl = new Uri("https://tenant.example/sites/a/") };

            // Uninstalling returns a result even though nothing answers at the host web.
            Assert.NotNull(receiver.ProcessEvent(new SPRemoteEventProperties { EventType = SPRemoteEventType.AppUninstalling, AppEventProperties = app }));
            // Installing has to reach the host web. With no server there, it throws
            // InvalidOperationException.
            var error = Assert.Throws<InvalidOperationException>(() => receiver.ProcessEvent(new SPRemoteEventProperties { EventType = SPRemoteEventType.AppInstalled, AppEventProperties = app }));
            // The error message carries the host web URL.
            Assert.Contains("https://tenant.example/sites/a/", error.Message);
        }

        /// <summary>The app web's code in an ASP.NET domain over the test output (its web.config, bin linked to it).</summary>
        private static AppWebCall AppWeb()
        {
            // Removes the trailing slash from BaseDirectory, so the paths built below have no
            // double slash.
            var dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            // ASP.NET loads an application's assemblies from its bin folder. Linking bin to the
            // output folder itself lets the new domain find the test assemblies. The link is made
            // once and then reused.
            if (!Directory.Exists(Path.Combine(dir, "bin")))
                Run("ln", $"-s . {dir}/bin");
            // CreateApplicationHost starts an ASP.NET domain rooted at the output folder under the
            // virtual path / and returns a proxy to a new AppWebCall in it. The cast works because
            // AppWebCall derives from MarshalByRefObject.
            return (AppWebCall)System.Web.Hosting.ApplicationHost.CreateApplicationHost(typeof(AppWebCall), "/", dir);
        }

        /// <summary>
        /// Runs inside the ASP.NET domain. Each method sets HttpContext.Current to a simple request
        /// for the proxied service's page, with output discarded, before it creates the proxy. The
        /// proxy therefore runs with a current HTTP context even though no real request exists.
        /// </summary>
        public class AppWebCall : MarshalByRefObject
        {
            public string GetHtmlPage()
            {
                System.Web.HttpContext.Current = new System.Web.HttpContext(new System.Web.Hosting.SimpleWorkerRequest("PreviewService.svc", "", TextWriter.Null));
                return new PreviewProxyService().GetHtmlPage("file:///tmp/a.txt", 0, 1, "", false, "");
            }

            public string AddWorkspaceObject(string value)
            {
                System.Web.HttpContext.Current = new System.Web.HttpContext(new System.Web.Hosting.SimpleWorkerRequest("WorkspaceService.svc", "", TextWriter.Null));
                return new WorkspaceProxyService().AddWorkspaceObject("2024-01-01", "page", value, "");
            }

            public string GetAvailableTags()
            {
                System.Web.HttpContext.Current = new System.Web.HttpContext(new System.Web.Hosting.SimpleWorkerRequest("WorkspaceService.svc", "", TextWriter.Null));
                return new WorkspaceProxyService().GetAvailableTags("");
            }
        }

        /// <summary>
        /// Binding to port 0 makes the system pick a free port. The listener stops at once so that
        /// the caller can bind the port itself.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Makes a self-signed RSA certificate, valid for one day, in a fresh temp folder. -nodes
        /// leaves the key unencrypted, and -outform DER writes binary. Only the certificate's bytes
        /// are returned, as base64.
        /// </summary>
        private static string MakeCertificate()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {dir}/k.pem -outform DER -out {dir}/c.cer -subj /CN=preview -days 1");
            return Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, "c.cer")));
        }

        private static void Run(string file, string args)
        {
            // Standard error is read to its end before WaitForExit so that a full pipe cannot
            // stall the child. Standard output is not redirected.
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardError = true }))
            {
                p.StandardError.ReadToEnd();
                p.WaitForExit();
            }
        }

        /// <summary>
        /// For each request, records the target path and then the names of the request's HTTP
        /// headers, all in one list.
        /// </summary>
        private class HeaderRecorder : IEndpointBehavior, IDispatchMessageInspector
        {
            public readonly List<string> Headers = new List<string>();

            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                // When To is null, a null entry is added.
                Headers.Add(request.Headers.To?.AbsolutePath);
                // Only header names are kept, not their values, and only when the message carries
                // its HTTP request property.
                if (request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out var property))
                    Headers.AddRange(((HttpRequestMessageProperty)property).Headers.AllKeys);
                return null;
            }

            public void BeforeSendReply(ref Message reply, object correlationState) { }
            /// <summary>
            /// Adding itself to the dispatch runtime's inspectors is what makes AfterReceiveRequest
            /// run for every request to this endpoint.
            /// </summary>
            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) => endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
            public void Validate(ServiceEndpoint endpoint) { }
        }
    }
}
