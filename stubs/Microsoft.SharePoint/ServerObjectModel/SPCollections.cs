// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll): the collections of
// site collections, webs and files, and a file's content.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPSiteCollection : IEnumerable<SPSite>
    {
        private readonly List<SPSite> m_Sites = new List<SPSite>();
        private readonly SPWebApplication m_WebApplication;

        internal SPSiteCollection(SPWebApplication webApplication)
        {
            m_WebApplication = webApplication;
        }

        /// <summary>Creates a site collection with its root web at the absolute URL.</summary>
        public SPSite Add(string siteUrl)
        {
            var rootWeb = new SPWeb { Url = siteUrl.TrimEnd('/') };
            var site = new SPSite(rootWeb, m_WebApplication) { Url = rootWeb.Url };
            rootWeb.Site = site;
            m_Sites.Add(site);
            return site;
        }

        public IEnumerator<SPSite> GetEnumerator() => m_Sites.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SPWebCollection : IEnumerable<SPWeb>
    {
        private readonly List<SPWeb> m_Webs = new List<SPWeb>();
        private readonly SPWeb m_Parent;

        internal SPWebCollection(SPWeb parent)
        {
            m_Parent = parent;
        }

        /// <summary>Creates a sub-web named by its URL relative to the parent web.</summary>
        public SPWeb Add(string strWebUrl)
        {
            var web = new SPWeb { Url = m_Parent.Url + "/" + strWebUrl.Trim('/'), ParentWeb = m_Parent, Site = m_Parent.Site };
            m_Webs.Add(web);
            return web;
        }

        public IEnumerator<SPWeb> GetEnumerator() => m_Webs.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SPFileCollection
    {
        private readonly Dictionary<string, SPFile> m_Files = new Dictionary<string, SPFile>(StringComparer.OrdinalIgnoreCase);

        public SPFile Add(string urlOfFile, byte[] file)
        {
            // A file already stored at this URL is replaced here. SharePoint's two-argument Add
            // refuses a file that already exists and needs the overload that takes an overwrite
            // flag.
            return m_Files[urlOfFile] = new SPFile(urlOfFile, file);
        }

        public SPFile this[string urlOfFile]
        {
            get
            {
                SPFile file;
                if (!m_Files.TryGetValue(urlOfFile, out file))
                    throw new FileNotFoundException("The file " + urlOfFile + " does not exist.");
                return file;
            }
        }
    }

    public partial class SPFile
    {
        private readonly byte[] m_Content;

        internal SPFile(string url, byte[] content)
        {
            Url = url;
            m_Content = content;
        }

        public string Url { get; }

        public string Name => Url.Substring(Url.LastIndexOf('/') + 1);

        public Stream OpenBinaryStream() => new MemoryStream(m_Content, false);
    }
}
