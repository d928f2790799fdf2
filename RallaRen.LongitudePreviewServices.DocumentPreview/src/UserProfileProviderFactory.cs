/*
 * Chooses the user profile provider for the current request. Windows-authenticated users get a
 * SharePoint-based provider, but only while the research notebook repository reports fallback mode
 * enabled. That is SharePointUserProfileProvider when the online proxies include the User Profile
 * Service Application Proxy, and FoundationUserProfileProvider otherwise. Every other case gets
 * ClaimsUserProfileProvider. Each call builds a new provider and reads the identityprovider claim
 * of the thread principal afresh.
 */
using System.Linq;
using System.Security.Claims;
using System.Threading;
using Unity;
using RallaRen.Longitude.Logging;
using RallaRen.LongitudePreviewServices.DocumentPreview.SharePointApi;
using RallaRen.LongitudePreviewServices.PreviewService.Interfaces;
using RallaRen.SmartPreviews.DAL.Repositories;

namespace RallaRen.LongitudePreviewServices.DocumentPreview
{
    /// <summary>
    /// SharePoint-specific implementation of <see cref="IUserProfileProviderFactory"/>.
    /// </summary>
    public class UserProfileProviderFactory : IUserProfileProviderFactory
    {
        /// <summary>
        /// Built once per type from a new Unity container configured from the "unity" config
        /// section; a failure surfaces as TypeInitializationException.
        /// </summary>
        private static readonly ILongitudeLog m_Log = UnityHelper.GetUnityContainer().Resolve<ILogManager>().GetLogger(typeof(UserProfileProviderFactory));

        private readonly IResearchNotebookRepository m_ResearchNotebookRepository;
        private readonly ISharePointTopologyService m_SharePointTopologyService;

        /// <summary>
        /// Unity uses this constructor and receives the concrete SharePointTopologyService; the
        /// two-argument overload lets another topology service be passed in.
        /// </summary>
        [InjectionConstructor]
        public UserProfileProviderFactory(IResearchNotebookRepository researchNotebookRepository) 
            : this(researchNotebookRepository, new SharePointTopologyService())
        {
        }

        public UserProfileProviderFactory(IResearchNotebookRepository researchNotebookRepository, ISharePointTopologyService sharePointTopologyService)
        {
            m_ResearchNotebookRepository = researchNotebookRepository;
            m_SharePointTopologyService = sharePointTopologyService;
        }

        public IUserProfileProvider GetCurrentUserProfileProvider()
        {
            IUserProfileProvider result;
            
            // The comparison is exact and case-sensitive, and a null claim value fails it. Because
            // of short-circuiting, the repository is queried only for "windows" users.
            if (GetCurrentUserAuthenticationType() == "windows" && m_ResearchNotebookRepository.IsUserProfileFallbackModeEnabled())
            {
                // check if the User Profile service is available
                if (GetUserProfilesServiceAvailability())
                {
                    //SharePoint UPS was used for the user id resolving
                    result = new SharePointUserProfileProvider();
                }
                else
                {
                    //Directly access data storage and bypass the UPS
                    result = new FoundationUserProfileProvider(m_ResearchNotebookRepository);
                }
            }
            // research notebook claims were used for the authentication
            else
            {
                result = new ClaimsUserProfileProvider(m_ResearchNotebookRepository);
            }

            m_Log.Debug(string.Format("Current user profile provider is {0}.", result.GetType().FullName));
            return result;
        }

        private bool GetUserProfilesServiceAvailability()
        {
            try
            {
                var farmProxies = m_SharePointTopologyService.GetInstalledServicesTypes();
                // Matches the proxy TypeName exactly, so the service counts as available only
                // while its proxy is Online.
                return farmProxies.Contains("User Profile Service Application Proxy");
            }
            catch (System.MethodAccessException methodAccessException)
            {
                // Move the UPS related issues to info messages
                m_Log.Info(string.Format("User Profiles service is unavailable. Error details: {0}", methodAccessException.Message));
                // Preserve details as debug messages
                m_Log.Debug("Exception details", methodAccessException);
                // Use the manual user profile access method 
                return false;
            }
            catch (System.Exception ex)
            {
                // Any other failure is logged as an error and also yields false, so the Foundation
                // provider is used.
                m_Log.Error("An error has occured during the retrieving user profile service.", ex); 
                // Use the manual user profile access method 
                return false;
            }
        }


        private static string GetCurrentUserAuthenticationType()
        {
            const string claimIdentityProvider = "http://schemas.microsoft.com/sharepoint/2009/08/claims/identityprovider";

            // The cast is not guarded, so a non-claims identity throws InvalidCastException out of
            // GetCurrentUserProfileProvider.
            string identityProvider = ((ClaimsIdentity)Thread.CurrentPrincipal.Identity)
                .Claims
                .Where(c => c.Type == claimIdentityProvider)
                .Select(c => c.Value)
                .FirstOrDefault();

            m_Log.Debug(string.Format("Current user authentication type is {0}.", identityProvider));
            // Returns null when the principal carries no identityprovider claim, which routes the
            // caller to the claims provider.
            return identityProvider;
        }
    }
}
