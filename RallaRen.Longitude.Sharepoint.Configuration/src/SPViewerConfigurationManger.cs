/*
 * Stores and reads named settings for a SharePoint site, with every farm access run under elevated
 * privileges. Values are written to the web application's property bag. Reads look first at the
 * web at the given URL, then at each parent web in turn, and finally at the web application.
 * GetProperty and GetPropertyFromSPWeb return only string values, so a non-string value comes back
 * as null. FormatUrl turns "~"-prefixed URLs into server-relative ones.
 */
using RallaRen.Library.DocumentPreviewSettings.Interface;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System;
using System.Security.Principal;

namespace RallaRen.Longitude.Sharepoint.Configuration
{
    public class SPViewerConfigurationManger : IViewerPropertyHandler
    {
        public void AddProperty(string Name, object obj, string siteURL)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                // Opening the site inside the elevated delegate gives it elevated rights, and the
                // using block disposes it.
                using (SPSite site = new SPSite(siteURL))
                {
                    SPWebApplication webApplication = site.WebApplication;
                    // The indexer replaces an existing key. Add is used only for a new key.
                    if (webApplication.Properties.ContainsKey(Name))
                    {
                        webApplication.Properties[Name] = obj;
                    }
                    else
                    {
                        // Changes are made in memory here and persisted by the Update call below.
                        webApplication.Properties.Add(Name, obj);
                    }
                    webApplication.Update();
                }
            });
        }

        public object GetProperty(string Name, string siteURL)
        {
            object returnObj = null;

            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (SPSite site = new SPSite(siteURL))
                {
                    // OpenWeb returns the web addressed by siteURL, so the search begins at the
                    // most specific web.
                    using (SPWeb web = site.OpenWeb())
                    {
                        returnObj = GetPropertyFromSPWeb(web, Name);
                    }

                    // The web application's bag is checked only when no web in the chain held a
                    // string value.
                    if (returnObj == null)
                    {
                        SPWebApplication webApplication = site.WebApplication;
                        if (webApplication.Properties.ContainsKey(Name))
                        {
                            returnObj = webApplication.Properties[Name] as string;
                        }

                    }
                }
            });

            return returnObj;
        }

        public string FormatUrl(string UrlString)
        {
            if (UrlString == null)
            {
                return String.Empty;
            }
            else
            {
                // For example, a "~site/..." URL is resolved against the current site. URLs
                // without the tilde are returned unchanged.
                if (UrlString.StartsWith("~"))
                {
                    return SPUtility.GetServerRelativeUrlFromPrefixedUrl(UrlString);
                }
                else
                {
                    return UrlString;
                }
            }
        }

        public static object GetPropertyFromSPWeb(SPWeb web, string Name)
        {
            // A key found here ends the search, even when its value is not a string and null is
            // returned. Only a missing key moves the search on to the parent.
            if (web.AllProperties.ContainsKey(Name))
            {
                return web.AllProperties[Name] as string;
            }
            else
            {
                // The recursion stops at the root web, whose ParentWeb is null.
                if (web.ParentWeb != null)
                {
                    return GetPropertyFromSPWeb(web.ParentWeb, Name);
                }
            }
            return null;
        }

    }
}
