// Stand-in for SharePoint's PowerShell base (Microsoft.SharePoint.PowerShell.dll) and claims
// (Microsoft.SharePoint.Administration.Claims): the cmdlet base runs InternalProcessRecord.
using System;
using System.Management.Automation;
using System.Security.Principal;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.PowerShell
{
    public abstract class SPCmdlet : PSCmdlet
    {
        protected virtual bool RequireUserFarmAdmin() => false;

        protected abstract void InternalProcessRecord();

        /// <summary>
        /// RequireUserFarmAdmin is never consulted here, so InternalProcessRecord runs without the
        /// farm-administrator check that SharePoint's cmdlet base makes when that method returns
        /// true.
        /// </summary>
        protected override void ProcessRecord() => InternalProcessRecord();

        protected void ThrowTerminatingError(Exception exception, ErrorCategory category, object target) =>
            ThrowTerminatingError(new ErrorRecord(exception, exception.GetType().Name, category, target));

        protected void SkipProcessCurrentRecord() { }
    }

    /// <summary>An application pool given by name or object.</summary>
    public sealed class SPIisWebServiceApplicationPoolPipeBind
    {
        private readonly string m_Name;
        private readonly SPIisWebServiceApplicationPool m_Pool;

        public SPIisWebServiceApplicationPoolPipeBind(string name)
        {
            m_Name = name;
        }

        public SPIisWebServiceApplicationPoolPipeBind(SPIisWebServiceApplicationPool pool)
        {
            m_Pool = pool;
        }

        public SPIisWebServiceApplicationPool Read() => m_Pool ?? new SPIisWebServiceApplicationPool(m_Name);
    }
}

namespace Microsoft.SharePoint.Administration.Claims
{
    public class SPClaim
    {
        public SPClaim(string claimType, string value)
        {
            ClaimType = claimType;
            Value = value;
        }

        public string ClaimType { get; }

        public string Value { get; }
    }

    /// <summary>Encodes a Windows logon name as the user logon name claim ("i:0#.w|DOMAIN\user").</summary>
    public class SPClaimProviderManager
    {
        private const string LogonNameClaim = "http://schemas.microsoft.com/sharepoint/2009/08/claims/userlogonname";

        public static SPClaimProviderManager Local { get; } = new SPClaimProviderManager();

        public string GetUserIdentifierEncodedClaim(IIdentity identity) => "i:0#.w|" + identity.Name;

        /// <summary>
        /// Every claim is decoded as a user logon name claim, whatever its prefix says. The value
        /// is the text after the first '|', or the whole string when it has no '|'.
        /// </summary>
        public SPClaim DecodeClaim(string encodedClaim) => new SPClaim(LogonNameClaim, encodedClaim.Substring(encodedClaim.IndexOf('|') + 1));
    }
}
