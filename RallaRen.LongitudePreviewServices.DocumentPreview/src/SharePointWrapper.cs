/*
 * Adapts static SharePoint APIs to the program's framework, security and extended-logging
 * interfaces. It looks up the application pool account of the current IIS web service application
 * with elevated rights, runs a caller's action elevated, and writes messages to PortalLog.
 */
using System;
using System.Security.Principal;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.Office.Server.Diagnostics;

using RallaRen.LongitudePreviewServices.PreviewService.Interfaces;

namespace RallaRen.LongitudePreviewServices.DocumentPreview
{
    public class SharePointWrapper : IFrameworkWrapper, ISecurityProvider, IExtendedLoggingProvider
    {
        public string GetApplicationPoolAccountName()
        {
            SPIisWebServiceApplication farmWebService = SPIisWebServiceApplication.Current;
            string appPool = "Application pool running";

            // The delegate runs synchronously under elevated rights and assigns the captured local
            // variable, so appPool holds the looked-up account name when it is returned.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                appPool = farmWebService.ApplicationPool.ProcessAccount.LookupName();
            });

            return appPool;
        }

        public void RunWithElevatedPrivileges(Action method)
        {
            // The method group method.Invoke is passed so the Action can be used as SharePoint's
            // elevated-code delegate.
            SPSecurity.RunWithElevatedPrivileges(method.Invoke);
        }

        public void LogString(string message)
        {
            PortalLog.LogString(message);
        }
    }
}
