// Stand-in for Microsoft.SharePoint.SPWeb (SharePoint server object model): a web and its property bag.
using System.Collections;

namespace Microsoft.SharePoint
{
    public partial class SPWeb
    {
        public Hashtable AllProperties { get; } = new Hashtable();
    }
}
