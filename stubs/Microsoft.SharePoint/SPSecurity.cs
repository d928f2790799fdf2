// Stand-in for Microsoft.SharePoint.SPSecurity (SharePoint server object model). There is no
// application pool identity here, so the code runs under the current identity.
namespace Microsoft.SharePoint
{
    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }
}
