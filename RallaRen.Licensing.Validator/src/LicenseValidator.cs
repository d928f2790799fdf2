/*
 * Decides whether a license file entitles the caller to a product, and on what terms.
 * ValidateLicense asks Util to load and normalize the JSON file. It rejects missing, unsigned or
 * unregistered licenses and verifies the RSA signature over the re-serialized license. It then
 * checks the product list, maps the Type string to a LicenseState, and finally applies expiry and
 * the license's own grace window. ValidateLicenseWithFolder runs that check over the .json files
 * in a folder and stops at the first result that is not Unlicensed.
 */
using RallaRen.Licensing.Shared;
using RallaRen.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

using System.Globalization;
using Newtonsoft.Json.Converters;
using Type = RallaRen.Licensing.Shared.Type;


namespace RallaRen.Licensing.Validator
{
    public class LicenseValidator : ILicenseValidator
    {
        /// <summary>
        /// Fallback returned by GetExpirationGracePeriodInDays when the app setting is absent or
        /// not an integer.
        /// </summary>
        private readonly int defaultExpirationGracePeriodInDays = 5;
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(LicenseValidator));

        /// <summary>
        /// Re-reads configuration on every access, because the getter calls
        /// GetExpirationGracePeriodInDays each time.
        /// </summary>
        private int ExpirationGracePeriodInDays => GetExpirationGracePeriodInDays();
       
        public  LicenseValidationResult ValidateLicense(Product product, string licenseFilePath)
        {
            _logger.Info("Validating License for product : "+ product.ToString());
            var validateLicenseResult = new LicenseValidationResult();
            // Starting as Unlicensed means every early return below reports Unlicensed unless a
            // later branch assigns another state.
            validateLicenseResult.State = LicenseState.Unlicensed;
            Util util = new Util();
            // Util returns null when the path is empty or the file does not exist; parse failures
            // arrive here as exceptions, not as null.
            var licenseContainer = (util.GetLicenseInformation(licenseFilePath));
            if (licenseContainer == null)
            {
                validateLicenseResult.State = LicenseState.Unlicensed;
                validateLicenseResult.Issues = LicenseIssue.LicenseInvalid;
                _logger.Warn("Validate License Error : License file not found");
                return validateLicenseResult;
            }
            var license = licenseContainer.License;
            if (license == null || string.IsNullOrEmpty(licenseContainer.Signature))
            {
                validateLicenseResult.State = LicenseState.Unlicensed;
                validateLicenseResult.Issues = LicenseIssue.LicenseInvalid;
                _logger.Warn("Validate License Error : Invalid License");
                return validateLicenseResult;
            }
            if (license.ActivationState == ActivationState.Unregistered)
            {
                validateLicenseResult.State = LicenseState.Unlicensed;
                validateLicenseResult.Issues = LicenseIssue.LicenseUnregistered;
                _logger.Warn("Validate License Error : Unregistered License");
                return validateLicenseResult;
            }
            // The public key comes from a resource embedded in the validator assembly, not from
            // any file beside the license.
            RSAParameters publickey = util.getPublicKey();
            // The signed bytes are the JSON of the License object that Util rebuilt, not the raw
            // file text, so a signature verifies only if it was computed over that exact
            // normalized serialization; ASCII encoding turns any non-ASCII character into '?'.
            var licenseContent = Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(license));
            var Signature = Convert.FromBase64String(licenseContainer.Signature);
            // True means the signature matched, so the if branch is the accepted path and the else
            // branch handles a mismatch.
            bool hasLicenseFileBeenTampered = util.VerifySignature(licenseContent, Signature, publickey);
            string dateFormat =(license.DateFormat);
            if (hasLicenseFileBeenTampered)
            {
                
                var expiryDate = license.EndsOn;
                // An EndsOn that is null or does not match DateFormat leaves ExpirationDate unset,
                // which later disables both the expiry and grace checks.
                if (DateTime.TryParseExact(expiryDate, dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None,
                        out var expirationDate))
                {
                    validateLicenseResult.ExpirationDate = expirationDate;
                }

                validateLicenseResult.GracePeriodGInDays = license.GracePeriodInDays;
                validateLicenseResult.RawLicensedData = JsonConvert.SerializeObject(license);
                validateLicenseResult.License = license;
                validateLicenseResult.User = license.CustomerName;
                List<string> licenseProductsList = new List<string>();
                // Products has already been filtered by Util to the four known product names.
                licenseProductsList.AddRange(license.Products.ToArray());
                var licenseProductsListString = licenseProductsList.Select(x => x.ToLower()).ToList();
                // Both sides are lowercased, so casing in the file does not affect the match
                // against the requested product.
                if (!licenseProductsListString.Contains(product.ToString().ToLower())){
                    validateLicenseResult.State = LicenseState.Unlicensed;
                    validateLicenseResult.Issues = LicenseIssue.LicenseInvalidProduct;
                    _logger.Warn("Validate License Error : Wrong Product");
                    return validateLicenseResult;
                }
                
                // Util sets Type to an empty string for any unrecognized value, so this catches
                // unknown types as well as missing ones.
                if (string.IsNullOrEmpty(license.Type))
                {
                    validateLicenseResult.State = LicenseState.Unlicensed;
                    validateLicenseResult.Issues = LicenseIssue.LicenseInvalidFormat;
                    _logger.Error(" Validate License Error : Invalid License format");
                    return validateLicenseResult;
                }
                else if (license.Type.ToLower() == Type.PaidPOC.ToString().ToLower())
                {
                    validateLicenseResult.State = LicenseState.PaidPOC;
                }
                else if (license.Type.ToLower() == Type.FreePOC.ToString().ToLower())
                {
                    validateLicenseResult.State = LicenseState.FreePOC;
                }
                else if (license.Type.ToLower() == Type.Subscription.ToString().ToLower())
                {
                    validateLicenseResult.State = LicenseState.Subscription;
                }
                else if (license.Type.ToLower() == Type.Internal.ToString().ToLower())
                {
                    validateLicenseResult.State = LicenseState.Internal;

                }
                else if (license.ActivationState== ActivationState.Unregistered)
                {
                    validateLicenseResult.State = LicenseState.Unlicensed;
                    validateLicenseResult.Issues = LicenseIssue.LicenseUnregistered;
                }
                else
                {
                    validateLicenseResult.State = LicenseState.Unlicensed;
                    _logger.Error(" Validate License Error : Invalid License State");
                }

                // With a null ExpirationDate the lifted comparison is false, so a license without
                // a parseable end date never expires here. Expiry overrides whatever state the
                // Type mapping chose. Example: EndsOn at the start of day 10 with
                // GracePeriodInDays 5 yields InGracePeriod after the start of day 5, and
                // Unlicensed with LicenseExpired after day 10.
                DateTime currentDateTime = DateTime.UtcNow;
               if(currentDateTime > validateLicenseResult.ExpirationDate)
                {
                    validateLicenseResult.State = LicenseState.Unlicensed;
                    validateLicenseResult.Issues = LicenseIssue.LicenseExpired;
                    _logger.Error("Validate License Error : License Expired .");
                }
                else if (validateLicenseResult.ExpirationDate.HasValue && currentDateTime > validateLicenseResult.ExpirationDate.Value.Subtract(TimeSpan.FromDays(validateLicenseResult.GracePeriodGInDays)))
                {
                    validateLicenseResult.State = LicenseState.InGracePeriod;
                    validateLicenseResult.Issues = LicenseIssue.LicenseInGracePeriod;
                    _logger.Error("Validate License Error : License Expired .");
                }
                
                return validateLicenseResult;
            }
            else
            {
                validateLicenseResult.State = LicenseState.Unlicensed;
                validateLicenseResult.Issues = LicenseIssue.LicenseNotMatching;
                // User is still filled, so callers can report whose license failed signature
                // verification.
                validateLicenseResult.User = license.CustomerName;
                _logger.Error("Validate License Error : Invalid License Signature");
            }
            return validateLicenseResult;
        }

        /// <summary>
        /// Files are visited in the order DirectoryInfo.GetFiles returns them, and the extension
        /// test ignores case. Any state other than Unlicensed counts as success, including
        /// InGracePeriod. If nothing succeeds, the caller gets the last .json file's result, or an
        /// unpopulated LicenseValidationResult when the folder has no .json files.
        /// </summary>
        public LicenseValidationResult ValidateLicenseWithFolder(Product product, string licenseFolderPath)
        {
            var licenseResult= new LicenseValidationResult();
            DirectoryInfo dir = new DirectoryInfo(licenseFolderPath);
            foreach (var fileInfo in dir.GetFiles())
            {
                if (fileInfo.Extension.ToLower() == ".json")
                {
                    licenseResult = ValidateLicense(product, fileInfo.FullName);
                    if (licenseResult.State != LicenseState.Unlicensed)
                    {
                        return licenseResult;
                    }
                }
            }
            return licenseResult;
        }

        private int GetExpirationGracePeriodInDays()
        {
            int expirationGracePeriodInDays;
            // The key is the literal text ExpirationGracePeriodInDays taken via nameof, so
            // renaming that property changes which setting is read.
            if (int.TryParse(ConfigurationManager.AppSettings[nameof(ExpirationGracePeriodInDays)], out expirationGracePeriodInDays))
            {
                return expirationGracePeriodInDays;
            }

            return defaultExpirationGracePeriodInDays;
        }

    }
}
