using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using SmartPreview.Common.Security;

namespace SmartPreview.Common.Utils
{
    /// <summary>
    /// Settings of the preview service (App_Data/FetcherConfiguration.xml and appSettings) and the
    /// "key:value;key:value" parameter strings of the fetchers, where '\' escapes ':' and ';'.
    /// </summary>
    public static partial class Util
    {
        private const string ConfigurationFile = "FetcherConfiguration.xml";
        private static configuration s_Configuration;

        /// <summary>
        /// The folder the application is installed in: the web application's root.
        /// </summary>
        public static string GetPathFromInstallationOrFromHttpContext()
        {
            if (HttpContext.Current != null)
            {
                return HttpContext.Current.Server.MapPath("~");
            }
            return HttpRuntime.AppDomainAppPath ?? AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// The stored configuration, or null when there is none. With reload false the copy read
        /// before is returned, if any.
        /// </summary>
        public static configuration GetExistingConfiguration(bool reload)
        {
            if (reload || s_Configuration == null)
            {
                s_Configuration = ConfigureUtils<configuration>.Load(Path.Combine(GetPathFromInstallationOrFromHttpContext(), "App_Data", ConfigurationFile));
            }
            return s_Configuration;
        }

        /// <summary>
        /// A value of the given configuration, decrypted; entries that the file does not hold are
        /// read from appSettings.
        /// </summary>
        public static string GetConfigurationItem(configuration config, ConfigInfo item)
        {
            switch (item)
            {
                case ConfigInfo.ConfigurationStorage:
                    return SingleServerEncryptor.Decrypt(config.ConfigurationStorage);
                case ConfigInfo.PreviewGenerationServiceUrl:
                    return config.PreviewGenerationServiceUrl;
                case ConfigInfo.Certificate:
                    return SingleServerEncryptor.Decrypt(config.previewCertificate?.encryptedPassword);
                default:
                    return ConfigurationManager.AppSettings[item.ToString()];
            }
        }

        public static string GetConfiguration(ConfigInfo item)
        {
            return GetConfigurationItem(GetExistingConfiguration(false) ?? new configuration(), item);
        }

        /// <summary>
        /// The fetchers a new installation starts with: files by file:// and web pages by http.
        /// </summary>
        public static configurationFetcher[] CreateDefaultFetchers()
        {
            return new[]
            {
                new configurationFetcher { name = "FileSystem", urlPrefix = "file://", assembly = "SmartPreviewService", className = "SmartPreviewService.Fetchers.FileSystemFetcher", settings = string.Empty },
                new configurationFetcher { name = "SharePoint", urlPrefix = "http", assembly = "SmartPreviewService", className = "SmartPreviewService.Fetchers.SharePointFetcher", settings = string.Empty }
            };
        }

        /// <summary>
        /// Copies the configuration's fetchers into fetchersToWrite, puts the given fetcher (its
        /// settings encrypted) in the last place and makes that the configuration's fetcher list.
        /// </summary>
        public static void UpdateConfigurationFetchers(configuration config, configurationFetcher[] fetchersToWrite, string assembly, string name, string className, string urlPrefix, string settings)
        {
            var existing = config.Fetchers ?? new configurationFetcher[0];
            Array.Copy(existing, fetchersToWrite, Math.Min(existing.Length, fetchersToWrite.Length - 1));
            fetchersToWrite[fetchersToWrite.Length - 1] = new configurationFetcher
            {
                assembly = assembly,
                name = name,
                className = className,
                urlPrefix = urlPrefix,
                settings = SingleServerEncryptor.Encrypt(settings)
            };
            config.Fetchers = fetchersToWrite;
        }

        public static bool IsNullOrEmptyInput(params string[] inputs)
        {
            return inputs.Any(string.IsNullOrEmpty);
        }

        /// <summary>
        /// Escapes ':' and ';' so the value can stand in a parameter string.
        /// </summary>
        public static string EscapeSpecialCharacters(string value)
        {
            return value?.Replace(":", "\\:").Replace(";", "\\;");
        }

        /// <summary>
        /// The parameter string without the entries of the given key.
        /// </summary>
        public static string RemoveSpecificParameter(string parameters, string key)
        {
            return string.Join(";", SplitUnescaped(parameters ?? string.Empty, ';')
                .Where(entry => entry.Trim().Length > 0 && !string.Equals(Unescape(SplitUnescaped(entry, ':')[0]).Trim(), key, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// The URL-decoded path, or the path as given when it cannot be decoded.
        /// </summary>
        public static string TryDecodePath(string path)
        {
            try
            {
                return Uri.UnescapeDataString(path);
            }
            catch (Exception)
            {
                return path;
            }
        }

        public static string GetSmartPreviewsVersion()
        {
            return typeof(Util).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Splits at the separators that no '\' escapes; the parts keep their escapes.
        /// </summary>
        private static List<string> SplitUnescaped(string text, char separator)
        {
            var parts = new List<string>();
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\')
                {
                    i++;
                }
                else if (text[i] == separator)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start));
            return parts;
        }

        private static string Unescape(string text)
        {
            return text.Replace("\\:", ":").Replace("\\;", ";");
        }
    }
}
