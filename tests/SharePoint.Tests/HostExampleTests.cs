using System;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using RallaRen.LongitudePreviewServices.DocumentPreview;
using RallaRen.LongitudePreviewServices.Logger.ServiceLocation;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using RallaRen.LongitudePreviewServices.LongitudeFileSystemFetcher;
using RallaRen.LongitudePreviewServices.LongitudeService;
using RallaRen.LongitudePreviewServices.LongitudeService.Admin;
using RallaRen.LongitudePreviewServices.LongitudeService.Features.LongitudePreview;
using RallaRen.LongitudePreviewServices.LongitudeService.Features.Workspace;
using RallaRen.LongitudePreviewServices.LongitudeService.Utilities;
using Xunit;

namespace SharePoint.Tests
{
    /// <summary>The README's example: the host's part, on the SharePoint stand-in.</summary>
    public class HostExampleTests
    {
        [Fact]
        public void FeaturesInstallTheServiceAndRegisterTheFetcherThatReadsAFileDocument()
        {
            SharePointServiceLocator.GetCurrent().GetInstance<ILongitudeServiceLocatorConfig>().RemoveTypeMapping<Fetcher>("file://*");
            // The versioned TEMPLATE/Layouts folder for the viewer scripts is created so it exists
            // before the solution is deployed.
            Directory.CreateDirectory(Path.Combine(SPUtility.GetVersionedGenericSetupPath("TEMPLATE", 15), "Layouts", "RallaRen.Longitude.WebPartsSps2013", "5.0.0.0__27b9aebdaffcdfdf", "HTMLViewer", "src", "js"));
            SPFarm.Local.Solutions.Add("SmartPreviews_AS.wsp").DeployLocal(true, true);
            var webApp = new SPWebApplication();
            SPWebService.ContentService.WebApplications.Add(webApp);
            var site = webApp.Sites.Add("http://host/sites/search");
            // Each feature id is its receiver type's GUID, so adding a feature by typeof(...).GUID
            // activates that receiver.
            foreach (var receiver in new[] { typeof(LongitudePreviewEventReceiver), typeof(WorkspaceEventReceiver) })
                SPFarm.Local.FeatureDefinitions.Add(new SPFeatureDefinition { Id = receiver.GUID, ReceiverClass = receiver.FullName, ReceiverAssembly = receiver.Assembly.FullName });

            webApp.Features.Add(typeof(LongitudePreviewEventReceiver).GUID);
            site.Features.Add(typeof(WorkspaceEventReceiver).GUID);
            // With no name given, the application is looked up below under "Smart Previews Service
            // Application".
            LongitudePreviewServiceInstaller.CreateLongitudePreviewServiceApplicationAndProxy(new SPIisWebServiceApplicationPool("SmartPreviewsPool"), null, true, true);
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, "preview me");
            // The test itself registers no mapping, so this fetcher must come from the activated
            // features.
            var fetcher = new SPFetcherManager().GetFetcherForUri("file://" + path);
            var response = fetcher.GetSearchItemData(new FetcherRequestItemData { DocumentUri = "file://" + path, SearchUri = "file://" + path });

            Assert.NotNull(LongitudePreviewService.Local.Applications.GetValue<LongitudePreviewServiceApplication>("Smart Previews Service Application"));
            Assert.IsType<FileSystemFetcher>(fetcher);
            using (var reader = new StreamReader(response.FileByteStream))
                Assert.Equal("preview me", reader.ReadToEnd());
            // The farm is shared by every test of this run.
            ServiceHelper.RemoveLongitudePreviewServiceAndAllDependentObjects();
        }
    }
}
