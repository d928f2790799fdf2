using System;
using System.IO;
using RallaRen.Licensing.Shared;
using RallaRen.Licensing.Validator;

namespace RallaRen.SmartPreviewsHybrid.Cloud.Managers
{
    /// <summary>
    /// Checks the licence text that the preview service's GetLicense returns.
    /// </summary>
    public static class LicenseUtils
    {
        /// <summary>
        /// True unless the licence validates for SmartPreviews through the licence validator; an
        /// empty licence is invalid.
        /// </summary>
        public static bool IsLicenseInvlaid(string licenseData)
        {
            if (string.IsNullOrWhiteSpace(licenseData))
                return true;

            var licenseFile = Path.GetTempFileName();
            try
            {
                File.WriteAllText(licenseFile, licenseData);
                var result = new LicenseValidator().ValidateLicense(Product.SmartPreviews, licenseFile);
                switch (result.State)
                {
                    case LicenseState.FreePOC:
                    case LicenseState.PaidPOC:
                    case LicenseState.Subscription:
                    case LicenseState.Internal:
                    case LicenseState.InGracePeriod:
                        return false;
                    default:
                        return true;
                }
            }
            catch (Exception)
            {
                return true;
            }
            finally
            {
                File.Delete(licenseFile);
            }
        }
    }
}
