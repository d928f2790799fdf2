// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll): site collections and
// webs kept in memory, found by URL, each web with its sub-webs, features and files.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public partial class SPSite : IDisposable
    {
        private readonly string m_RequestUrl;

        /// <summary>Opens the registered site collection whose URL is the longest prefix of the given URL.</summary>
        public SPSite(string requestUrl)
        {
            SPSite site = SPFarm.Local.Services.OfType<SPWebService>().SelectMany(s => s.WebApplications)
                .SelectMany(a => a.Sites).Where(s => IsUnder(requestUrl, s.Url))
                .OrderByDescending(s => s.Url.Length).FirstOrDefault();
            if (site == null)
                throw new System.IO.FileNotFoundException("The site " + requestUrl + " could not be found.");
            RootWeb = site.RootWeb;
            WebApplication = site.WebApplication;
            Url = site.Url;
            m_RequestUrl = requestUrl;
        }

        public string Url { get; internal set; }

        public string ServerRelativeUrl => new Uri(Url).AbsolutePath;

        /// <summary>The root web and all webs below it.</summary>
        public IEnumerable<SPWeb> AllWebs => RootWeb.SelfAndDescendants();

        /// <summary>The deepest web whose URL is a prefix of the URL the site was opened with.</summary>
        public SPWeb OpenWeb()
        {
            return AllWebs.Where(w => IsUnder(m_RequestUrl ?? Url, w.Url)).OrderByDescending(w => w.Url.Length).First();
        }

        /// <summary>The web of this site collection with the given id.</summary>
        public SPWeb OpenWeb(Guid gWebId)
        {
            return AllWebs.First(w => w.ID == gWebId);
        }

        internal static bool IsUnder(string url, string baseUrl)
        {
            return url.StartsWith(baseUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }

        public void Dispose() { }
    }

    public partial class SPWeb : IDisposable
    {
        public SPWeb()
        {
            Webs = new SPWebCollection(this);
            Features = new SPFeatureCollection(this);
        }

        public Guid ID { get; } = Guid.NewGuid();

        public string Url { get; set; }

        public SPSite Site { get; set; }

        public SPWeb ParentWeb { get; set; }

        public SPWebCollection Webs { get; }

        public SPFeatureCollection Features { get; }

        public SPFileCollection Files { get; } = new SPFileCollection();

        public bool AllowUnsafeUpdates { get; set; }

        /// <summary>Property changes are kept in memory at once; there is no content database to write.</summary>
        public void Update() { }

        public SPFile GetFile(string strUrl)
        {
            return Files[strUrl];
        }

        internal IEnumerable<SPWeb> SelfAndDescendants()
        {
            return new[] { this }.Concat(Webs.SelectMany(w => w.SelfAndDescendants()));
        }

        public void Dispose() { }
    }

    public partial class SPContext
    {
        public SPContext(SPWeb web) : this(web.Site)
        {
            Web = web;
        }

        public SPWeb Web { get; private set; }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public partial class SPWebApplication
    {
        public SPWebApplication()
        {
            Sites = new SPSiteCollection(this);
            Features = new SPFeatureCollection(this);
        }

        public SPSiteCollection Sites { get; }

        public SPFeatureCollection Features { get; }

        public void Update() { }
    }
}
