using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Microsoft.SharePoint.Administration;
using RallaRen.Longitude.DocumentPreviewWebService;
using RallaRen.LongitudePreviewServices.Common;
using RallaRen.LongitudePreviewServices.Common.Contracts;
using RallaRen.LongitudePreviewServices.LongitudeService;
using RallaRen.LongitudePreviewServices.LongitudeServiceClient;
using Xunit;

namespace PreviewServices.Tests
{
    public class ServiceClientTests
    {
        [Fact]
        public void ViewerWebMethodsAnswerThroughTheServiceApplicationClient()
        {
            // The asmx builds its Unity container from its own web.config, so it runs in a domain that loads that file.
            var domain = AppDomain.CreateDomain("asmx", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DocumentViewerService.web.config")
            });
            // The application opens the web.config of its setup folder (hive/WebServices/ZaltatecCache) as a mapped
            // web configuration, which Mono reads only in an ASP.NET-hosted domain (as the .svc runs in production).
            domain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
            try
            {
                domain.DoCallBack(CallViewerServiceOverTheFarmsProxy);
                // The application's fault came back over the channel and the asmx answers with its own error data: its
                // container loaded from the setup folder's web.config and stopped in a constructor, where the user-profile
                // database's connection string is read from the SQL Server configuration database (not running here).
                Assert.Equal("False", domain.GetData("success"));
                Assert.Contains("The Smart Previews service failed: Unity.ResolutionFailedException: Resolution failed with error: Exception has been thrown by the target of an invocation",
                    (string)domain.GetData("error"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void CallViewerServiceOverTheFarmsProxy()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/SmartPreviewsService.svc");
            listener.Stop();
            var host = new ServiceHost(typeof(LongitudePreviewServiceApplication), address);
            host.AddServiceEndpoint(typeof(ILongitudePreviewServiceApplication), new BasicHttpBinding(), "");
            host.Open();
            try
            {
                // The farm's service and application; the configuration database is the application's setting.
                var service = new LongitudePreviewService(SPFarm.Local);
                service.Update();
                var context = new SPServiceProvisioningContext(new SPIisWebServiceApplicationPool("SharePoint Web Services Default"));
                var application = (LongitudePreviewServiceApplication)service.CreateApplication("Smart Previews Service Application", typeof(LongitudePreviewServiceApplication), context);
                application.Settings["DatabaseConnectionString"] = "Data Source=127.0.0.1;Initial Catalog=SmartPreviews;Integrated Security=True;Connect Timeout=2";

                var serviceProxy = new LongitudePreviewServiceProxy(SPFarm.Local);
                serviceProxy.Update();
                var proxy = new LongitudePreviewServiceApplicationProxy("Smart Previews Service Application", serviceProxy, address);
                proxy.Update();
                SPServiceApplicationProxyGroup.Default.Add(proxy);

                var answer = new DocumentViewerService().DownloadDocument("file:///tmp/report.txt", new string[0], null);
                AppDomain.CurrentDomain.SetData("success", answer.ErrorData.IsSuccess.ToString());
                AppDomain.CurrentDomain.SetData("error", answer.ErrorData.ErrorId);
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void ClientRefusesWhenTheFarmHasNoPreviewServiceProxy()
        {
            Assert.Throws<InvalidOperationException>(() => new LongitudePreviewServiceClient().GetReviews("file:///tmp/report.txt"));
        }
    }
}
