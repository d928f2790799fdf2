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
        PreviewGenerationServiceUrl,
        // The pages read the stored connection string and service address under these names.
        PreviewGenerationToken = ConfigurationStorage,
        PreviewGenerationUrl = PreviewGenerationServiceUrl,
        // Kept in the application's appSettings under these names.
        SearchPreviewServiceUrl,
        SearchConextOpenWhiteConnectionString,
        dbConnectionString
    }
}
