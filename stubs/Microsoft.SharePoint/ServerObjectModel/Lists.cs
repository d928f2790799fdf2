// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll): lists of a web (by
// title), their folders and items, each item holding a file with its check-out, publishing and
// approval state; CAML queries are matched on <Eq> of one field with one value. Site collections
// are found by id and hold their own features.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPFileLevel { Published = 1, Draft = 2, Checkout = 255 }

    public enum SPModerationStatusType { Approved, Denied, Pending, Draft, Scheduled }

    public enum SPListTemplateType { WebPartCatalog = 113 }

    public class SPModerationInformation
    {
        public SPModerationStatusType Status { get; set; } = SPModerationStatusType.Approved;
    }

    public partial class SPFile
    {
        public enum SPCheckOutType { Online, Offline, None }

        public SPListItem Item { get; internal set; }

        public SPListItem ListItemAllFields => Item;

        public SPFileLevel Level { get; private set; } = SPFileLevel.Published;

        public SPCheckOutType CheckOutType { get; private set; } = SPCheckOutType.None;

        public void CheckOut() => CheckOutType = SPCheckOutType.Online;

        public void UndoCheckOut() => CheckOutType = SPCheckOutType.None;

        public void CheckIn(string comment)
        {
            CheckOutType = SPCheckOutType.None;
            Level = SPFileLevel.Draft;
        }

        public void Publish(string comment)
        {
            Level = SPFileLevel.Published;
            if (Item != null && Item.ParentList.EnableModeration)
                Item.ModerationInformation.Status = SPModerationStatusType.Pending;
        }

        public void UnPublish(string comment) => Level = SPFileLevel.Draft;

        public void Approve(string comment) => Item.ModerationInformation.Status = SPModerationStatusType.Approved;

        /// <summary>
        /// Update does nothing here, because every change to the file takes effect at once;
        /// SharePoint saves file changes only on Update.
        /// </summary>
        public void Update() { }

        public void Delete() => Item?.Delete();
    }

    public class SPListItem
    {
        private readonly Dictionary<string, object> m_Fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal SPListItem(SPList list, SPFolder folder, SPFile file)
        {
            ParentList = list;
            Folder = folder;
            File = file;
            file.Item = this;
        }

        public SPList ParentList { get; }

        internal SPFolder Folder { get; }

        public SPFile File { get; }

        public string Url => File.Url;

        public string Name => File.Name;

        public object this[string fieldName]
        {
            // A field that was never set reads as null here; SharePoint throws an
            // ArgumentException for a field name that the list does not have.
            get => m_Fields.TryGetValue(fieldName, out var v) ? v : null;
            set => m_Fields[fieldName] = value;
        }

        /// <summary>
        /// Here every item has moderation information, with its status starting as Approved.
        /// SharePoint gives null when the list does not have content approval enabled.
        /// </summary>
        public SPModerationInformation ModerationInformation { get; } = new SPModerationInformation();

        /// <summary>
        /// Update does nothing here, because field values are stored as soon as they are set;
        /// SharePoint saves them only on Update.
        /// </summary>
        public void Update() { }

        public void Delete() => ParentList.Remove(this);
    }

    public class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly List<SPListItem> m_Items;

        internal SPListItemCollection(IEnumerable<SPListItem> items)
        {
            m_Items = items.ToList();
        }

        public int Count => m_Items.Count;

        public IEnumerator<SPListItem> GetEnumerator() => m_Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SPFolder
    {
        internal SPFolder(SPList list, string url)
        {
            ParentList = list;
            Url = url;
        }

        public SPList ParentList { get; }

        public string Url { get; }

        public string Name => Url.Substring(Url.LastIndexOf('/') + 1);

        public SPFolderCollection SubFolders => new SPFolderCollection(this);

        /// <summary>Adds a file to this folder as a new item of the list.</summary>
        public SPFile AddFile(string name, byte[] content)
        {
            var item = new SPListItem(ParentList, this, new SPFile(Url + "/" + name, content));
            ParentList.Add(item);
            return item.File;
        }
    }

    public class SPFolderCollection
    {
        private readonly SPFolder m_Parent;

        internal SPFolderCollection(SPFolder parent)
        {
            m_Parent = parent;
        }

        /// <summary>The sub-folder of this name (folders exist as soon as they are named).</summary>
        public SPFolder this[string name] => new SPFolder(m_Parent.ParentList, m_Parent.Url + "/" + name);
    }

    public class SPQuery
    {
        public SPFolder Folder { get; set; }

        public string Query { get; set; }
    }

    public class SPList
    {
        private readonly List<SPListItem> m_Items = new List<SPListItem>();

        public SPList(string title)
        {
            Title = title;
            RootFolder = new SPFolder(this, title.Replace(" ", string.Empty));
        }

        public string Title { get; }

        public bool EnableModeration { get; set; }

        public SPFolder RootFolder { get; }

        public SPListItemCollection Items => new SPListItemCollection(m_Items);

        internal void Add(SPListItem item) => m_Items.Add(item);

        internal void Remove(SPListItem item) => m_Items.Remove(item);

        /// <summary>The items in the query's folder (and below) whose field equals the value of the query's &lt;Eq&gt;.</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            IEnumerable<SPListItem> items = m_Items;
            // Items in sub-folders are included here as well. In SharePoint, a query on a folder
            // returns only that folder's own items unless the query's view attributes ask for
            // recursive scope.
            if (query.Folder != null)
                items = items.Where(i => (i.Folder.Url + "/").StartsWith(query.Folder.Url + "/", StringComparison.OrdinalIgnoreCase));
            // Only the first single-field <Eq> in the CAML is used, and the value is compared as
            // ordinal text. Every other element of the query is ignored, so a query without <Eq>
            // returns all the items in scope.
            Match eq = Regex.Match(query.Query ?? string.Empty, @"<Eq><FieldRef Name='([^']+)'\s*/><Value[^>]*>([^<]*)</Value></Eq>");
            if (eq.Success)
                items = items.Where(i => string.Equals(Convert.ToString(i[eq.Groups[1].Value]), eq.Groups[2].Value));
            return new SPListItemCollection(items);
        }
    }

    public class SPListCollection
    {
        private readonly Dictionary<string, SPList> m_Lists = new Dictionary<string, SPList>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The list of this title; a missing list throws, as the host does.</summary>
        public SPList this[string title]
        {
            get
            {
                if (!m_Lists.TryGetValue(title, out var list))
                    throw new ArgumentException("List '" + title + "' does not exist at site with URL.");
                return list;
            }
        }

        public SPList TryGetList(string title) => m_Lists.TryGetValue(title, out var list) ? list : null;

        public SPList Add(string title) => m_Lists[title] = new SPList(title);
    }

    public partial class SPWeb
    {
        private readonly Dictionary<SPListTemplateType, SPList> m_Catalogs = new Dictionary<SPListTemplateType, SPList>();

        public SPListCollection Lists { get; } = new SPListCollection();

        /// <summary>The web's catalog of this type, whatever its title in the web's language (made empty at first use).</summary>
        public SPList GetCatalog(SPListTemplateType typeCatalog) =>
            m_Catalogs.TryGetValue(typeCatalog, out var catalog) ? catalog : m_Catalogs[typeCatalog] = new SPList(typeCatalog.ToString());

        /// <summary>
        /// The language is 1033 (English, United States) unless it is set; SharePoint reports the
        /// web's own language.
        /// </summary>
        public uint Language { get; set; } = 1033;
    }

    public partial class SPSite
    {
        private SPFeatureCollection m_Features;

        public Guid ID { get; private set; } = Guid.NewGuid();

        /// <summary>The site collection's own features.</summary>
        public SPFeatureCollection Features => m_Features ?? (m_Features = new SPFeatureCollection(this));

        /// <summary>Opens the registered site collection with this id.</summary>
        public SPSite(Guid id)
        {
            SPSite site = SPFarm.Local.Services.OfType<SPWebService>().SelectMany(s => s.WebApplications)
                .SelectMany(a => a.Sites).FirstOrDefault(s => s.ID == id);
            if (site == null)
                throw new System.IO.FileNotFoundException("The site with the id " + id + " could not be found.");
            ID = id;
            RootWeb = site.RootWeb;
            WebApplication = site.WebApplication;
            Url = site.Url;
            m_Features = site.Features;
        }
    }
}
