/*
 * Exercises the Longitude import server: configuration loading into the process-wide
 * ServerSettings.Current, import log summaries, import rule text, and matching pending import
 * files with SharePoint index rows, both from a table and from search databases. The constructor
 * writes a minimal configuration into a fresh temporary directory, and Load rewrites and reloads
 * it, so each test starts from settings that name that directory as the import source. Cache and
 * IndexReader are in-memory implementations of the interfaces the code under test reads from.
 * Pending files are named with a session number, a braced GUID and an original name, and the GUID
 * is what links a file to its index row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Office.Server.Search.Administration;
using RallaRen.Data;
using RallaRen.Library.DAL.Interface;
using RallaRen.Longitude.Administration;
using RallaRen.Longitude.Import;
using RallaRen.Longitude.Import.HashCalculation;
using RallaRen.Longitude.LogParsing;
using RallaRen.Longitude.SharepointProvider;
using Tests.Shared;
using Xunit;

namespace Longitude.Tests
{
    // One class: ServerSettings.Current is process-wide, so these run one after another.
    public class ImportServerTests : IDisposable
    {
        /// <summary>
        /// Every configuration written by Load uses this as the root element's default namespace.
        /// </summary>
        private const string Ns = "http://www.RallaRen.net/Longitude/Schemas/Configuration.xsd/V2.5";
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "lng-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Both subfolders exist before the first Load; ImportLogIsSummarised writes its log under
        /// Log.
        /// </summary>
        public ImportServerTests()
        {
            Directory.CreateDirectory(Path.Combine(m_Dir, "Conf"));
            Directory.CreateDirectory(Path.Combine(m_Dir, "Log"));
            Load("<ImportProcess><ImportSourceDirectory>" + m_Dir + "</ImportSourceDirectory></ImportProcess>");
        }

        public void Dispose() => Directory.Delete(m_Dir, true);

        /// <summary>
        /// Replaces the whole configuration file, so any section not passed is absent, then reloads
        /// the file into ServerSettings.Current.
        /// </summary>
        private void Load(string sections)
        {
            File.WriteAllText(ServerSettings.GetConfigurationFilePath(m_Dir), "<Configuration xmlns=\"" + Ns + "\">" + sections + "</Configuration>");
            ServerSettings.LoadServerSettings(m_Dir);
        }

        [Fact]
        public void ConfigurationSectionsAreReadAndCheckedAgainstTheSchema()
        {
            Assert.Equal(m_Dir, ServerSettings.Current.ImportProcess.ImportSourceDirectory);
            // The metadata file extension is not in the written file, so lmf is the default filled
            // in on load.
            Assert.Equal("lmf", ServerSettings.Current.ImportProcess.ImportMetadataFileExtension);
            // With no Database section, the property stays null rather than holding an empty
            // object.
            Assert.Null(ServerSettings.Current.Database);
            // An element the schema does not allow makes loading throw ConfigurationLoadException.
            Assert.Throws<ConfigurationLoadException>(() => Load("<ImportProcess><Unknown/></ImportProcess>"));
        }

        [Fact]
        public void SectionsWrittenSideBySideAreAllRead()
        {
            Load("<Database><ConnectionString>Data Source=sql01;Initial Catalog=Longitude;Integrated Security=True</ConnectionString></Database>" +
                "<ImportProcess><ImportSourceDirectory>" + m_Dir + "</ImportSourceDirectory></ImportProcess>");
            // ServerName comes from the Data Source part of the connection string.
            Assert.Equal("sql01", ServerSettings.Current.Database.ServerName);
            Assert.Equal(m_Dir, ServerSettings.Current.ImportProcess.ImportSourceDirectory);
        }

        /// <summary>
        /// Keyed by file path: a later Add for the same path overwrites, and a miss returns null.
        /// </summary>
        private class Cache : ILogSummaryCache
        {
            public readonly Dictionary<string, LogSummary> Items = new Dictionary<string, LogSummary>();
            public void AddLogSummary(string filePath, LogSummary logSummary) => Items[filePath] = logSummary;
            public LogSummary GetLogSummary(string filePath) => Items.TryGetValue(filePath, out var s) ? s : null;
        }

        [Fact]
        public void ImportLogIsSummarised()
        {
            File.WriteAllText(Path.Combine(m_Dir, "Log", "Conversion-240315.log"),
                "Importer Application: [10:00:00] Importing from C:\\in\r\n" +
                "Importer: [10:00:05] a.doc imported\r\n" +
                "Importer: [10:00:09] b.doc failed [bad file] x\r\n" +
                "Importer: [10:01:00] c.doc is sent to the Import Service\r\n" +
                "Importer Application: [10:02:30] Import completed.\r\n");
            var provider = new ImportLogFileProvider(ServerSettings.Current);
            // The date comes from the log file's name, and only one log exists even though up to
            // five dates are asked for.
            Assert.Equal(new[] { new DateTime(2024, 3, 15) }, provider.GetLatestLogDates(5));

            var cache = new Cache();
            LogSummary summary = LogSummaryCalculator.GetLogSummary(new DateTime(2024, 3, 15), provider, cache);
            // Both the imported line and the line sent to the Import Service count as imported;
            // the failed line counts once as failed.
            Assert.Equal(2, summary.ImportedDocsCount);
            Assert.Equal(1, summary.FailedDocsCount);
            // The duration runs from the first line's 10:00:00 to the completion line's 10:02:30,
            // which is 150 seconds.
            Assert.Equal(TimeSpan.FromSeconds(150), summary.ConversionDuration);
            // Computing the summary stores it in the cache under one key.
            Assert.Single(cache.Items);
            // A day with no log file makes GetLogSummary throw ArgumentException instead of
            // returning an empty summary.
            Assert.Throws<ArgumentException>(() => LogSummaryCalculator.GetLogSummary(new DateTime(2024, 3, 16), provider, cache));
        }

        [Fact]
        public void ImportRulesBecomeAConditionText()
        {
            RuleCollection rules = RuleCollection.Deserialize(
                "<RuleCollection Operator=\"AND\" xmlns=\"http://www.rallaren.com/RulesSchema\">" +
                "<Rule><PropertyName>Author</PropertyName><Operator>Equal</Operator><PropertyType>System.String</PropertyType><PropertyValue>O'Brien</PropertyValue></Rule>" +
                "<Rules Operator=\"OR\" Name=\"size\">" +
                "<Rule><PropertyName>Size</PropertyName><Operator>MoreThan</Operator><PropertyType>System.Int32</PropertyType><PropertyValue>40</PropertyValue></Rule>" +
                "<Rule><PropertyName>Ext</PropertyName><Operator>Like</Operator><PropertyType>System.String</PropertyType><PropertyValue>%.pdf</PropertyValue></Rule>" +
                "</Rules></RuleCollection>");
            // The nested OR group is written before the Author rule, and each group is
            // parenthesised. The apostrophe in the string value is doubled, the Int32 value is
            // unquoted, and Like becomes LIKE.
            Assert.Equal("(([Size] > 40  OR [Ext] LIKE '%.pdf' ) AND [Author] = 'O''Brien' )", rules.ToString());
            // Named groups can be found by Name, and rules within them by property name.
            Assert.Equal("Size", rules.FindCollectionByName("size").FindByPropertyName("Size").PropertyName);
        }

        private class IndexReader : IIndexReader
        {
            /// <summary>
            /// The same table is returned whatever session ID is asked for, and every delete
            /// reports success.
            /// </summary>
            public DataTable Table;
            public DataTable GetDocumentsBySessionID(int leastSessionID) => Table;
            public bool DeleteMetadata(string documentUri) => true;
        }

        [Fact]
        public void PendingFilesAreMatchedWithTheirIndexRows()
        {
            Guid known = Guid.NewGuid(), nested = Guid.NewGuid(), unknown = Guid.NewGuid();
            // Builds a pending file name from the session number, the braced GUID and an original
            // name, and writes the content.
            string File(int session, Guid id, string content)
            {
                string path = Path.Combine(m_Dir, session + "-{" + id + "}-doc.txt");
                System.IO.File.WriteAllText(path, content);
                return path;
            }
            // known has a matching index row, nested has a row naming a different path and size,
            // unknown has no row, and the session 8 file has no row either.
            string[] files = { File(7, known, "hello"), File(7, nested, "inner"), File(7, unknown, "x"), File(8, Guid.NewGuid(), "later") };
            var table = new DataTable();
            foreach (string c in new[] { "LongitudeIdentifier", "Size", "Path", "ContentSource", "ContentType", "ContentClass" }) table.Columns.Add(c);
            table.Rows.Add("{" + known + "}", "5", "http://sp/doc.txt", "src", "text/plain", "cls");
            table.Rows.Add("{" + nested + "}", "99", "http://sp/zip.zip", "src", "text/plain", "cls");

            var factory = new FileDocumentFactory { SharePointIndexReader = new IndexReader { Table = table } };
            // Files are handed over sorted by name, which puts the session 7 files before the
            // session 8 one.
            LoadResult result = factory.Load(files.OrderBy(f => Path.GetFileName(f)).ToArray());

            IFileDocument doc = Assert.Single(result.MatchingFiles);
            Assert.Equal("http://sp/doc.txt", doc.DocumentUrl);
            // The document's MD5 is that of its five-byte content, compared as lower-case hex.
            Assert.Equal("5d41402abc4b2a76b9719d911017c592", Md5HashCalculator.ToHexString(doc.MD5Hash).ToLowerInvariant());
            // Only the session 7 file with no index row is reported as not found; the session 8
            // file appears in neither list.
            Assert.Equal(new[] { files[2] }, result.FilesNotFound);
            // The file whose row does not match is deleted from disk, and it is neither matched
            // nor reported as not found.
            Assert.False(System.IO.File.Exists(files[1]));
        }

        [Fact]
        public void SsaModeMatchesAPendingFileWithSharePointsSearchDatabases()
        {
            using (var sql = new SqlServerStandIn())
            {
                // Connection string for the configuration database, which DatabaseCreationHelper
                // creates from the scripts along with the user-profile database.
                string configuration = sql.ConnectionString("LongitudeConfiguration");
                new DatabaseCreationHelper(DatabaseScripts.CreateConfigurationDatabaseInstance, DatabaseScripts.CreateConfigurationDatabase,
                    DatabaseScripts.CreateUserProfileDatabaseInstance, DatabaseScripts.CreateUserProfileDatabase, DatabaseScripts.CreatePreviewCacheDatabase,
                    DatabaseScripts.DeleteConfigurationDatabase, DatabaseScripts.DeletePreviewCacheDatabase, DatabaseScripts.RegisterPreviewCacheDatabase,
                    DatabaseScripts.RegisterUserProfilesDatabase).CreateDatabases(configuration, sql.ConnectionString("LongitudeUserProfiles"), "Documents");
                // The server configuration now points its Database section at the newly created
                // configuration database.
                Load("<Database><ConnectionString>" + configuration + "</ConnectionString></Database>\n<ImportProcess><ImportSourceDirectory>" + m_Dir + "</ImportSourceDirectory></ImportProcess>");
                // SharePoint's crawl of one document, in its search service application's databases.
                Guid id = Guid.NewGuid();
                var search = SearchServiceApplicationProxy.GetProxy(null);
                // The index is cleared so that only this test's row is present.
                search.Index.Clear();
                search.Index.Add(new Dictionary<string, object> { { "Path", "http://sp/docs/a.txt" }, { "LongitudeIdentifier", "{" + id + "}" }, { "SessionIdentifier", 3 },
                    { "Size", 5 }, { "LastModifiedTime", new DateTime(2024, 3, 15, 0, 0, 0, DateTimeKind.Utc) }, { "LngContentType", "text/plain" }, { "LngContentClass", "STS_ListItem_DocumentLibrary" } });
                // Writes the index into the two named search databases on the same server.
                search.CreateSearchDatabases(sql.ConnectionString("master"), "SearchAdmin", "SearchPropertyStore");

                // The search service page's settings, saved as UpdateFarmSettingsTask saves them.
                FarmManager.ReloadCurrentFarm();
                var settings = FarmManager.GetFarm(ServerSettings.Current.Database);
                // The settings object is loaded in SSA mode before its SharePoint section is cast
                // to SsaConfigurationSection.
                settings.LoadConfiguration(SearchServiceType.Ssa);
                ((SsaConfigurationSection)settings.Sharepoint).SetSsaDbSettings(sql.DataSource, "SearchAdmin", "SearchPropertyStore");
                settings.Sharepoint.SharedFolder = new List<string> { m_Dir };
                settings.Sharepoint.LongitudeAdministratorsGroup = "Longitude Administrators";
                // The current farm is loaded in the same mode before UpdateSettings applies the
                // edited settings to it.
                FarmManager.CurrentFarm.LoadConfiguration(SearchServiceType.Ssa);
                FarmManager.CurrentFarm.UpdateSettings(settings);

                // Session 3, the row's GUID and five bytes of content, matching the indexed row's
                // SessionIdentifier and Size.
                string file = Path.Combine(m_Dir, "3-{" + id + "}-a.txt");
                File.WriteAllText(file, "hello");
                // A fresh farm lookup supplies the index reader, so it reads through the SSA
                // database settings just saved.
                var factory = new FileDocumentFactory { SharePointIndexReader = FarmManager.GetFarm(ServerSettings.Current.Database).GetIndexReader() };
                IFileDocument doc = Assert.Single(factory.Load(new[] { file }).MatchingFiles);

                Assert.Equal("http://sp/docs/a.txt", doc.DocumentUrl);
                // LastModifiedDateTime is converted back to UTC and compared by date only, so the
                // local time zone does not affect the check.
                Assert.Equal(new DateTime(2024, 3, 15), doc.LastModifiedDateTime.ToUniversalTime().Date);
                Assert.Equal("text/plain", doc.ContentType);
            }
        }
    }
}
