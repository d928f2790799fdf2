// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll): the local farm, its
// services and service applications, held in memory by this process.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        private static readonly SPFarm s_Local = new SPFarm();

        private SPFarm()
        {
            Services.Add(new SPWebService());
        }

        public static SPFarm Local => s_Local;

        public SPServiceCollection Services { get; } = new SPServiceCollection();

        public SPFeatureDefinitionCollection FeatureDefinitions { get; } = new SPFeatureDefinitionCollection();

        public Hashtable Properties { get; } = new Hashtable();

        public void Update() { }
    }

    public class SPServiceCollection : List<SPService>
    {
    }

    public class SPService
    {
        public Guid Id { get; } = Guid.NewGuid();

        public List<SPServiceApplication> Applications { get; } = new List<SPServiceApplication>();

        public virtual void Update() { }
    }

    public class SPServiceApplication
    {
        public Guid Id { get; } = Guid.NewGuid();
    }

    /// <summary>The web service that holds the farm's web applications.</summary>
    public class SPWebService : SPService
    {
        public static SPWebService ContentService => (SPWebService)SPFarm.Local.Services.Find(s => s is SPWebService);

        public List<SPWebApplication> WebApplications { get; } = new List<SPWebApplication>();
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>The service context of a site collection: the services its web application is connected to.</summary>
    public class SPServiceContext
    {
        private SPServiceContext(SPSite site)
        {
            Site = site;
        }

        public SPSite Site { get; }

        public static SPServiceContext Current => SPContext.Current == null ? null : GetContext(SPContext.Current.Site);

        public static SPServiceContext GetContext(SPSite site) => new SPServiceContext(site);
    }
}
