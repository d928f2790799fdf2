using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RallaRen.Library.DAL.Repositories.Configuration;
using Xunit;

namespace Storage.Tests
{
    public class UpgradeTests
    {
        [Fact]
        public void UpgradeIsRequiredOnlyForVersionFoldersAfterTheDatabaseVersion()
        {
            string root = Path.Combine(Path.GetTempPath(), "upgrades-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "8.2"));
            Directory.CreateDirectory(Path.Combine(root, "8.3"));
            // No SQL Server answers here, so the database counts as the default version 8.3.
            const string noServer = "Server=127.0.0.1,1;Database=Configuration;Connect Timeout=1";
            VersionManager.Initialize(root);

            Assert.False(VersionManager.IsUpgradeRequired(noServer));
            Directory.CreateDirectory(Path.Combine(root, "8.3.1"));
            Assert.True(VersionManager.IsUpgradeRequired(noServer));
        }

        [Fact]
        public void ShippedUpgradeScriptsLoadForEveryDatabaseAndSplitIntoWholeBatches()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "063_RallaRen")))
            {
                dir = dir.Parent;
            }
            VersionManager.Initialize(Path.Combine(dir.FullName, "063_RallaRen/src/SmartPreviews/DAL/Repositories/SqlServer/DatabaseUpgradeScripts"));

            foreach (DatabaseType type in Enum.GetValues(typeof(DatabaseType)))
            {
                var batches = DatabaseHelper.GetCommands(VersionManager.GetScriptContent($"8.3\\{type}\\UpgradeScript.sql"));
                Assert.Contains(batches, b => b.Contains("fn_GetDatabaseVersion"));
                // A procedure or function must open its batch; only comments may come before it.
                Assert.All(batches.Where(b => b.Contains("CREATE OR ALTER")), b =>
                    Assert.StartsWith("CREATE OR ALTER", Regex.Replace(b, @"^(\s*--[^\n]*\n)*\s*", "")));
            }
        }
    }
}
