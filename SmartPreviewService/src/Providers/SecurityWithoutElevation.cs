using RallaRen.LongitudePreviewServices.PreviewService.Interfaces;
using System;

namespace SmartPreviewService.Providers
{
    /// <summary>
    /// Security provider that runs code without elevation and ignores runtime messages
    /// </summary>
    public class SecurityWithoutElevation : ISecurityProvider, IFrameworkWrapper, IExtendedLoggingProvider
    {
        #region ISecurityProvider Members

        /// <summary>
        /// Runs the specified method, but without any elevation (system account) because its running on the Management Center
        /// </summary>
        /// <param name="method">The method.</param>
        public void RunWithElevatedPrivileges(Action method)
        {
            // The delegate runs on the caller's thread and under the caller's identity, and any
            // exception it throws reaches the caller.
            method();
        }

        #endregion

        #region ISecurityProvider Members

        public string GetApplicationPoolAccountName()
        {
            // Empty string, not null, is returned as the account name.
            return string.Empty;
        }

        #endregion

        #region IExtendedLoggingProvider Members

        /// <summary>
        /// Messages are discarded, so nothing logged through this provider is kept.
        /// </summary>
        public void LogString(string message)
        {
            // ignore
        }

        #endregion
    }
}
