/*
 * Gives fetchers a Windows account to read as. The account's name and password come from the
 * registration's parameters at construction. A subclass can log that account on and impersonate it
 * with ImpersonateValidUser, then revert with UndoImpersonation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace RallaRen.LongitudePreviewServices.LongitudeFetcherInterface
{
    /// <summary>
    /// A fetcher that reads as the account in its "name" (or "UserName") and "password" parameters.
    /// </summary>
    public abstract class SecuredFetcher : Fetcher
    {
        /// <summary>
        /// These two constants are passed to LogonUser as the logon type and the logon provider.
        /// </summary>
        private const int Logon32LogonInteractive = 2;
        private const int Logon32ProviderDefault = 0;

        protected string m_Username;
        protected string m_Password;

        private WindowsImpersonationContext m_ImpersonationContext;

        /// <summary>
        /// Without parameters the account fields stay null.
        /// </summary>
        protected SecuredFetcher()
        {
        }

        protected SecuredFetcher(List<NameValuePair<string, object>> parameters)
            : base(parameters)
        {
            // "UserName" is read only when "name" is missing or has a null value; key matching
            // ignores case.
            m_Username = GetParameter("name") ?? GetParameter("UserName");
            m_Password = GetParameter("password");
        }

        private string GetParameter(string key)
        {
            var parameter = Parameters.FirstOrDefault(p => p.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase));
            // A missing key gives the default pair, whose null value becomes null here. Any other
            // value goes through Convert.ToString, so a number becomes its text.
            return parameter.Value == null ? null : Convert.ToString(parameter.Value);
        }

        /// <summary>
        /// Logs the account on and impersonates it on this thread; false when the logon fails.
        /// </summary>
        protected bool ImpersonateValidUser(string userName, string domain, string password)
        {
            IntPtr token;
            if (!LogonUser(userName, domain, password, Logon32LogonInteractive, Logon32ProviderDefault, out token))
            {
                return false;
            }
            try
            {
                // The context is kept for UndoImpersonation; a second successful call replaces the
                // context already held.
                m_ImpersonationContext = new WindowsIdentity(token).Impersonate();
                return true;
            }
            finally
            {
                // The token handle is closed whether or not Impersonate throws.
                CloseHandle(token);
            }
        }

        protected void UndoImpersonation()
        {
            // Clearing the field makes further calls do nothing until the next impersonation.
            if (m_ImpersonationContext != null)
            {
                m_ImpersonationContext.Undo();
                m_ImpersonationContext = null;
            }
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
