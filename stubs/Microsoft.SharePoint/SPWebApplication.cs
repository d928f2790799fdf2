// Stand-in for Microsoft.SharePoint.Administration.SPWebApplication (SharePoint server object model).
using System.Collections;

namespace Microsoft.SharePoint.Administration
{
    public partial class SPWebApplication
    {
        public Hashtable Properties { get; } = new Hashtable();
    }
}
