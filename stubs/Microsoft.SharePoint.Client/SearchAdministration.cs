// Stand-in for Microsoft.SharePoint.Client.Search (Administration, Portability): the search settings
// export/import of a site; the results fill in only when the context executes, which refuses here.
namespace Microsoft.SharePoint.Client.Search.Administration
{
    public enum SearchObjectLevel { SPSite }

    public class SearchObjectOwner
    {
        public SearchObjectOwner(ClientContext context, SearchObjectLevel level) { }
    }
}

namespace Microsoft.SharePoint.Client.Search.Portability
{
    using Microsoft.SharePoint.Client.Search.Administration;

    public class SearchConfigurationPortability
    {
        public SearchConfigurationPortability(ClientContext context) { }

        public ClientResult<string> ExportSearchConfiguration(SearchObjectOwner owner) { return new ClientResult<string>(); }

        public void ImportSearchConfiguration(SearchObjectOwner owner, string searchConfiguration) { }
    }
}
