/*
 * Identifies the current caller from the claims on the thread's principal. GetUserDisplayName
 * takes the first user-id claim and keeps its tail, and GetUserId prefixes that tail with the
 * identity-provider claim and resolves the combined key to a Guid through the research notebook
 * repository. Both read Thread.CurrentPrincipal, so they must run on a thread whose principal
 * carries a ClaimsIdentity for the requesting user.
 */
using RallaRen.Longitude.Logging;
using RallaRen.LongitudePreviewServices.PreviewService.Interfaces;
using RallaRen.SmartPreviews.DAL.Repositories;
using Unity;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Threading;

namespace RallaRen.LongitudePreviewServices.DocumentPreview
{

    internal class ClaimsUserProfileProvider : IUserProfileProvider
    {
        /// <summary>
        /// Resolved from the Unity container during static initialization, so an exception there
        /// surfaces as a TypeInitializationException on first use of the class.
        /// </summary>
        private static readonly ILongitudeLog m_Log = UnityHelper.GetUnityContainer().Resolve<ILogManager>().GetLogger(typeof (ClaimsUserProfileProvider));

        private readonly IResearchNotebookRepository m_ResearchNotebookRepository;
        public ClaimsUserProfileProvider(IResearchNotebookRepository researchNotebookRepository)
        {
            m_ResearchNotebookRepository = researchNotebookRepository;
        }
        /// <summary>
        /// The user key is "&lt;identity provider&gt;|&lt;user id tail&gt;". With no provider
        /// claim, the key starts with "|".
        /// </summary>
        public Guid GetUserId()
        {
            // The cast throws if the current principal is not claims-based.
            var key =  ((ClaimsIdentity)Thread.CurrentPrincipal.Identity)
                .Claims
                .Where(c => c.Type == "http://schemas.microsoft.com/sharepoint/2009/08/claims/identityprovider")
                .Select(c => c.Value)
                .FirstOrDefault() + "|" + GetUserDisplayName();
            m_Log.Debug($"[GetUserId] User key is \"{key}\".");

            return m_ResearchNotebookRepository.GetUserId(key);
        }

        public string GetUserDisplayName()
        {

            // First throws InvalidOperationException when no user-id claim exists. For a value
            // "a|b|c" the method returns "c". A value without '|' comes back whole.
            var name = ((ClaimsIdentity)Thread.CurrentPrincipal.Identity)
                .Claims
                .Where(c => c.Type == "http://schemas.microsoft.com/sharepoint/2009/08/claims/userid")
                .Select(c => c.Value).First();
            m_Log.Debug($"[GetUserDisplayName] Raw user key is \"{name}\".");

            // Keeps only the text after the last '|', dropping any claim-encoding prefix.
            name = name.Split('|').Last();
            m_Log.Debug($"[GetUserDisplayName] Final user key is \"{name}\".");

            return name;
        }
    }
}
