// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll): the local farm, its
// services and service applications (the search service application's proxy from the start), held in
// memory by this process.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration
{
    public partial class SPFarm : SPPersistedObject
    {
        private static readonly SPFarm s_Local = new SPFarm();

        private SPFarm()
        {
            m_Objects.Add(new SPWebService { Parent = this });
            var search = Microsoft.Office.Server.Search.Administration.SearchServiceApplicationProxy.GetProxy(null);
            m_Objects.Add(search.ServiceProxy);
            m_Objects.Add(search);
        }

        public static SPFarm Local => s_Local;

        public SPFeatureDefinitionCollection FeatureDefinitions { get; } = new SPFeatureDefinitionCollection();

    }
}

namespace Microsoft.SharePoint
{
    /// <summary>The service context of a site collection: the services its web application is connected to.</summary>
    public partial class SPServiceContext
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
