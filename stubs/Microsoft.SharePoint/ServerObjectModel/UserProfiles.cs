// Stand-in for SharePoint Server's user profile service (Microsoft.Office.Server.UserProfiles.dll) and
// its unified logging (Microsoft.Office.Server.Diagnostics): one profile per account, kept in memory and
// made the first time the account is looked up (as the host does when a user signs in), with its property
// values, and the service application's proxy as the farm lists it; portal log lines go to the process's
// trace listeners.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Microsoft.Office.Server.Administration
{
    public class UserProfileApplicationProxy : SPIisWebServiceApplicationProxy
    {
        public override string TypeName => "User Profile Service Application Proxy";
    }
}

namespace Microsoft.Office.Server.UserProfiles
{
    public class ProfileLoader
    {
        private static readonly UserProfileManager s_Manager = new UserProfileManager();

        /// <summary>The farm's user profile service, reached from a service context; none without one.</summary>
        public static ProfileLoader GetProfileLoader(SPServiceContext serviceContext) => serviceContext == null ? null : new ProfileLoader();

        public UserProfileManager GetUserProfileManager() => s_Manager;
    }

    public class UserProfileManager
    {
        private readonly Dictionary<string, UserProfile> m_Profiles = new Dictionary<string, UserProfile>(StringComparer.OrdinalIgnoreCase);

        public UserProfile GetUserProfile(string accountName)
        {
            if (accountName == null)
                throw new ArgumentNullException(nameof(accountName));
            lock (m_Profiles)
            {
                if (!m_Profiles.TryGetValue(accountName, out var profile))
                    m_Profiles.Add(accountName, profile = new UserProfile());
                return profile;
            }
        }
    }

    public class UserProfile
    {
        private readonly Dictionary<string, UserProfileValueCollection> m_Values = new Dictionary<string, UserProfileValueCollection>(StringComparer.OrdinalIgnoreCase);

        public Guid ID { get; } = Guid.NewGuid();

        /// <summary>The property's values; set Value to change it.</summary>
        public UserProfileValueCollection this[string propertyName]
        {
            get
            {
                lock (m_Values)
                {
                    if (!m_Values.TryGetValue(propertyName, out var values))
                        m_Values.Add(propertyName, values = new UserProfileValueCollection());
                    return values;
                }
            }
        }
    }

    public class UserProfileValueCollection
    {
        public object Value { get; set; }

        public override string ToString() => Convert.ToString(Value);
    }
}

namespace Microsoft.Office.Server.Diagnostics
{
    public static class PortalLog
    {
        public static void LogString(string message) => Trace.WriteLine(message, "PortalLog");
    }
}
