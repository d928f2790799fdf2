/*
 * Checks that the preview checker's document search finds a preview created by StoredPreview,
 * reaching it through an import server installation in a temporary folder. The test writes
 * Conf/Configuration.xml with the encrypted configuration connection string, sets the registry
 * Install value to the folder, resets ServerSettings and then calls DocumentSearchManager
 * directly. The finally block restores the value, resets the settings again and deletes the
 * folder.
 */
using System;
using System.IO;
using System.Security;
using Microsoft.Win32;
using RallaRen.Longitude.Administration;
using RallaRen.Longitude.PreviewChecker.BLL;
using RallaRen.Longitude.PreviewChecker.BLL.Entities;
using SmartPreview.Common.Security;
using Tests.Shared;
using Xunit;
using DocumentStatus = RallaRen.Longitude.PreviewChecker.BLL.Entities.DocumentStatus;

// The tests set the machine's registry value of the import server's install folder, which the programs read.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LongitudePrograms.Tests
{
    public class PreviewCheckerDatabaseTests : IClassFixture<SqlServerStandIn>
    {
        private readonly SqlServerStandIn m_Sql;

        public PreviewCheckerDatabaseTests(SqlServerStandIn sql) => m_Sql = sql;

        [Fact]
        public void PreviewCheckerFindsTheStoredPreviewThroughTheConfigurationAndPreviewDatabases()
        {
            // StoredPreview, built from the server's data source and the page text, supplies the
            // configuration connection string and the document URI used below.
            var preview = new StoredPreview(m_Sql.DataSource, "Quarterly figures.");
            string install = Path.Combine(Path.GetTempPath(), "pc-" + Guid.NewGuid().ToString("N"));
            string temp = Directory.CreateDirectory(Path.Combine(install, "Temp")).FullName;
            Directory.CreateDirectory(Path.Combine(install, "Log"));
            // The server's settings as the web administration saves them: the configuration database's connection string encrypted.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(install, "Conf")).FullName, "Configuration.xml"),
                "<Configuration xmlns=\"http://www.RallaRen.net/Longitude/Schemas/Configuration.xsd/V2.5\">\n<Database><ConnectionString>" +
                SecurityElement.Escape(SingleServerEncryptor.Encrypt(preview.Configuration)) + "</ConnectionString></Database>\n" +
                "<ImportProcess><ImportSourceDirectory>" + install + "</ImportSourceDirectory><ImportMetadataFileExtension>xml</ImportMetadataFileExtension>" +
                "<ImportTemporaryDirectory>" + temp + "</ImportTemporaryDirectory></ImportProcess></Configuration>");
            // The same subkey the import server fixture sets. CreateSubKey opens it, or creates it
            // when absent.
            var key = Registry.LocalMachine.CreateSubKey(@"Software\Rennetec RallaRen\Smart Previews Import Server");
            var installed = key.GetValue("Install");
            key.SetValue("Install", install);
            // Resets after the registry change, before DocumentSearchManager reads the server's
            // settings.
            ServerSettings.Reset();
            try
            {
                // The search behind the window's command (WPF's dispatcher does not run here).
                var result = new DocumentSearchManager(install).GetDocumentStatus(new DocumentSearchRequest(preview.DocumentUri));

                Assert.Equal(DocumentStatus.PreviewAvailable, result.Status);
                // At least one reference must come from the preview cache database and report
                // success.
                Assert.Contains(result.References, r => r.Source == ReferenceSource.PreviewCacheDatabase && r.Status == ReferenceStatus.Success);
            }
            finally
            {
                // The value is deleted when none existed before the test, or restored otherwise.
                if (installed == null) key.DeleteValue("Install"); else key.SetValue("Install", installed);
                ServerSettings.Reset();
                Directory.Delete(install, true);
            }
        }
    }
}
