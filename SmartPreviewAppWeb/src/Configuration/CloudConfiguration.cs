/*
 * Keeps the app's settings in CloudConfiguration.xml under App_Data of the web root, loaded
 * through ConfigureUtils and cached in a static field. GetExistingConfiguration reads the file on
 * the first call or when asked to reload. SaveConfiguration writes the file and empties the cache,
 * so the next read comes from the file.
 */
using System.IO;
using SmartPreview.Common.Utils;

namespace SmartPreviewAppWeb.Managers
{
    /// <summary>
    /// The app's stored settings (App_Data/CloudConfiguration.xml), values encrypted when an
    /// encryptor is configured.
    /// </summary>
    public class CloudConfiguration
    {
        public string onPremIPs { get; set; }
        public string previewService { get; set; }
        public string sourceName { get; set; }
        public string sourceLevel { get; set; }
        public string previewCertificate { get; set; }
    }

    public enum SetupMode
    {
        Sharepoint,
        SmartHub,
        Public
    }

    public static class ConfigUtil
    {
        private const string ConfigurationFile = "CloudConfiguration.xml";
        private static CloudConfiguration s_Configuration;

        private static string ConfigurationPath =>
            Path.Combine(Util.GetPathFromInstallationOrFromHttpContext(), "App_Data", ConfigurationFile);

        public static CloudConfiguration GetExistingConfiguration(bool reload)
        {
            if (reload || s_Configuration == null)
            {
                s_Configuration = ConfigureUtils<CloudConfiguration>.Load(ConfigurationPath);
            }
            return s_Configuration;
        }

        public static bool SaveConfiguration(CloudConfiguration config)
        {
            var saved = ConfigureUtils<CloudConfiguration>.Save(ConfigurationPath, config);
            // The cache is cleared whether or not the save succeeded, so a failed save leaves no
            // cached copy that differs from the file.
            s_Configuration = null;
            return saved;
        }
    }
}
