/*
 * Installs the farm-level preview service, creates its service instances on each server, and
 * creates service applications together with their proxies. InstallLongitudePreviewService must
 * run on an application server. If the service already exists, it either refuses or, when forced,
 * tears the service down and recreates it. The application path runs in a fixed order: the service
 * must exist before an application, and an application must exist before its proxy, because the
 * proxy takes the application's name and Uri. Each create step tries to undo what it built when a
 * later step fails, and reports failures as exceptions whose messages include the inner message.
 */
using System;
using System.IO;
using System.Linq;
using RallaRen.LongitudePreviewServices.Common;
using RallaRen.LongitudePreviewServices.LongitudeService.AdminCommon;
using RallaRen.LongitudePreviewServices.LongitudeService.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace RallaRen.LongitudePreviewServices.LongitudeService.Admin
{
    internal static class LongitudePreviewServiceInstaller
    {
        /// <summary>
        /// Try to install the Smart Previews service
        /// </summary>
        /// <param name="overwriteOldInstallation">If true, overwrite any old install, otherwise fail if already installed</param>
        /// <returns>True if the installation succeeded</returns>
        public static bool TryInstallLongitudePreviewService(bool overwriteOldInstallation)
        {
            // Any failure becomes false, including an already-installed service when
            // overwriteOldInstallation is false. The reason for the failure is not kept.
            try
            {
                InstallLongitudePreviewService(overwriteOldInstallation);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Install the Smart Previews service and all related objects
        /// </summary>
        /// <param name="forceInstall">If true, overwrite any old install, otherwise fail if already installed</param>
        public static void InstallLongitudePreviewService(bool forceInstall)
        {
            if (SPFarm.Local == null)
            {
                throw new Exception("Farm not found.");
            }

            // Servers with the Invalid or WebFrontEnd role are rejected. Application, SingleServer
            // and any other role continue.
            if (SPServer.Local.Role == SPServerRole.Invalid ||
                SPServer.Local.Role == SPServerRole.WebFrontEnd)
            {
                throw new Exception("The local server is not an Application Server. Please run the service installer from an Application Server");
            }

            bool alreadyInstalled = false;
            // A service registered under the default name means a previous install exists. Without
            // forceInstall, the typed exception lets callers tell this case apart from other
            // failures.
            if (SPFarm.Local.Services.GetValue<LongitudePreviewService>(LongitudePreviewService.DefaultName) != null)
            {
                alreadyInstalled = true;
                if (!forceInstall)
                {
                    throw new LongitudePreviwServiceAlreadyInstalledException("SmartPreviewsService is installed on the local farm.");
                }
            }

            // A forced reinstall removes the old service and everything that depends on it before
            // the new service and its instance are created.
            if (alreadyInstalled)
            {
                ServiceHelper.RemoveLongitudePreviewServiceAndAllDependentObjects();
            }

            ServiceHelper.CreateLongitudePreviewServiceWithServiceInstance();
        }

        /// <summary>
        /// Used for upgrades: Create SPServiceInstances only on Servers that don't have one, because Service Instance are only created at the service installation, not deployment
        /// </summary>
        public static void CreateMissingServiceInstances()
        {
            LongitudePreviewService service = LongitudePreviewServiceAdminHelper.GetLongitudePreviewService();
            if (service == null)
            {
                throw new ApplicationException("Smart Previews service is not installed in the Farm");
            }

            // Only Application and SingleServer servers get an instance. These are the same roles
            // that AreServiceInstancesMissing checks, so after a run with no failures and no new
            // servers, ShouldUpdateInstances returns false.
            foreach (SPServer server in SPFarm.Local.Servers)
            {
                if (server.Role == SPServerRole.Application || server.Role == SPServerRole.SingleServer)
                {
                    if (!HasLongitudePreviewServiceInstance(server))
                    {
                        // The first server that fails stops the loop. Instances already created on
                        // earlier servers stay in place, and the wrapped message names the server
                        // that failed.
                        try
                        {
                            (new LongitudePreviewServiceInstance(LongitudePreviewServiceInstance.DefaultName, server, service)).Update(true);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(string.Format("Can't create Service Instance on server '{0}': {1}", server.Name, ex.Message));
                        }
                    }
                }
            }
        }


        private static bool HasLongitudePreviewServiceInstance(SPServer server)
        {
            return server.ServiceInstances.OfType<LongitudePreviewServiceInstance>().Any();
        }

        private static bool AreServiceInstancesMissing()
        {
            // Returns true as soon as one Application or SingleServer server lacks an instance.
            // Servers in other roles never count.
            return SPFarm.Local.Servers
                .Where(server => server.Role == SPServerRole.Application || server.Role == SPServerRole.SingleServer)
                .Any(server => !HasLongitudePreviewServiceInstance(server));
        }

        /// <summary>
        /// Return true if the farm has Smart Previews Service installed but some service instances are missing and need to be created
        /// </summary>
        /// <returns></returns>
        public static bool ShouldUpdateInstances()
        {
            // The && stops AreServiceInstancesMissing, which reads SPFarm.Local without checking
            // it, from running when there is no farm or no service. Both of those cases return
            // false.
            return 
                LongitudePreviewServiceAdminHelper.GetLongitudePreviewService() != null
                && AreServiceInstancesMissing()
                ;
        }

        /// <summary>
        /// Creates an application and its proxy as one unit. If the proxy can't be made, the new
        /// application is deleted, so a successful call leaves both in place and a failed call
        /// tries to leave neither.
        /// </summary>
        public static LongitudePreviewServiceApplication CreateLongitudePreviewServiceApplicationAndProxy(SPIisWebServiceApplicationPool appPool, string name, bool removeExisting, bool addProxyToDefaultProxyGroup)
        {
            if (SPFarm.Local == null)
            {
                throw new Exception("Can't create Smart Previews Service Application: Can't find the Farm");
            }

            // A null or empty name falls back to the same default display name that
            // CreateLongitudePreviewServiceApplication uses.
            if (String.IsNullOrEmpty(name))
            {
                name = "Smart Previews Service Application";
            }

            LongitudePreviewService service = LongitudePreviewServiceAdminHelper.GetLongitudePreviewService();
            if (service == null)
            {
                throw new Exception("Can't create Smart Previews Service Application: Can't find the Smart Previews Service");
            }

            // The application is found by name ignoring case. Its proxy is then found by the
            // application's stored name with exact case, which is the name
            // CreateLongitudePreviewServiceApplicationProxy gives it.
            LongitudePreviewServiceApplication ssa = LongitudePreviewServiceAdminHelper.GetLongitudePreviewServiceApplicationByName(name);
            LongitudePreviewServiceApplicationProxy ssap = LongitudePreviewServiceAdminHelper.GetLongitudePreviewServiceApplicationProxyWithSameName(ssa);

            // Without removeExisting, an existing application with this name is an error. With
            // removeExisting, the old proxy and application are removed.
            if (!removeExisting && ssa != null)
            {
                throw new Exception("Can't create the Smart Previews Service Application: An Smart Previews Service Application with the same name already exists: " + name);
            }

            if (removeExisting && ssa != null)
            {
                // Delete existing SSA and SSAP. They will be recreated after
                try
                {
                    // The proxy is removed before the application it points to.
                    if (ssap != null)
                    {
                        ssap.Unprovision(true);
                        ssap.Delete();
                    }

                    if (ssa != null)
                    {
                        ssa.Unprovision(true);
                        ssa.Delete();
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Can't create Smart Previews Service Application: Couldn't remove existing Smart Previews Service Application: " + ex.Message);
                }
            }

            // removeExisting is passed as false because any name clash was already resolved above.
            // If an application with this name still existed, this call would throw.
            LongitudePreviewServiceApplication smartPreviewsServiceApp = CreateLongitudePreviewServiceApplication(appPool, name, false);
            if (smartPreviewsServiceApp == null)
            {
                return null;
            }

            try
            {
                CreateLongitudePreviewServiceApplicationProxy(smartPreviewsServiceApp, addProxyToDefaultProxyGroup);
            }
            catch (Exception ex)
            {
                // Deleting the new application is best effort. If the deletion fails, that failure
                // is swallowed and only reported through the message text, which keeps the proxy
                // error's message but not the original exception object.
                bool deletedSSA = false;
                try
                {
                    // Can't create the proxy: Delete the SPServiceApplication
                    smartPreviewsServiceApp.Unprovision(true);
                    smartPreviewsServiceApp.Delete();
                    deletedSSA = true;
                }
                catch { 
                }

                throw new Exception(String.Format("Couldn't create Smart Previews Service Application Proxy for Smart Previews Service Application: '{0}'. {1}", ex.Message, deletedSSA ? "The new Smart Previews Service Application has been deleted." : "The new Smart Previews Service Application couldn't be deleted."));
            }

            return smartPreviewsServiceApp;
        }

        /// <summary>
        /// Requires the farm's service proxy registered under its default name. The new application
        /// proxy is named after the application and points to its Uri, and that name is how the
        /// same-name lookup finds it later.
        /// </summary>
        public static LongitudePreviewServiceApplicationProxy CreateLongitudePreviewServiceApplicationProxy(LongitudePreviewServiceApplication serviceApplication, bool addToDefaultProxyGroup)
        {
            if (serviceApplication == null)
            {
                throw new Exception("The Smart Previews Service Application parameter is null");
            }

            if (SPFarm.Local == null)
            {
                throw new Exception("Can't find Farm");
            }

            LongitudePreviewServiceProxy smartPreviewsServiceProxy = SPFarm.Local.ServiceProxies.GetValue<LongitudePreviewServiceProxy>(LongitudePreviewServiceProxy.DefaultName);
            if (smartPreviewsServiceProxy == null)
            {
                throw new Exception("Can't find the SmartPreviewsServiceProxy");
            }


            LongitudePreviewServiceApplicationProxy smartPreviewsServiceAppProxy = null;
            try
            {
                smartPreviewsServiceAppProxy = new LongitudePreviewServiceApplicationProxy(serviceApplication.Name, smartPreviewsServiceProxy, serviceApplication.Uri);
            }
            catch (Exception ex)
            {
                throw new Exception("Can't create a SmartPreviewsServiceApplicationProxy: " + ex.Message);
            }

            try
            {
                // The proxy is persisted before provisioning, and provisioning is skipped when the
                // proxy is already Online.
                smartPreviewsServiceAppProxy.Update(true);
                if (smartPreviewsServiceAppProxy.Status != SPObjectStatus.Online)
                {
                    smartPreviewsServiceAppProxy.Provision();
                }

                // Adding the proxy to the default proxy group makes it available to web
                // applications that use that group. The group must be saved with Update for the
                // change to persist.
                if (addToDefaultProxyGroup)
                {
                    SPServiceApplicationProxyGroup defaultGroup = SPServiceApplicationProxyGroup.Default;
                    defaultGroup.Add(smartPreviewsServiceAppProxy);
                    defaultGroup.Update(true);
                }
            }
            catch (Exception ex)
            {
                // Unprovisioning and deleting the proxy is best effort. The rethrown exception
                // carries only the original message.
                try
                {
                    // Can't initialize the proxy: Delete it
                    smartPreviewsServiceAppProxy.Unprovision(true);
                    smartPreviewsServiceAppProxy.Delete();
                }
                catch { }
                throw new Exception("Can't initialize: " + ex.Message);
            }

            return smartPreviewsServiceAppProxy;
        }

        /// <summary>
        /// Creates, persists and provisions one service application. removeExisting decides whether
        /// an existing application with the same name, and its proxy, are replaced or cause an
        /// exception.
        /// </summary>
        public static LongitudePreviewServiceApplication CreateLongitudePreviewServiceApplication(SPIisWebServiceApplicationPool appPool, string name, bool removeExisting)
        {
            if (SPFarm.Local == null)
            {
                throw new Exception("Can't create Smart Previews Service Application: Can't find the Farm");
            }

            if (String.IsNullOrEmpty(name))
            {
                name = "Smart Previews Service Application";
            }

            LongitudePreviewService service = LongitudePreviewServiceAdminHelper.GetLongitudePreviewService();
            if (service == null)
            {
                throw new Exception("Can't create Smart Previews Service Application: Can't find the Smart Previews Service");
            }

            LongitudePreviewServiceApplication ssa = LongitudePreviewServiceAdminHelper.GetLongitudePreviewServiceApplicationByName(name);
            LongitudePreviewServiceApplicationProxy ssap = LongitudePreviewServiceAdminHelper.GetLongitudePreviewServiceApplicationProxyWithSameName(ssa);

            if (!removeExisting && ssa != null)
            {
                throw new Exception("Can't create the Smart Previews Service Application: An Smart Previews Service Application with the same name already exists: " + name);
            }

            if (removeExisting && ssa != null)
            {
                // Delete existing SSA and SSAP. They will be recreated after
                try
                {
                    if (ssap != null)
                    {
                        ssap.Unprovision(true);
                        ssap.Delete();
                    }

                    if (ssa != null)
                    {
                        ssa.Unprovision(true);
                        ssa.Delete();
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Can't create Smart Previews Service Application: Couldn't remove existing Smart Previews Service Application: " + ex.Message);
                }
            }

            // Creation happens in steps. The object is persisted first, then an HTTPS endpoint
            // with an empty name is added and persisted by a second Update, and provisioning runs
            // last unless the application is already Online.
            LongitudePreviewServiceApplication served = null;
            try
            {
                served = LongitudePreviewServiceApplication.Create(name, service, appPool);
            }
            catch (Exception ex)
            {
                throw new Exception("Can't create Smart Previews Service Application: Can't create object: " + ex.Message);
            }

            try
            {
                served.Update(true);

                served.AddServiceEndpoint(String.Empty, SPIisWebServiceBindingType.Https);
                served.Update(true);


                if (served.Status != SPObjectStatus.Online)
                {
                    served.Provision();
                }
            }
            catch (Exception ex)
            {
                // On failure, the application is marked Disabled and deleted, best effort, before
                // the error is rethrown. If Create itself threw, the earlier catch has already
                // reported it and there is nothing here to clean up.
                try
                {
                    // Can't initialize the service application: Delete it
                    served.Status = SPObjectStatus.Disabled;
                    served.Delete();
                }
                catch { }
                throw new Exception("Can't create Smart Previews Service Application: Can't initialize: " + ex.Message);
            }

            return served;
        }
    }
}
