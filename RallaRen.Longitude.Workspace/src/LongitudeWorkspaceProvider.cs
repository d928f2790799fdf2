using System;
using System.Configuration;
using Unity;
using Microsoft.Practices.Unity.Configuration;
using RallaRen.Longitude.Logging;
using RallaRen.PreviewConsumption.Common;
using RallaRen.LongitudePreviewServices.LongitudeServiceClientInterface;

namespace RallaRen.Longitude
{
    public class LongitudeWorkspaceProvider : IWorkspaceProvider
    {
        /// <summary>
        /// Static field initializers run in textual order, so this runs while m_Log is still null.
        /// The container is built once per AppDomain and shared by every GetWorkspace call.
        /// </summary>
        private static readonly IUnityContainer UnityContainer = GetUnityContainer();
        private static ILongitudeLog m_Log = null;

        /// <summary>
        /// Retrieve the Unity container defined in [.config]
        /// </summary>
        private static IUnityContainer GetUnityContainer()
        {
            // Created before the try so a configuration failure still returns an empty container.
            // Resolve in GetWorkspace then fails and is logged there instead of breaking type
            // initialization.
            var container = new UnityContainer();
            try
            {
                var section = (UnityConfigurationSection)ConfigurationManager.GetSection(UnityConfigurationSection.SectionName);
                section.Configure(container);
            }
            catch (Exception ex)
            {
                // We use CorrelatedException because it gets rid of the message
                // from HRESULT.
                Exception e = CorrelatedException.Get(ex);
                // When called from the static initializer, m_Log has not been set yet, so this
                // failure goes to the event log path below.
                if (m_Log != null)
                {
                    m_Log.Error(
                        string.Format("LongitudePreviewProvider.GetUnityContainer encountered an error when retrieving the Unity configuration: {0}",
                                             e.ToString()));
                }
                else
                {
                    // Inner exception text is added only when present, so the event entry holds
                    // message, optional inner exception, then stack trace.
                    string eeStr = e.InnerException != null ? e.InnerException.ToString() + Environment.NewLine : string.Empty;
                    CorrelatedException.LogEvent(e.Message + Environment.NewLine + eeStr + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                }
            }
            return container;
        }

        public IWorkspace GetWorkspace()
        {
            try
            {
                // This will instantiate the logger used across the whole workspace.
                m_Log = UnityContainer.Resolve<ILogManager>().GetLogger("LongitudeWorkspaceProvider");

                // Get instance of Longitude preview service client. The client lives for the whole duration.
                m_Log.Info(string.Format("LongitudeWorkspaceProvider.GetWorkspace: {0}",
                                                        "Resolving ILongitudePreviewProviderServiceClient"));
                // Lifetime of the client comes from the Unity registration in configuration. The
                // workspace keeps whatever instance Resolve returns.
                ILongitudePreviewServiceClient longitudePreviewClient = UnityContainer.Resolve<ILongitudePreviewServiceClient>();

                // Longitude workspace provider
                m_Log.Info(string.Format("LongitudeWorkspacewProvider.GetWorkspace: {0}",
                                                        "Getting workspace"));
                
                // A new workspace object is created on every call. It holds only the resolved
                // client and has no other state.
                return new LongitudeWorkspace { LongitudeServiceClient = longitudePreviewClient};
            }
            catch (Exception ex)
            {
                // We use CorrelatedException because it gets rid of the message
                // from HRESULT.
                Exception e = CorrelatedException.Get(ex);
                if (m_Log != null)
                {
                    if (ex is InvalidOperationException)
                    {
                        // We want to give a more user friendly error when the issue is due to user error...that is, failing to properly
                        // configure the workspace [.config] file with the Unity container configuration.
                        m_Log.Error(
                            string.Format("There was an error resolving the unity instantiation: {0}",
                                          e.ToString()));
                    }
                    else
                    {
                        m_Log.Error(
                            string.Format("Error while getting workspace: {0}",
                                          e.ToString()));
                    }
                }
                else
                {
                    // Reached only if the logger itself could not be resolved. The entry has the
                    // same layout as in GetUnityContainer.
                    string eeStr = e.InnerException != null ? e.InnerException.ToString() + Environment.NewLine : string.Empty;
                    CorrelatedException.LogEvent(e.Message + Environment.NewLine + eeStr + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                }
            }

            // Any failure, whether in configuration, logger or client resolution, ends here.
            // Callers must handle a null workspace.
            return null;
        }
    }
}
