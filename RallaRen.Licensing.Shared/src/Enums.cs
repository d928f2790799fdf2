namespace RallaRen.Licensing.Shared
{
    /// <summary>
    /// Products a license can name; a license file lists them by these names, in any case.
    /// </summary>
    public enum Product
    {
        SmartHub,
        ConnectivityHub,
        AutoClassifier,
        SmartPreviews
    }

    /// <summary>
    /// License types; the file's "Type" field is matched to these names, ignoring case.
    /// </summary>
    public enum Type
    {
        FreePOC,
        PaidPOC,
        Subscription,
        Internal
    }

    public enum ActivationState
    {
        Unregistered,
        Registered
    }

    /// <summary>
    /// Outcome of a validation. Unlicensed comes first, so a result no check has set is unlicensed.
    /// </summary>
    public enum LicenseState
    {
        Unlicensed,
        FreePOC,
        PaidPOC,
        Subscription,
        Internal,
        InGracePeriod,
        Expired,
        Invalid
    }

    /// <summary>
    /// Why a license was refused or flagged.
    /// </summary>
    public enum LicenseIssue
    {
        LicenseInvalid,
        LicenseUnregistered,
        LicenseNotMatching,
        LicenseInvalidProduct,
        LicenseInvalidFormat,
        LicenseExpired,
        LicenseInGracePeriod,
        Expired,
        GracePeriodExpired,
        UsageExceeded,
        VersionExpired,
        CommunityEditionNotSupported,
        ServerNameMissing,
        ServerNameNotMatching
    }
}
