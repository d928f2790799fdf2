/*
 * Converts the preview certificate between base64 PFX text and X509Certificate2. Load reads the
 * base64 string from stored configuration, Deserialize loads it through a temporary file, and
 * Serialize exports it back.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;
using System.Security.Cryptography.X509Certificates;
using SmartPreviewAppWeb.Authorization;
using SmartPreviewAppWeb.Proxy;
using SmartPreviewAppWeb.Utilities;

namespace SmartPreviewAppWeb.Managers
{
    public class CertificateManager
    {
        public static X509Certificate2 Load(SecurityContext securityContext)
        {
            var config = new ConfigManager(securityContext).LoadConfiguration();

            var certString = config.previewCertificate;

            return Deserialize(certString);
        }

        public static X509Certificate2 Deserialize(string certificateString)
        {
            // Throws FormatException when the text is not valid base64.
            var certBytes = Convert.FromBase64String(certificateString);
            var tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                File.WriteAllBytes(tempPath, certBytes);
                // Loaded with no password and as Exportable, which lets Serialize export the
                // private key to PFX again.
                return new X509Certificate2(tempPath, (string)null, X509KeyStorageFlags.Exportable);
            }
            finally
            {
                // Runs even when loading fails, so the temporary file is removed either way.
                File.Delete(tempPath);
            }
        }

        public static string Serialize(object certif)
        {
            var certificate = (X509Certificate2)certif;
            var certificateBytes = certificate.Export(X509ContentType.Pfx);

            return Convert.ToBase64String(certificateBytes);
        }

    }
}
