/*
 * Looks up the farm's preview service and its service applications and proxies, reads the local
 * machine's domain and host name, and turns the calling user's identity into a claim and then into
 * a username and domain. Every application lookup starts from GetLongitudePreviewService, so a
 * missing local farm or an unregistered service makes each of them return null. The identity is
 * read from the WCF security context first. If there is none, it is read from a named thread data
 * slot, so code running outside a WCF call only finds an identity if an IIdentity is stored in
 * that slot on the same thread.
 */
using System;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Claims;
using RallaRen.LongitudePreviewServices.Common;

namespace RallaRen.LongitudePreviewServices.LongitudeService.Admin
{
    internal static class LongitudePreviewServiceAdminHelper
    {
        #region thread attributes

        /// <summary>
        /// Name of the thread data slot that GetCurrentUserIdentityClaim reads when there is no WCF
        /// security context. Whatever stores an identity there must use this same name.
        /// </summary>
        public const string ThreadDataSlot_UserPrimaryIdentity = "UserPrimaryIdentity";

        #endregion thread attributes

        #region public static methods

        /// <summary>
        /// Get the SharePoint Log folder on disk
        /// </summary>
        /// <returns>The expanded path of the SharePoint log folder</returns>
        public static string GetSharePointLogFolder()
        {
            // The configured log location may contain environment variables. They are expanded
            // here so that the result is a path that can be used on disk.
            return Environment.ExpandEnvironmentVariables(SPDiagnosticsService.Local.LogLocation);
        }

        public static LongitudePreviewService GetLongitudePreviewService()
        {
            // SPFarm.Local is null when this process isn't joined to a farm. Callers treat a null
            // service as not installed.
            if (SPFarm.Local != null)
            {
                // The service is registered under its default name. GetValue yields null when no
                // service of this type and name exists.
                return SPFarm.Local.Services.GetValue<LongitudePreviewService>(LongitudePreviewService.DefaultName);
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Get a Smart Previews Service Application by name
        /// </summary>
        /// <param name="ssaName">The name of the service application</param>
        /// <returns>The matching LongitudePreviewServiceApplication, or null</returns>
        public static LongitudePreviewServiceApplication GetLongitudePreviewServiceApplicationByName(string ssaName)
        {
            LongitudePreviewService service = GetLongitudePreviewService();

            if (service == null)
            {
                return null;
            }

            // Every application of the service is scanned. The first one of this type whose name
            // matches, ignoring case, is returned, so "Previews" and "PREVIEWS" find the same
            // application.
            foreach (SPServiceApplication ssa in service.Applications)
            {
                if (ssa is LongitudePreviewServiceApplication && ssa.Name.Equals(ssaName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return ssa as LongitudePreviewServiceApplication;
                }
            }

            return null;
        }

        /// <summary>
        /// Get a Smart Previews Service Application by provided GUID
        /// </summary>
        /// <param name="ssaGuid">The id of the service application</param>
        /// <returns>The matching LongitudePreviewServiceApplication, or null</returns>
        public static LongitudePreviewServiceApplication GetLongitudeServiceApplicationByGuid(string ssaGuid)
        {
            LongitudePreviewService service = GetLongitudePreviewService();

            if (service == null)
            {
                return null;
            }

            foreach (SPServiceApplication ssa in service.Applications)
            {
                if (ssa is LongitudePreviewServiceApplication)
                {
                    // The Guid's default string form, lowercase with hyphens, is compared ignoring
                    // case. An input in braces or without hyphens won't match, even when it holds
                    // the same Guid.
                    if (ssa.Id.ToString().Equals(ssaGuid, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return ssa as LongitudePreviewServiceApplication;
                    }
                }
            }

            return null;
        }


        /// <summary>
        /// Gets the current domain.
        /// </summary>
        public static string GetCurrentMachineDomain()
        {
            // The value comes from the local machine's network configuration, not from the calling
            // user.
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            return ipGlobalProperties.DomainName;
        }

        /// <summary>
        /// Gets the current computer name.
        /// </summary>
        public static string GetCurrentComputerName()
        {
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            return ipGlobalProperties.HostName;
        }


        /// <summary>
        /// Gets the current user identity.
        /// </summary>
        /// <returns>The decoded identity claim, or null if it can't be found</returns>
        public static SPClaim GetCurrentUserIdentityClaim()
        {
            // Every failure is caught, including the missing-identity exception thrown below, so
            // callers get null and never an exception.
            try
            {

                IIdentity primaryIdentity;

                // Inside a WCF call, the caller's identity comes from the service security
                // context. Otherwise the thread slot is used, and a value there that isn't an
                // IIdentity counts as no identity.
                if (ServiceSecurityContext.Current != null)
                {
                    primaryIdentity = ServiceSecurityContext.Current.PrimaryIdentity;
                }
                else
                {
                    primaryIdentity = Thread.GetData(Thread.GetNamedDataSlot(ThreadDataSlot_UserPrimaryIdentity)) as IIdentity;
                }

                if (primaryIdentity == null)
                {
                    throw new ApplicationException("Can't get user primary identity");
                }

                // The identity is encoded as a user-identifier claim and then decoded back. This
                // gives an SPClaim whose ClaimType and Value GetCurrentUsernameAndDomain switches
                // on.
                string encodedClaim = SPClaimProviderManager.Local.GetUserIdentifierEncodedClaim(primaryIdentity);
                SPClaim decodedClaim = SPClaimProviderManager.Local.DecodeClaim(encodedClaim);

                return decodedClaim;
            }
            catch
            {
                // Can't get identity
                return null;
            }
        }

        /// <summary>
        /// Splits the current user's identity claim into username and domain. When no claim is
        /// found, or its type is neither of the two handled below, both outputs stay null and the
        /// method returns false.
        /// </summary>
        internal static bool GetCurrentUsernameAndDomain(out string username, out string domain)
        {
            username = null;
            domain = null;

            SPClaim identityClaim = GetCurrentUserIdentityClaim();
            if (identityClaim == null)
            {
                return false;
            }

            switch (identityClaim.ClaimType)
            {
                case "http://schemas.microsoft.com/sharepoint/2009/08/claims/userlogonname":
                    string[] domainAndUsername = identityClaim.Value.Split(new[] { '\\' });
                    domain = domainAndUsername[0].Trim();
                    username = domainAndUsername[1].Trim();
                    return true;

                // Email claims have the form name@host. The part before '@' becomes the username
                // and the part after it becomes the domain.
                case "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress":
                    string[] emailUsernameAndDomain = identityClaim.Value.Split(new[] { '@' });
                    username = emailUsernameAndDomain[0].Trim();
                    domain = emailUsernameAndDomain[1].Trim();
                    return true;

                default:
                    return false;
            }
        }

        internal static LongitudePreviewServiceApplicationProxy GetLongitudePreviewServiceApplicationProxyWithSameName(LongitudePreviewServiceApplication app)
        {
            // A null application, as returned by a name lookup that found nothing, yields no
            // proxy.
            if (app == null)
            {
                return null;
            }

            // Every application proxy of this type, under each of the farm's service proxies, is
            // checked, and one is returned only when its name matches the application's name
            // exactly, including case.
            foreach (SPServiceProxy serviceProxy in SPFarm.Local.ServiceProxies)
            {
                foreach (SPServiceApplicationProxy applicationProxy in serviceProxy.ApplicationProxies)
                {
                    LongitudePreviewServiceApplicationProxy proxy = applicationProxy as LongitudePreviewServiceApplicationProxy;
                    if (proxy != null && proxy.Name == app.Name)
                    {
                        return proxy;
                    }
                }
            }

            return null;
        }
        #endregion

    }
}
