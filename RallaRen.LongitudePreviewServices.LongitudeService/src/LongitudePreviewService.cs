/*
 * The farm-level IIS web service object for the preview service. It also implements
 * IServiceAdministration, through which the farm creates service applications and proxies. Only
 * LongitudePreviewServiceApplication is supported; any other type throws NotSupportedException.
 * CreateApplication reuses an application with the same name under this service, or creates one in
 * the provisioning context's application pool. CreateProxy ensures a farm-level
 * LongitudePreviewServiceProxy exists, then returns an application proxy bound to the
 * application's Uri.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Administration;
using RallaRen.LongitudePreviewServices.Common;

namespace RallaRen.LongitudePreviewServices.LongitudeService
{
    [Guid("A1864420-11B8-488A-BA77-FAAA847FB501")]
    public sealed class LongitudePreviewService
        : SPIisWebService, IServiceAdministration
    {
        /// <summary>
        /// Persisted SharePoint objects need a parameterless constructor so they can be rebuilt
        /// from the configuration database.
        /// </summary>
        public LongitudePreviewService()
        {
        }

        /// <summary>
        /// DisplayName and TypeName both return DefaultName.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                return DefaultName;
            }
        }

        public LongitudePreviewService(SPFarm farm)
            : this(LongitudePreviewService.DefaultName, farm)
        {
        }

        /// <summary>
        /// Local looks the service up by DefaultName, so a service created under another name is
        /// not found through Local.
        /// </summary>
        public LongitudePreviewService(string name, SPFarm farm)
            : base(farm)
        {
            this.Name = name;
        }

        /// <summary>
        /// Looks the service up among the local farm's services by DefaultName.
        /// </summary>
        public static LongitudePreviewService Local
        {
            get
            {
                return
                    SPFarm.Local.Services.GetValue<LongitudePreviewService>(
                    LongitudePreviewService.DefaultName);
            }
        }

        //Implement IServiceAdministration

        public static string DefaultName
        {
            get
            {
                return "Smart Previews Service";
            }
        }

        public override string TypeName
        {
            get
            {
                return LongitudePreviewService.DefaultName;
            }
        }

        public override bool Required
        {
            get
            {
                return true;
            }
        }

        public Type[] GetApplicationTypes()
        {
            return new Type[] {
                typeof(LongitudePreviewServiceApplication)};
        }

        public SPPersistedTypeDescription
            GetApplicationTypeDescription(Type serviceApplicationType)
        {
            // Describes only the one supported application type.
            if (serviceApplicationType != typeof(LongitudePreviewServiceApplication))
            {
                throw new NotSupportedException();
            }

            return new SPPersistedTypeDescription(
                "Smart Previews Service Application",
                "Smart Previews service application.");
        }

        public override SPAdministrationLink GetCreateApplicationLink(
            Type serviceApplicationType)
        {
            // The same fixed link is returned for every application type.
            return new SPAdministrationLink("/_admin/ZaltatecCache/CreateServiceApplication.aspx");
        }
        public SPServiceApplication CreateApplication(
            string name,
            Type serviceApplicationType,
            SPServiceProvisioningContext provisioningContext)
        {
            // Checked before the type, so a null context throws ArgumentNullException even for an
            // unsupported type.
            if (provisioningContext == null)
            {
                throw new ArgumentNullException("provisioningContext");
            }

            if (serviceApplicationType != typeof(LongitudePreviewServiceApplication))
            {
                throw new NotSupportedException();
            }

            // Looks for an existing application with this name whose parent is this service, so
            // calling again with the same name returns that application.
            var application =
                this.Farm.GetObject(name, this.Id, serviceApplicationType) as LongitudePreviewServiceApplication;

            if (application == null)
            {
                application = LongitudePreviewServiceApplication.Create(
                    name, this, provisioningContext.IisWebServiceApplicationPool);
            }

            return application;
        }

        public SPServiceApplicationProxy CreateProxy(
            string name,
            SPServiceApplication serviceApplication,
            SPServiceProvisioningContext provisioningContext)
        {
            // Defaults to reusing an application proxy that already has the given name.
            return CreateProxy(name, true, serviceApplication, provisioningContext);
        }

        public SPServiceApplicationProxy CreateProxy(
            string name,
            bool checkIfExist,
            SPServiceApplication serviceApplication,
            SPServiceProvisioningContext provisioningContext)
        {
            if (serviceApplication == null)
            {
                throw new ArgumentNullException("serviceApplication");
            }

            Type serviceApplicationType = serviceApplication.GetType();

            if (serviceApplicationType == null ||
                serviceApplicationType != typeof(LongitudePreviewServiceApplication))
            {
                throw new NotSupportedException();
            }

            // A single farm-wide proxy is kept, found by its DefaultName under the farm's Id.
            var proxy =
                (LongitudePreviewServiceProxy)this.Farm.GetObject(
                LongitudePreviewServiceProxy.DefaultName,
                this.Farm.Id,
                typeof(LongitudePreviewServiceProxy));

            if (proxy == null)
            {
                // The new proxy is saved to the configuration database with Update(true) before
                // Provision is called.
                proxy = new LongitudePreviewServiceProxy(this.Farm);
                proxy.Update(true);
                proxy.Provision();
                
            }

            // When checkIfExist is false, a new application proxy is built even if one with this
            // name exists.
            if (checkIfExist)
            {
                var existingProxy =
                    proxy.ApplicationProxies.GetValue<LongitudePreviewServiceApplicationProxy>(name);

                if (existingProxy != null)
                {
                    return existingProxy;
                }
            }

            // The application proxy addresses the service application through its Uri.
            return new LongitudePreviewServiceApplicationProxy(
                name,
                proxy,
                ((LongitudePreviewServiceApplication)serviceApplication).Uri);
        }

        public override SPCreateApplicationOptions GetCreateApplicationOptions(
            Type serviceApplicationType)
        {
            // No extra options are offered when an application is created.
            return SPCreateApplicationOptions.None;
        }

        //End of IServiceAdministration.
    }
}
