/*
 * Tests the installer and cleanup calls behind the PowerShell cmdlets on the shared farm. The
 * first test installs the service, creates an application with its proxy, finds it by name and
 * removes everything. The second checks that creating an application twice under the same name
 * leaves one online application and one proxy. Each test deploys the solution first and ends by
 * removing the service and its dependents, so later tests start without them.
 */
using System.Linq;
using Microsoft.SharePoint.Administration;
using RallaRen.LongitudePreviewServices.LongitudeService;
using RallaRen.LongitudePreviewServices.LongitudeService.Admin;
using RallaRen.LongitudePreviewServices.LongitudeService.Utilities;
using Xunit;

namespace SharePoint.Tests
{
    public class PreviewServiceInstallTests
    {
        /// <summary>What Install-LongitudePreviewService, Add-LongitudePreviewServiceApplication and Uninstall-LongitudePreviewService run.</summary>
        [Fact]
        public void CmdletCodeInstallsServiceAndApplicationWithProxyThenUninstallsAll()
        {
            SPFarm.Local.Solutions.Add("SmartPreviews_AS.wsp").DeployLocal(true, true);

            LongitudePreviewServiceInstaller.InstallLongitudePreviewService(true);
            var app = LongitudePreviewServiceInstaller.CreateLongitudePreviewServiceApplicationAndProxy(
                new SPIisWebServiceApplicationPool("SmartPreviewsPool"), "Previews", true, true);

            // After install, the service instance on the local server is online.
            var instance = SPServer.Local.ServiceInstances.GetValue<LongitudePreviewServiceInstance>(LongitudePreviewServiceInstance.DefaultName);
            Assert.Equal(SPObjectStatus.Online, instance.Status);
            // The lookup ignores case: "previews" finds the application created as "Previews".
            Assert.Same(app, LongitudePreviewServiceAdminHelper.GetLongitudePreviewServiceApplicationByName("previews"));
            // The pool's name is kept in the application's settings.
            Assert.Equal("SmartPreviewsPool", app.Settings["ApplicationPoolName"]);
            // The new proxy has become the default one.
            Assert.Equal("Previews", ServiceHelper.GetDefaultServiceApplicationProxy().Name);

            ServiceHelper.RemoveLongitudePreviewServiceAndAllDependentObjects();
            // Removal takes away both the service and its local instance.
            Assert.Null(LongitudePreviewService.Local);
            Assert.Null(SPServer.Local.ServiceInstances.GetValue<LongitudePreviewServiceInstance>(LongitudePreviewServiceInstance.DefaultName));
        }

        /// <summary>Add-LongitudePreviewServiceApplication -RemoveExisting run twice with the same name.</summary>
        [Fact]
        public void ReplacingAnApplicationProvisionsTheNewOneAndReplacesItsProxy()
        {
            SPFarm.Local.Solutions.Add("SmartPreviews_AS.wsp").DeployLocal(true, true);
            LongitudePreviewServiceInstaller.InstallLongitudePreviewService(true);
            var pool = new SPIisWebServiceApplicationPool("SmartPreviewsPool");

            LongitudePreviewServiceInstaller.CreateLongitudePreviewServiceApplicationAndProxy(pool, "Replaced", true, false);
            // The second call with the same name replaces the first.
            var app = LongitudePreviewServiceInstaller.CreateLongitudePreviewServiceApplicationAndProxy(pool, "Replaced", true, false);

            Assert.Equal(SPObjectStatus.Online, app.Status);
            // Proxies are counted across every service proxy in the farm, so a leftover proxy from
            // the first call would fail this.
            Assert.Single(SPFarm.Local.ServiceProxies.SelectMany(p => p.ApplicationProxies).Where(p => p.Name == "Replaced"));
            ServiceHelper.RemoveLongitudePreviewServiceAndAllDependentObjects();
        }
    }
}
