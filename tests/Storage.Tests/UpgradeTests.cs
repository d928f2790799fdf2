/*
 * Tests the database version checks and the upgrade runner against databases served by the
 * SqlServerStandIn class fixture, which all tests in the class share. The first test creates the
 * databases the way the administration site does and points the version manager at a temporary
 * folder of version folders. It then adds a later step and upgrades. The second test reads the
 * version of a database without the version function and of one that cannot be reached. The third
 * loads the shipped upgrade scripts and checks how they split into batches.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RallaRen.Library.DAL.Repositories.Configuration;
using RallaRen.Longitude.Administration;
using Tests.Shared;
using Xunit;

namespace Storage.Tests
{
    public class UpgradeTests : IClassFixture<SqlServerStandIn>
    {
        private readonly SqlServerStandIn _sql;

        public UpgradeTests(SqlServerStandIn sql) { _sql = sql; }

        [Fact]
        public void UpgradeRunsTheStepsAfterTheVersionThatTheCreatedDatabaseRecords()
        {
            // Created as the web administration creates it: at the shipped scripts' version, 8.3.
            string configuration = _sql.ConnectionString("Configuration"), profiles = _sql.ConnectionString("Profiles");
            new DatabaseCreationHelper(DatabaseScripts.CreateConfigurationDatabaseInstance, DatabaseScripts.CreateConfigurationDatabase,
                DatabaseScripts.CreateUserProfileDatabaseInstance, DatabaseScripts.CreateUserProfileDatabase, DatabaseScripts.CreatePreviewCacheDatabase,
                DatabaseScripts.DeleteConfigurationDatabase, DatabaseScripts.DeletePreviewCacheDatabase, DatabaseScripts.RegisterPreviewCacheDatabase,
                DatabaseScripts.RegisterUserProfilesDatabase).CreateDatabases(configuration, profiles, "Files");
            // The upgrade root holds one folder per version. The empty 8.2 and 8.3 folders add
            // nothing beyond the created version, so no upgrade is required yet.
            string root = Path.Combine(Path.GetTempPath(), "upgrades-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "8.2"));
            Directory.CreateDirectory(Path.Combine(root, "8.3"));
            // Each test points the manager at its own root, so no test relies on another's
            // setting.
            VersionManager.Initialize(root);
            Assert.False(VersionManager.IsUpgradeRequired(configuration));

            // A later post-minor step: its script runs on the configuration database and records its version.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "8.3.1", "Configuration")).FullName, "UpgradeScript.sql"),
                "CREATE OR ALTER FUNCTION dbo.fn_GetDatabaseVersion() RETURNS varchar(20) AS BEGIN RETURN '8.3.1' END\nGO\n");
            // Only the 8.3.1 folder was added, and it is later than the recorded version, so an
            // upgrade is now required.
            Assert.True(VersionManager.IsUpgradeRequired(configuration));
            VersionManager.UpgradeDatabase(DatabaseType.Configuration, configuration, "Configuration database");

            // The version is read from the function that the step redefined, so this shows the
            // step's script ran.
            Assert.Equal("8.3.1", VersionManager.GetCurrentVersion(configuration));
            Assert.False(VersionManager.IsUpgradeRequired(configuration));
        }

        [Fact]
        public void VersionIsTheDefaultOnlyForADatabaseWithoutTheVersionFunction()
        {
            // Creates an empty database, which therefore has no version function.
            DatabaseHelper.ExecuteScript("CREATE DATABASE Versionless\nGO\n", _sql.ConnectionString("master"), 60);
            Assert.Equal("8.3", VersionManager.GetCurrentVersion(_sql.ConnectionString("Versionless")));
            // A database that can't be read is not taken for an old one.
            Assert.Throws<Microsoft.Data.SqlClient.SqlException>(() => VersionManager.GetCurrentVersion(_sql.ConnectionString("Unreachable")));
        }

        [Fact]
        public void ShippedUpgradeScriptsLoadForEveryDatabaseAndSplitIntoWholeBatches()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the output folder until it finds the folder of the SQL Server
            // data-access project.
            while (!Directory.Exists(Path.Combine(dir.FullName, "RallaRen.SmartPreviews.DAL.Repositories.SqlServer")))
            {
                dir = dir.Parent;
            }
            VersionManager.Initialize(Path.Combine(dir.FullName, "RallaRen.SmartPreviews.DAL.Repositories.SqlServer/src/SmartPreviews/DAL/Repositories/SqlServer/DatabaseUpgradeScripts"));

            foreach (DatabaseType type in Enum.GetValues(typeof(DatabaseType)))
            {
                // Each database type has its own upgrade script in the 8.3 folder. GetCommands
                // splits the script text into batches.
                var batches = DatabaseHelper.GetCommands(VersionManager.GetScriptContent($"8.3\\{type}\\UpgradeScript.sql"));
                Assert.Contains(batches, b => b.Contains("fn_GetDatabaseVersion"));
                // A procedure or function must open its batch; only comments may come before it.
                Assert.All(batches.Where(b => b.Contains("CREATE OR ALTER")), b =>
                    Assert.StartsWith("CREATE OR ALTER", Regex.Replace(b, @"^(\s*--[^\n]*\n)*\s*", "")));
            }
        }
    }
}
