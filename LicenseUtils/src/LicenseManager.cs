/*
 * Checks the product license kept in an installation's App_Data folder and turns the validation
 * result into a message paired with a display color. MakeLicenseMessage runs the validator and
 * maps expired or invalid states, by their issue, to red messages. Otherwise it asks IsExpiredSoon
 * whether the license ends within 31 days, and falls back to a green valid message. Any exception
 * yields the generic invalid message in red.
 */
using System;
using RallaRen.Licensing.Shared;
using RallaRen.Licensing.Validator;

namespace LicenseUtils
{
    public static class LicenseManager
    {
        /// <summary>
        /// Each template takes the license type as {0}; the expiring-soon template also takes the
        /// day count as {1} and the unit word as {2}.
        /// </summary>
        public const string LicenseValid = "Your {0} license is valid.";
        public const string LicenseNotValid = "Your {0} SmartPreviews license is not valid. It may be corrupted or missing. Please refer to SmartPreviews Licensing documentation for more information.";
        public const string LicenseExpired = "Your {0} SmartPreviews license has expired. Please contact the Northwind Software Support team to renew license.";
        public const string LicenseExpiringSoon = "Your {0} SmartPreviews license will expire  in {1} {2}.";
        public const string LicenseExpiredGracePeriod = "Your {0} SmartPreviews license has expired and the product is running on grace period. Please contact the Northwind Software Support team to renew license.";

        public static (string, string) MakeLicenseMessage(string installationPath)
        {
            try
            {
                // Validation reads from the App_Data subfolder under the given installation path.
                string folderPath = $@"{installationPath}\App_Data";
                LicenseValidationResult license = new LicenseValidator().ValidateLicenseWithFolder(Product.SmartPreviews, folderPath);

                if (license.State == LicenseState.Expired || license.State == LicenseState.Invalid)
                {
                    if (license.Issues != null)
                    {
                        // The switch matches the whole Issues value: only GracePeriodExpired and
                        // Expired get their own wording, while the five listed issues and any
                        // unlisted value all end in the generic invalid message.
                        switch (license.Issues)
                        {
                            case LicenseIssue.UsageExceeded:
                            case LicenseIssue.VersionExpired:
                            case LicenseIssue.CommunityEditionNotSupported:
                            case LicenseIssue.ServerNameMissing:
                            case LicenseIssue.ServerNameNotMatching:
                                break;
                            case LicenseIssue.GracePeriodExpired:
                                return (string.Format(LicenseExpiredGracePeriod, license.License.Type), "red");
                            case LicenseIssue.Expired:
                                return (string.Format(LicenseExpired, license.License.Type), "red");
                            default:
                                return (string.Format(LicenseNotValid, license.License.Type), "red");
                        }

                        return (string.Format(LicenseNotValid, license.License.Type), "red");
                    }
                    else
                    {
                        return (string.Format(LicenseNotValid, license.License.Type), "red");
                    }
                }

                if (IsExpiredSoon(license, out int days))
                {
                    // Only a count of exactly 1 uses the singular "day"; 0 reads "0 days".
                    return (string.Format(LicenseExpiringSoon, license.License.Type, days, days == 1 ? "day" : "days"), "red");
                }
                return (string.Format(LicenseValid, license.License.Type), "green");
            }
            catch(Exception)
            {
                // No validation result is available here, so the license type placeholder is
                // filled with an empty string.
                return (string.Format(LicenseNotValid, ""), "red");
            }
        }

        private static bool IsExpiredSoon(LicenseValidationResult license, out int days)
        {
            // days stays 0 whenever false is returned.
            days = 0;
            if (license.State != LicenseState.Expired)
            {
                if (license.ExpirationDate != null)
                {
                    TimeSpan? timeSpan = license.ExpirationDate - DateTime.UtcNow;
                    // Fractional days are truncated: 30.7 days left gives 30 and true, 0.4 gives 0
                    // and true, while 31.0 or more returns false.
                    if (timeSpan.Value.TotalDays < 31)
                    {
                        days = (int)timeSpan.Value.TotalDays;
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
