/*
 * Checks license loading and validation against JSON files written into a per-test temporary
 * directory, which Dispose removes. Write builds one license with fixed fields and a chosen
 * signature, activation state and type. LicenseValidator, Util and LicenseManager then run against
 * that file, and the tests assert their verdicts, the normalised fields and the status message.
 */
using System;
using System.IO;
using LicenseUtils;
using RallaRen.Licensing.Shared;
using RallaRen.Licensing.Validator;
using Xunit;

namespace Licensing.Tests
{
    public class LicenseValidatorTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each test instance keeps tests from sharing license files.
        /// </summary>
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N"));

        public LicenseValidatorTests() => Directory.CreateDirectory(m_Dir);

        public void Dispose() => Directory.Delete(m_Dir, true);

        private string Write(string signature, string activation = "Registered", string type = "Subscription")
        {
            var path = Path.Combine(m_Dir, "license.json");
            // The products list repeats the product name in two casings and adds another name,
            // EndsOn is never and the grace period is negative, so normalisation has something to
            // change. A null signature leaves the Signature key out altogether.
            File.WriteAllText(path, "{\"License\":{\"Id\":\"1\",\"CustomerName\":\"C\",\"Products\":[\"SmartPreviews\",\"smartpreviews\",\"Other\"],"
                + "\"Type\":\"" + type + "\",\"DateFormat\":\"yyyy-MM-dd\",\"GeneratedOn\":\"2020-01-01\",\"EndsOn\":\"never\","
                + "\"GracePeriodInDays\":-3,\"ActivationState\":\"" + activation + "\"}" + (signature == null ? "" : ",\"Signature\":\"" + signature + "\"") + "}");
            return path;
        }

        [Fact]
        public void LicensesFailingBeforeTheSignatureCheckAreRefusedWithTheirReason()
        {
            var validator = new LicenseValidator();

            // A path with no file behind it is reported the same way as an unsigned license:
            // Unlicensed, with LicenseInvalid.
            var missing = validator.ValidateLicense(Product.SmartPreviews, Path.Combine(m_Dir, "none.json"));
            Assert.Equal(LicenseState.Unlicensed, missing.State);
            Assert.Equal(LicenseIssue.LicenseInvalid, missing.Issues);

            var unsigned = validator.ValidateLicense(Product.SmartPreviews, Write(null));
            Assert.Equal(LicenseState.Unlicensed, unsigned.State);
            Assert.Equal(LicenseIssue.LicenseInvalid, unsigned.Issues);

            // With a signature present but the state set to Unregistered, the issue reported is
            // LicenseUnregistered rather than a signature failure.
            var unregistered = validator.ValidateLicense(Product.SmartPreviews, Write("AAAA", "Unregistered"));
            Assert.Equal(LicenseState.Unlicensed, unregistered.State);
            Assert.Equal(LicenseIssue.LicenseUnregistered, unregistered.Issues);
        }

        [Fact]
        public void SignedLicenseCannotPassWithoutThePublicKey()
        {
            // A well-formed base64 signature gets past the earlier checks, so validation reaches
            // the signature check, and the test expects it to throw there.
            var path = Write(Convert.ToBase64String(new byte[256]));
            Assert.ThrowsAny<Exception>(() => new LicenseValidator().ValidateLicense(Product.SmartPreviews, path));
        }

        [Fact]
        public void LicenseInformationIsNormalised()
        {
            var license = new Util().GetLicenseInformation(Write("AAAA", type: "paidpoc")).License;

            // Products are kept only where they match SmartPreviews ignoring case; they stay in
            // their original order and the duplicate is not removed.
            Assert.Equal(new[] { "SmartPreviews", "smartpreviews" }, license.Products);
            Assert.Equal("PaidPOC", license.Type);
            Assert.Equal("2020-01-01", license.GeneratedOn);
            Assert.Null(license.EndsOn);
            Assert.Equal(0, license.GracePeriodInDays);
            // A type outside the recognised values becomes an empty string rather than staying as
            // written.
            Assert.Equal("", new Util().GetLicenseInformation(Write("AAAA", type: "gold")).License.Type);
        }

        [Fact]
        public void LicenseMessageIsNotValidAndRedWhenNoLicensePasses()
        {
            var installation = Path.Combine(m_Dir, "site");
            // The license is looked up under App_Data below the installation folder; the backslash
            // separator is written literally.
            var appData = installation + @"\App_Data";
            Directory.CreateDirectory(appData);
            File.Copy(Write(Convert.ToBase64String(new byte[256])), Path.Combine(appData, "license.json"));
            // The message is a text-and-colour pair. A license that fails validation yields the
            // not-valid template, formatted with an empty argument, in red.
            Assert.Equal((string.Format(LicenseManager.LicenseNotValid, ""), "red"), LicenseManager.MakeLicenseMessage(installation));
        }
    }
}
