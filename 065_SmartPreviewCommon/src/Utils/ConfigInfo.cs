namespace SmartPreview.Common.Utils
{
    /// <summary>
    /// Names of configuration entries; the values live in configuration storage, so renaming a
    /// member can break lookups that use its name.
    /// </summary>
    public enum ConfigInfo
    {
        Certificate,
        Fetchers,
        Tenant,
        TenantName,
        ConfigurationStorage,
        PreviewGenerationServiceUrl
    }
}
