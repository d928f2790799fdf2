/*
 * Manages the farm-wide Smart Previews objects in SharePoint: the service, its per-server
 * instances, the farm service proxy, the application proxies and the default proxy group. It can
 * look up an application and its proxy by name, set the default proxy, and create the service with
 * one instance per server where the solution package is deployed. Creation is all-or-nothing: any
 * failure removes the proxy, the instances and the service, then rethrows. Removal first refuses
 * if an instance is still enabled on a remote server, then deletes application proxies, the
 * service proxy, instances, applications and finally the service.
 */
using RallaRen.LongitudePreviewServices.Common;
using Microsoft.SharePoint.Administration;
using System.Collections.Generic;
using System.Linq;

namespace RallaRen.LongitudePreviewServices.LongitudeService.Utilities
{
    using System;

    using RallaRen.LongitudePreviewServices.LongitudeService.AdminCommon;

    internal static class ServiceHelper
    {
        /// <summary>
        /// The deployment of this solution package decides which servers get service instances, and
        /// which servers are checked before removal.
        /// </summary>
        private const string LongitudeSolutionName = "SmartPreviews_AS.wsp";

        /// <summary>
        /// Returns null for a null or empty name, when no local service is registered, or when no
        /// application matches the name.
        /// </summary>
        public static LongitudePreviewServiceApplication GetServiceApplication(string applicationName)
        {
            if (!string.IsNullOrEmpty(applicationName))
            {
                LongitudePreviewService ssaService = LongitudePreviewService.Local;
                if (ssaService != null)
                {
                    return ssaService.Applications.GetValue<LongitudePreviewServiceApplication>(applicationName);
                }
            }

            return null;
        }

        /// <summary>
        /// The proxy is matched to the application by Name. The result is null if the application,
        /// the farm service proxy or a matching proxy is missing.
        /// </summary>
        public static LongitudePreviewServiceApplicationProxy GetServiceApplicationProxy(string applicationName)
        {
            LongitudePreviewServiceApplication application = GetServiceApplication(applicationName);
            if (application != null)
            {
                var proxy = LongitudePreviewServiceProxy.Local;
                if (proxy != null)
                {
                    return proxy.ApplicationProxies.Cast<LongitudePreviewServiceApplicationProxy>().FirstOrDefault(
                        (serviceApplicationProxy) =>
                        serviceApplicationProxy.Name == application.Name);
                }
            }

            return null;
        }

        public static LongitudePreviewServiceApplicationProxy GetDefaultServiceApplicationProxy()
        {
            var defaultProxyGroup = SPServiceApplicationProxyGroup.Default;
            return defaultProxyGroup == null ? null : defaultProxyGroup.DefaultProxies.OfType<LongitudePreviewServiceApplicationProxy>().FirstOrDefault();
        }

        /// <summary>
        /// Replaces rather than adds: every preview proxy already in the default group is removed
        /// before the given one is added and saved. A null argument or a missing default group does
        /// nothing.
        /// </summary>
        public static void SetDefaultServiceApplicationProxy(
            LongitudePreviewServiceApplicationProxy serviceApplicationProxy)
        {
            if (serviceApplicationProxy != null)
            {
                var proxyGroup = SPServiceApplicationProxyGroup.Default;

                if (proxyGroup != null)
                {
                    // ToList takes a snapshot, so the loop does not enumerate the collection that
                    // Remove is changing.
                    foreach (var spProxy in proxyGroup.DefaultProxies.OfType<LongitudePreviewServiceApplicationProxy>().ToList())
                    {
                        proxyGroup.Remove(spProxy.Id);
                    }

                    proxyGroup.Add(serviceApplicationProxy);
                    proxyGroup.Update(true);
                }
            }
        }

        /// <summary>
        /// Returns null, creating nothing, when the solution is deployed to no server. Otherwise it
        /// reuses or creates the service, ensures an instance on every deployed server, and ensures
        /// the farm proxy is online.
        /// </summary>
        public static LongitudePreviewService CreateLongitudePreviewServiceWithServiceInstance()
        {
            var farm = SPFarm.Local;

            if (farm == null)
            {
                throw new InvalidOperationException("No farm object available");
            }

            var deployedServers = GetDeployedServers(LongitudeSolutionName);

            if (deployedServers == null || deployedServers.Count == 0)
            {
                return null;
            }

            var service = LongitudePreviewService.Local ?? new LongitudePreviewService(farm);

            LongitudePreviewServiceInstance instance = null;

            LongitudePreviewServiceProxy proxy = null;

            try
            {
                // Update saves the object to the configuration database before Provision is tried
                // on it.
                service.Update();
                if (service.Status != SPObjectStatus.Online)
                {
                    service.Provision();
                }

                foreach (var server in deployedServers)
                {
                    // An existing instance is found by matching server Id; otherwise a new one is
                    // created for that server.
                    instance = service.Instances.FirstOrDefault(i => i.Server.Id == server.Id) as LongitudePreviewServiceInstance;
                    if (instance == null)
                    {
                        instance = new LongitudePreviewServiceInstance(server, service);
                    }

                    instance.Update();
                    // Only the local server's instance is provisioned here. Instances on other
                    // servers are only saved.
                    if (instance.Status != SPObjectStatus.Online && server.Id == SPServer.Local.Id)
                    {
                        instance.Provision();
                    }
                }

                // Reuses the proxy registered under its default name, and creates and saves one
                // only if none exists.
                proxy = farm.ServiceProxies.GetValue<LongitudePreviewServiceProxy>(LongitudePreviewServiceProxy.DefaultName);
                if (proxy == null)
                {
                    proxy = new LongitudePreviewServiceProxy(farm);
                    proxy.Update();
                }

                if (proxy.Status != SPObjectStatus.Online)
                {
                    proxy.Provision();
                }
            }
            catch
            {
                // both Longitude service proxy and service instance are created and deployed
                // in their default configurations during first Longitude service application
                // creation. if subsequent steps out of this process fail and the service
                // application creation is rolled back, proxy and service instances remain
                // in the farm and attempt to recreate them results in FileNotFoundExceptions
                // and corrupted service proxy. This is to prevent such problem.
                RemoveServiceProxy(proxy);
                // Instances are found again by default name on each deployed server, because the
                // instance variable holds only the last one. The rollback also removes objects
                // that existed before this call. If the failure came before the proxy was
                // assigned, the proxy is null and RemoveServiceProxy skips it.
                foreach (var deployedServer in deployedServers)
                {
                    instance = deployedServer.ServiceInstances.GetValue<LongitudePreviewServiceInstance>(
                        LongitudePreviewServiceInstance.DefaultName);
                    RemoveServiceInstance(instance);
                }

                RemoveService(service);
                // Rethrows with the original stack after cleanup.
                throw;
            }

            return service;
        }

        /// <summary>
        /// Throws if there is no farm or no local service.
        /// </summary>
        public static void RemoveLongitudePreviewServiceAndAllDependentObjects()
        {
            if (SPFarm.Local == null)
            {
                throw new InvalidOperationException("No farm object available");
            }

            var service = LongitudePreviewService.Local;
            if (service == null)
            {
                throw new InvalidOperationException("No service object available");
            }

            // Runs before anything is deleted, so an instance still enabled on a remote server
            // stops the whole removal with nothing changed.
            CheckEnabledServiceInstancesOnRemoteServers(GetDeployedServers(LongitudeSolutionName));

            foreach (var serviceProxy in SPFarm.Local.ServiceProxies)
            {
                if (serviceProxy is LongitudePreviewServiceProxy)
                {
                    foreach (var spProxy in serviceProxy.ApplicationProxies)
                    {
                        if (spProxy is LongitudePreviewServiceApplicationProxy)
                        {
                            // Each application proxy is unprovisioned only while Online, but it is
                            // always deleted.
                            if (spProxy.Status == SPObjectStatus.Online)
                            {
                                spProxy.Unprovision();
                            }

                            spProxy.Delete();
                        }
                    }

                    RemoveServiceProxy((LongitudePreviewServiceProxy)serviceProxy);
                }
            }

            foreach (var spServiceInstance in service.Instances)
            {
                if (spServiceInstance is LongitudePreviewServiceInstance)
                {
                    RemoveServiceInstance(spServiceInstance);
                }
            }

            foreach (var serviceApplication in service.Applications)
            {
                if (serviceApplication is LongitudePreviewServiceApplication)
                {
                    if (serviceApplication.Status == SPObjectStatus.Online)
                    {
                        serviceApplication.Unprovision();
                    }

                    serviceApplication.Delete();
                }
            }

            RemoveService(service);
        }

        /// <summary>
        /// Returns server list for specific solution name
        /// </summary>
        /// <param name="solutionName">Name of the solution</param>
        /// <returns>list of servers for specific solution</returns>
        public static List<SPServer> GetDeployedServers(string solutionName)
        {
            // SPFarm.Local is used without a null check. The creation and removal methods above
            // check it before calling this.
            var longitudeSolution = SPFarm.Local.Solutions[solutionName];
            var deployedServers = new List<SPServer>();
            // The list is empty, never null, when the solution is missing or not deployed.
            if ((longitudeSolution != null) && longitudeSolution.Deployed)
            {
                deployedServers = longitudeSolution.DeployedServers.ToList();
            }

            return deployedServers;
        }

        /// <summary>
        /// Collects servers other than the local one that have a preview instance whose status is
        /// not Disabled. For servers A and B, the message ends with "The server(s): A, B" and is
        /// thrown as LongitudePreviewServiceUninstallFailedException.
        /// </summary>
        private static void CheckEnabledServiceInstancesOnRemoteServers(IEnumerable<SPServer> serverList)
        {
            List<SPServer> runningOnRemoteServers = new List<SPServer>();

            foreach (SPServer s in serverList)
            {
                var instance = s.ServiceInstances.GetValue<LongitudePreviewServiceInstance>(LongitudePreviewServiceInstance.DefaultName);

                if (instance != null && instance.Status != SPObjectStatus.Disabled && s.Id != SPServer.Local.Id)
                {
                    runningOnRemoteServers.Add(s);
                }
            }

            if (runningOnRemoteServers.Count > 0)
            {
                string serverNames = string.Format("There are Smart Previews Service Instances in the farm that need to be Unprovisioned (stopped) before uninstalling. The server(s): {0}", runningOnRemoteServers[0].Name);

                for (int i = 1; i < runningOnRemoteServers.Count; i++)
                {
                    serverNames += ", " + runningOnRemoteServers[i].Name;
                }

                throw new LongitudePreviewServiceUninstallFailedException(serverNames);
            }
        }

        /// <summary>
        /// An Online instance is unprovisioned only on the local server. Any instance passed in is
        /// then uncached and deleted.
        /// </summary>
        private static void RemoveServiceInstance(SPServiceInstance serviceInstance)
        {
            if (serviceInstance != null)
            {
                if (serviceInstance.Status == SPObjectStatus.Online && serviceInstance.Server.Id == SPServer.Local.Id)
                {
                    serviceInstance.Unprovision();
                }

                serviceInstance.Uncache();
                serviceInstance.Delete();
                serviceInstance = null;
            }
        }

        /// <summary>
        /// Unprovisions the proxy if it is Online, then uncaches and deletes it. A null proxy is
        /// ignored.
        /// </summary>
        private static void RemoveServiceProxy(LongitudePreviewServiceProxy serviceProxy)
        {
            if (serviceProxy != null)
            {
                if (serviceProxy.Status == SPObjectStatus.Online)
                {
                    serviceProxy.Unprovision();
                }

                serviceProxy.Uncache();
                serviceProxy.Delete();
                serviceProxy = null;
            }
        }

        /// <summary>
        /// Same sequence for the service: unprovision only if Online, then uncache and delete. A
        /// null service is ignored.
        /// </summary>
        private static void RemoveService(LongitudePreviewService service)
        {
            if (service != null)
            {
                if (service.Status == SPObjectStatus.Online)
                {
                    service.Unprovision();
                }

                service.Uncache();
                service.Delete();
                service = null;
            }
        }
    }
}
