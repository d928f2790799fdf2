namespace RallaRen.Licensing.Shared
{
    /// <summary>
    /// The signed body of a license file. Dates are kept as strings in DateFormat. The signature is
    /// checked over this object serialised as JSON, so the order of the properties is part of it.
    /// </summary>
    public class License
    {
        public string Id { get; set; }
        public string CustomerName { get; set; }
        public string[] Products { get; set; }
        public string Type { get; set; }
        public string DateFormat { get; set; }
        public string GeneratedOn { get; set; }
        public string EndsOn { get; set; }
        public int GracePeriodInDays { get; set; }
        public ActivationState ActivationState { get; set; }
    }

    /// <summary>
    /// A license file: the license and its base64 RSA/SHA-256 signature.
    /// </summary>
    public class LicenseContainer
    {
        public License License { get; set; }
        public string Signature { get; set; }
    }

    public class LicenseValidationResult
    {
        public LicenseState State { get; set; }
        public LicenseIssue? Issues { get; set; }
        public System.DateTime? ExpirationDate { get; set; }
        public int GracePeriodGInDays { get; set; }
        public string RawLicensedData { get; set; }
        public License License { get; set; }
        public string User { get; set; }
    }

    public interface ILicenseValidator
    {
        LicenseValidationResult ValidateLicense(Product product, string licenseFilePath);

        LicenseValidationResult ValidateLicenseWithFolder(Product product, string licenseFolderPath);
    }
}
