using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web.Script.Serialization;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using RallaRen.DocumentPreview.WebServices.DTO;
using RallaRen.DocumentPreview.WebServices.DTO.ResearchNotebook;
using RallaRen.DocumentViewer.Service;
using RallaRen.LongitudePreviewServices.Common;
using RallaRen.LongitudePreviewServices.Common.Contracts;
using RallaRen.LongitudePreviewServices.Logger.ServiceLocation;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using RallaRen.LongitudePreviewServices.LongitudeFileSystemFetcher;
using RallaRen.LongitudePreviewServices.LongitudeService;
using RallaRen.LongitudePreviewServices.LongitudeServiceClient;
using RallaRen.PreviewConsumption.Common;
using RallaRen.PreviewConsumption.Processing;
using Tests.Shared;
using Xunit;
using AsmxViewerService = RallaRen.Longitude.DocumentPreviewWebService.DocumentViewerService;
using DocumentLibraryPluginSettings = RallaRen.Longitude.DocumentPreviewWebService.DocumentLibraryPluginSettings;

namespace PreviewServices.Tests
{
    public class ServiceClientTests : IClassFixture<SqlServerStandIn>
    {
        private const string Text = "The quarterly budget was approved.";
        private readonly SqlServerStandIn m_Sql;

        public ServiceClientTests(SqlServerStandIn sql) => m_Sql = sql;

        /// <summary>
        /// The site's domain, configured by its web.config, with a document whose preview is stored in the preview database,
        /// and the Smart Previews service application serving in a domain of its own.
        /// </summary>
        private AppDomain SiteDomain(string webConfig, out AppDomain serviceApplication)
        {
            var preview = new StoredPreview(m_Sql.DataSource, Text);
            serviceApplication = ServiceApplicationDomain(preview.Configuration);
            var domain = AppDomain.CreateDomain(webConfig, null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, webConfig)
            });
            domain.SetData("uri", preview.DocumentUri);
            domain.SetData("previewId", preview.PreviewId);
            domain.SetData("address", serviceApplication.GetData("address"));
            domain.DoCallBack(AddTheFarmsProxy);
            return domain;
        }

        /// <summary>
        /// The service application (RallaRen.LongitudePreviewServices.LongitudeService) as in its IIS site, whose web.config is the one of its setup folder
        /// (hive/WebServices/ZaltatecCache): Mono reads that file only in an ASP.NET-hosted domain. The farm's Smart Previews
        /// service holds the application, with the configuration database as its setting; a WCF ServiceHost serves it on 127.0.0.1.
        /// </summary>
        private static AppDomain ServiceApplicationDomain(string configurationDatabase)
        {
            string site = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hive", "WebServices", "ZaltatecCache");
            var domain = AppDomain.CreateDomain("ZaltatecCache", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = Path.Combine(site, "web.config")
            });
            domain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
            domain.SetData(".appPath", site + Path.DirectorySeparatorChar);
            domain.SetData(".appVPath", "/");
            domain.SetData("configuration", configurationDatabase);
            domain.DoCallBack(HostServiceApplication);
            return domain;
        }

        private static ServiceHost s_ServiceApplicationHost;

        private static void HostServiceApplication()
        {
            var service = new LongitudePreviewService(SPFarm.Local);
            service.Update();
            var context = new SPServiceProvisioningContext(new SPIisWebServiceApplicationPool("SharePoint Web Services Default"));
            var application = (LongitudePreviewServiceApplication)service.CreateApplication("Smart Previews Service Application", typeof(LongitudePreviewServiceApplication), context);
            // The settings the installer stores: no on-demand preview generation service, and the configuration database.
            application.Settings["PreviewServiceUrl"] = "";
            application.Settings["DatabaseConnectionString"] = (string)AppDomain.CurrentDomain.GetData("configuration");

            var address = new Uri(FreeAddress() + "/SmartPreviewsService.svc");
            // As the application's host factory makes it for its .svc, with SharePoint's claims authentication (Mono's
            // ServiceHostFactory.CreateServiceHost(string, Uri[]), which that factory calls first, is not implemented).
            s_ServiceApplicationHost = new ServiceHost(typeof(LongitudePreviewServiceApplication), address);
            SPServiceHostOperations.Configure(s_ServiceApplicationHost, SPServiceAuthenticationMode.Claims);
            s_ServiceApplicationHost.AddServiceEndpoint(typeof(ILongitudePreviewServiceApplication), new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, "");
            s_ServiceApplicationHost.Open();
            AppDomain.CurrentDomain.SetData("address", address.AbsoluteUri);
        }

        /// <summary>The farm's proxy of the service application, in the default proxy group, as the installer makes it.</summary>
        private static void AddTheFarmsProxy()
        {
            var serviceProxy = new LongitudePreviewServiceProxy(SPFarm.Local);
            serviceProxy.Update();
            var proxy = new LongitudePreviewServiceApplicationProxy("Smart Previews Service Application", serviceProxy, new Uri((string)AppDomain.CurrentDomain.GetData("address")));
            proxy.Update();
            SPServiceApplicationProxyGroup.Default.Add(proxy);
        }

        [Fact]
        public void ViewerWebMethodsAnswerThroughTheServiceApplicationClient()
        {
            var domain = SiteDomain("DocumentViewerService.web.config", out var serviceApplication);
            try
            {
                domain.DoCallBack(CallViewerService);
                // The application's container loaded from its setup folder's web.config, read the user-profile database's
                // connection string from the configuration database, and found the stored container in the preview database.
                Assert.Equal("True", domain.GetData("success"));
                Assert.Equal("1 page, the stored version", domain.GetData("document"));
                // the site's plug-in settings service resolves its viewer property handler from the same web.config
                Assert.Equal("de-DE", domain.GetData("culture"));
            }
            finally
            {
                // The domains stay loaded: under Mono, unloading a domain that used HTTP makes a later HttpListener abort the process.
                serviceApplication.DoCallBack(() => s_ServiceApplicationHost.Close());
            }
        }

        private static void CallViewerService()
        {
            var answer = new AsmxViewerService().DownloadDocument((string)AppDomain.CurrentDomain.GetData("uri"), new string[0], new PreviewVersionData());
            AppDomain.CurrentDomain.SetData("success", answer.ErrorData.IsSuccess + answer.ErrorData.ErrorId);
            var document = answer.ResultData?.ChildDocuments.Single();
            AppDomain.CurrentDomain.SetData("document", $"{document?.PageCount} page, " +
                (answer.ResultData?.PreviewVersion.VersionId == (int)AppDomain.CurrentDomain.GetData("previewId") ? "the stored version" : "another version"));
            AppDomain.CurrentDomain.SetData("culture", new DocumentLibraryPluginSettings().GetCultureNameFromLcid(1031));
        }

        [Fact]
        public void ViewerWebMethodsGiveBackTheTagsOfAResearchNotebookPage()
        {
            var domain = SiteDomain("DocumentViewerService.web.config", out var serviceApplication);
            try
            {
                domain.DoCallBack(TagNotebookPage);
                Assert.Equal("budget", domain.GetData("tags"));
            }
            finally
            {
                serviceApplication.DoCallBack(() => s_ServiceApplicationHost.Close());
            }
        }

        private static void TagNotebookPage()
        {
            var viewer = new AsmxViewerService();
            var page = viewer.AddPageToResearchNotebook(new NotebookPageKeyData
            {
                DocumentUri = (string)AppDomain.CurrentDomain.GetData("uri"),
                PageNumber = 1
            }).ResultData.ID;
            viewer.AddTagsToResearchNotebook(page, "budget");
            var answer = viewer.GetTagsOfResearchNotebook(page);
            AppDomain.CurrentDomain.SetData("tags", answer.ErrorData.IsSuccess ? answer.ResultData : answer.ErrorData.ErrorId);
        }

        [Fact]
        public void ViewerAndWorkspaceServicesAnswerFromThePreviewDatabase()
        {
            var domain = SiteDomain("DocumentViewer.web.config", out var serviceApplication);
            try
            {
                domain.DoCallBack(CallViewerAndWorkspaceServices);
                var serializer = new JavaScriptSerializer();
                Assert.Contains("\"PageCount\":1", serializer.Deserialize<string>((string)domain.GetData("profile")));
                Assert.Contains("budget", (string)domain.GetData("page"));
                var page = new WorkspacePageValue(serializer.Deserialize<WorkspaceObject[]>(serializer.Deserialize<string>((string)domain.GetData("workspace"))).Single().value);
                Assert.Equal(new[] { (string)domain.GetData("uri"), "1", "1" }, new[] { page.documentPath, page.docIndex, page.pageNumber });
            }
            finally
            {
                serviceApplication.DoCallBack(() => s_ServiceApplicationHost.Close());
            }
        }

        /// <summary>
        /// The viewer's profile and page, and the workspace list, over HTTP as a browser calls them; adding to the workspace
        /// takes three wrapped JSON parameters, which Mono's WCF does not read, so that call goes through the service class.
        /// </summary>
        private static void CallViewerAndWorkspaceServices()
        {
            string uri = (string)AppDomain.CurrentDomain.GetData("uri");
            string address = FreeAddress();
            var viewer = new WebServiceHost(typeof(DocumentViewerService), new Uri(address + "/DocumentViewerService.svc"));
            var workspace = new WebServiceHost(typeof(WorkspaceService), new Uri(address + "/WorkspaceService.svc"));
            viewer.Open();
            workspace.Open();
            try
            {
                var client = new WebClient();
                string document = "&documentPath=" + Uri.EscapeDataString(uri) + "&docIndex=1";
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                AppDomain.CurrentDomain.SetData("profile", client.UploadString(address + "/DocumentViewerService.svc/documentProfile/?callback=" + document +
                    "&pageIndex=1&startDocType=0&startPageType=2&keepStopwords=false", "{\"searchTerm\":\"[\\\"budget\\\"]\"}"));
                // The page as the viewer's preview provider downloads it (pageHtml renders it through 042, which needs WPF).
                AppDomain.CurrentDomain.SetData("page", PreviewConsumptionManager.GetIPreview(uri, 1).GetPageText(0));

                new WorkspaceService().AddWorkspaceObject("", "Page", new WorkspacePageValue(uri, "1", "Budget", "1", null, null, null).GetSerializedValue());
                AppDomain.CurrentDomain.SetData("workspace", new WebClient().DownloadString(address + "/WorkspaceService.svc/workspaceObjects/?searchTerm="));
            }
            finally
            {
                viewer.Close();
                workspace.Close();
            }
        }

        [Fact]
        public void WorkspaceExportsItsObjectsIntoTheExcelTemplate()
        {
            var domain = SiteDomain("DocumentViewer.web.config", out var serviceApplication);
            try
            {
                // the template is read through the farm's fetcher for file:// addresses, as the Smart Previews feature registers it
                serviceApplication.DoCallBack(() => SharePointServiceLocator.GetCurrent().GetInstance<ILongitudeServiceLocatorConfig>().RegisterTypeMapping<Fetcher, FileSystemFetcher>("file://*"));
                domain.DoCallBack(ExportWorkspaceToExcel);
                string uri = (string)domain.GetData("uri");
                using (var workbook = SpreadsheetDocument.Open(new MemoryStream((byte[])domain.GetData("xlsx")), false))
                {
                    var rows = workbook.WorkbookPart.WorksheetParts.Last().Worksheet.GetFirstChild<SheetData>().Elements<Row>().Select(r => r.InnerText).ToList();
                    Assert.StartsWith("Document URIFile NamePage Number", rows[2]);
                    Assert.StartsWith(uri + "Budget1", rows[3]);
                    Assert.StartsWith(uri + "BudgetFull Document", rows[4]);
                }
            }
            finally
            {
                serviceApplication.DoCallBack(() => s_ServiceApplicationHost.Close());
            }
        }

        /// <summary>A page and the whole document in the workspace, exported as the workspace service exports them, with the web part's template.</summary>
        private static void ExportWorkspaceToExcel()
        {
            string uri = (string)AppDomain.CurrentDomain.GetData("uri");
            var workspace = new WorkspaceService();
            workspace.AddWorkspaceObject("", "Page", new WorkspacePageValue(uri, "1", "Budget", "1", null, null, null).GetSerializedValue());
            workspace.AddWorkspaceObject("", "Page", new WorkspacePageValue(uri, "1", "Budget", "-1", null, null, null).GetSerializedValue());
            var items = PreviewConsumptionManager.GetWorkspaceObjects("").Select(o => new ExcelExportableWorkspaceObject(int.Parse(o.order), new Dictionary<string, string>())).ToArray();
            AppDomain.CurrentDomain.SetData("xlsx", PreviewConsumptionManager.ExportToExcel("/WebServices/ZaltatecCache/Resources/ExportTemplate.xlsx", items));
        }

        private static string FreeAddress()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port;
        }

        [Fact]
        public void ClientRefusesWhenTheFarmHasNoPreviewServiceProxy()
        {
            Assert.Throws<InvalidOperationException>(() => new LongitudePreviewServiceClient().GetReviews("file:///tmp/report.txt"));
        }
    }
}
