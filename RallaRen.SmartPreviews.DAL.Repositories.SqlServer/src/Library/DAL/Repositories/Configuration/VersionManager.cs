using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Data;
using Microsoft.Data.SqlClient;
using RallaRen.Library.DAL.Repositories.Configuration;
using RallaRen.SmartPreviews.DAL.Repositories.Management;
using RallaRen.SmartPreviews.DAL.Repositories.SqlServer.DatabaseUpgradeScripts;
using log4net;

namespace RallaRen.Library.DAL.Repositories.Configuration
{
    /// <summary>
    /// Database Type
    /// </summary>
    public enum DatabaseType : byte
    {
        /// <summary>
        /// Configuration database
        /// </summary>
		Configuration = 0,
        /// <summary>
        /// Preview cache database
        /// </summary>
        PreviewCache = 1,
        /// <summary>
        /// User profiles database
        /// </summary>
        UserProfiles = 2,
    }

    /// <summary>
    /// Manages database versions and upgrades
    /// </summary>
    public class VersionManager
    {
        /// <summary>
        /// Constants
        /// </summary>
        private const string ResourcesNamespace = "RallaRen.Library.DAL.Repositories";
        private const string ResourceFileName = "UpgradeScript.sql";
        private const string ScriptsFolder = "DatabaseUpgradeScripts";
        /// <summary>
        /// This is returned when the database has no version function, for example one created
        /// before it existed.
        /// </summary>
        private const string DefaultDatabaseVersion = "8.3";
        private const string BaseFilePath = @"~//Resource//";
        private const int PostMinorVersion = 0;

        /// <summary>
        /// Database upgrade event holder
        /// </summary>
        public static event EventHandler<DatabaseUpgradedEventArgs> DatabaseUpgrading = delegate { };

        private static readonly ILog m_Log = LogManager.GetLogger(typeof(VersionManager));

        private static int m_BaseTimeoutSecs = 60;

        /// <summary>
        /// Script file location
        /// </summary>
        private static string ServerBaseFilePath { get; set; }

        /// <summary>
        /// Initialize file path and timeout
        /// </summary>
        /// <param name="filePath">Base file_path</param>
        public static void Initialize(string filePath)
        {
            Initialize(filePath, 60);
        }

        /// <summary>
        /// Initialize file path and timeout
        /// </summary>
        /// <param name="filePath">Base file path</param>
        /// <param name="baseTimeoutSecs">Base timeout for upgrading.</param>
        public static void Initialize(string filePath, int baseTimeoutSecs)
        {
            ServerBaseFilePath = filePath;
            m_BaseTimeoutSecs = baseTimeoutSecs;
        }

        /// <summary>
        /// Check upgraded required on database server
        /// </summary>
        /// <param name="configurationDbConnectionString">Configuration database connection string</param>
        public static bool IsUpgradeRequired(string configurationDbConnectionString)
        {
            // This reads the version from the given database, and the steps from the script
            // folders on disk.
            if (GetNextUpgradeSteps(ParseVersion(GetCurrentVersion(configurationDbConnectionString))).Count > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Get file directory name
        /// </summary>
        /// <param name="version">Target file version</param>
        private static string GetVersionDirectoryName(LongitudeDatabaseVersion version)
        {
            return $"{version.Major}.{version.Minor}";
        }

        /// <summary>
        /// Get next upgrade steps
        /// </summary>
        /// <param name="currentVersion">Current version</param>
        private static List<string> GetNextUpgradeSteps(LongitudeDatabaseVersion currentVersion)
        {
            var result = new List<string>();

            if (string.IsNullOrEmpty(ServerBaseFilePath))
            {
                throw new ApplicationException("ServerBaseFilePath is not initialized");
            }

            // The wildcard matches "Major.Minor.*" folders (the "Major.Minor" folder too). Only
            // folder names with exactly three dot-parts and a post-minor above the current one are
            // kept. These steps run before any minor or major step.
            var postMinorVersions =
                Directory.GetDirectories(ServerBaseFilePath,
                                         GetVersionDirectoryName(
                                             new LongitudeDatabaseVersion { Major = currentVersion.Major, Minor = currentVersion.Minor }) + ".*")
                    .Where(i => (Path.GetFileName(i).Split('.').Length == 3 && int.Parse(Path.GetFileName(i).Split('.')[2]) > currentVersion.PostMinor));

            result.AddRange(postMinorVersions.OrderBy(i => int.Parse(Path.GetFileName(i).Split('.')[2])).ToList());

            // This walks forward one minor at a time and recurses. If the next minor is missing,
            // it tries Major+1.0. The first gap in the chain stops the upgrade path. For example,
            // from 8.3 with folders 8.4 and 9.0 only, the path is 8.4 and then 9.0, because 8.5 is
            // missing.
            var newMinor = new LongitudeDatabaseVersion { Major = currentVersion.Major, Minor = currentVersion.Minor + 1 };
            var newMinorDir = Path.Combine(ServerBaseFilePath, GetVersionDirectoryName(newMinor));
            if (Directory.Exists(newMinorDir))
            {
                result.Add(newMinorDir);
                result.AddRange(GetNextUpgradeSteps(newMinor));
            }
            else
            {
                var newMajor = new LongitudeDatabaseVersion { Major = currentVersion.Major + 1, Minor = 0 };
                var newMajorDir = Path.Combine(ServerBaseFilePath, GetVersionDirectoryName(newMajor));
                if (Directory.Exists(newMajorDir))
                {
                    result.Add(newMajorDir);
                    result.AddRange(GetNextUpgradeSteps(newMajor));
                }
            }
            return result;
        }

        /// <summary>
        /// Updates database with script file
        /// </summary>
        /// <param name="databaseType">Database type</param>
        /// <param name="connectionString">Connection string</param>
        /// <param name="databaseName">Database name</param>
        public static void UpgradeDatabase(DatabaseType databaseType, string connectionString, string databaseName)
        {
            // The version is read once, so the step list is fixed before any upgrade runs.
            foreach (var nextStep in GetNextUpgradeSteps(ParseVersion(GetCurrentVersion(connectionString))))
            {
                var upgradeStepDir = new DirectoryInfo(nextStep);
                // The reflective custom step for a version runs before that version's SQL script.
                ExecuteAdvancedUpdateStep(databaseType, connectionString, upgradeStepDir.Name);
                ExecuteUpgradeScript(databaseType, connectionString, upgradeStepDir.Name, databaseName);
            }
        }

        private static IEnumerable<String> GetUpgradePath(string initialVersion, string targetVersion)
        {
            var initial = ParseVersion(initialVersion);
            var target = ParseVersion(targetVersion);
            if (initial.Major != target.Major)
            {
                throw new ApplicationException(string.Format("Upgrade path is not supported from {0} to {1} version.", initialVersion, targetVersion));
            }

            if (initial.Minor >= target.Minor)
            {
                m_Log.Info(string.Format("Upgrade from {0} to {1} version is not required.", initialVersion, targetVersion));
            }

            // Versions are produced only within the same major. For example, from 8.1 to 8.3 the
            // path is "8.2" and then "8.3". If the target is not above the initial version,
            // nothing is produced.
            for (var i = initial.Minor + 1; i <= target.Minor; i++)
            {
                yield return string.Format("{0}.{1}", target.Major, i);
            }
        }

        private static LongitudeDatabaseVersion ParseVersion(string version)
        {
            if (string.IsNullOrEmpty(version))
                throw new ArgumentException("Version can not be null or empty");
            var versionTokenz = version.Split('.');
            // A string without a dot throws IndexOutOfRangeException.
            var result = new LongitudeDatabaseVersion { Major = Int32.Parse(versionTokenz[0]), Minor = Int32.Parse(versionTokenz[1]) };

            if (versionTokenz.Length > 2)
            {
                result.PostMinor = Int32.Parse(versionTokenz[2]);
            }

            return result;
        }

        /// <summary>
        /// Returns current database version from configuration database.
        /// </summary>
        /// <param name="connectionString">Configuration DB connection string</param>
        /// <returns>Current database version</returns>
        public static string GetCurrentVersion(string connectionString)
        {
            try
            {
                // Only a database without the version function falls back to the default version;
                // any other failure, such as a connection failure, is thrown to the caller.
                return DatabaseHelper.ExecuteScalarSqlCommandText(connectionString, "SELECT [dbo].[fn_GetDatabaseVersion]()");
            }
            catch (SqlException e) when (e.Number == 4121)
            {
                m_Log.Warn("Version is not found.", e);
            }
            return DefaultDatabaseVersion;
        }

        /// <summary>
        /// Returns latest version of Longitude database file
        /// </summary>
        /// <returns>Required version</returns>
        public static string GetRequiredVersion()
        {
            var fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            return $"{fileVersion.ProductMajorPart}.{fileVersion.ProductMinorPart}";
        }

        /// <summary>
        /// Returns script data by name
        /// </summary>
        /// <param name="fileName">File name</param>
        public static string GetScriptContent(string fileName)
        {
            if (string.IsNullOrEmpty(ServerBaseFilePath))
            {
                throw new ApplicationException("ServerBaseFilePath is not initialized");
            }

            var path = Path.Combine(ServerBaseFilePath, fileName);

            if (!File.Exists(path))
            {
                throw new Exception($"Error: script file '{path}' has not found.");
            }
            using (var sr = new StreamReader(path))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Get upgrade script
        /// </summary>
        /// <param name="type">Database type</param>
        /// <param name="targetVersion">Target version.</param>
        private static string GetUpgradeScript(DatabaseType type, string targetVersion)
        {
            // The path is relative to ServerBaseFilePath, in the form
            // version\DatabaseType\UpgradeScript.sql.
            return GetScriptContent($"{targetVersion}\\{type.ToString()}\\{ResourceFileName}");
        }

        /// <summary>
        /// Execuit upgrade script
        /// </summary>
        /// <param name="type">Database type</param>
        /// <param name="connectionString">Database connection string</param>
        /// <param name="targetVersion">Target version</param>
        /// <param name="databaseName">Target database name</param>
        private static void ExecuteUpgradeScript(DatabaseType type, string connectionString, string targetVersion, string databaseName)
        {
            var script = GetUpgradeScript(type, targetVersion);
            if (string.IsNullOrEmpty(script))
                throw new ApplicationException(string.Format("Upgrade script is not found or empty. Database: {0}, version: {1}", type, targetVersion));

            var cmdTimeout = DefineTimeoutForTheDatabase(type, connectionString, m_BaseTimeoutSecs, targetVersion);
            m_Log.WarnFormat("Starting upgrade of the {0} db to the version {1}. Estimated timeout is {2} seconds.", databaseName, targetVersion, cmdTimeout);
            // The handler is detached in the finally block, so progress from later scripts is not
            // reported under this version.
            EventHandler<ScriptIsRunEventArgs> eventHandler = (sender, args) => DatabaseUpgrading(null, new DatabaseUpgradedEventArgs(databaseName, cmdTimeout, targetVersion, args));
            DatabaseHelper.ScriptIsRun += eventHandler;
            try
            {
                DatabaseHelper.ExecuteScript(script, connectionString, cmdTimeout);
                m_Log.Warn("Upgrade is finished");
            }
            finally
               {
                    DatabaseHelper.ScriptIsRun -= eventHandler;
               }
        }

		/// <summary>
		/// Provides custom SqlServer-specific database upgrade logic execution
		/// </summary>
		/// <param name="databaseType">Type of database to be upgraded</param>
		/// <param name="connectionString">Connection string to be used on database upgrading</param>
		/// <param name="targetVersion">Version to be assigned to upgraded database instance</param>
		/// <remarks>
		/// This method will reflectively look for a custom advanced upgrade step type and call it's 'Perform' method if found
		/// Type search template is:
		/// [UpgradeStepsNamespaceLocator namespace].V_[upgradeTargetMajor]_[upgradeTargetMinor].[DatabaseTypeName].UpgradeStep
		/// </remarks>
		private static void ExecuteAdvancedUpdateStep(DatabaseType databaseType, string connectionString, string targetVersion)
		{
			// The version dots become underscores. For example, 8.4 and Configuration give
			// ...V_8_4.Configuration.UpgradeStep.
			var advancedScriptTypeName = $"{typeof(UpgradeStepsNamespaceLocator).Namespace}.V_{targetVersion.Replace('.', '_')}.{databaseType}.UpgradeStep";

			m_Log.DebugFormat("Probing advanced upgrade step type: '{0}'.", advancedScriptTypeName);

			// Type.GetType with a name that has no assembly qualifier only searches the calling
			// assembly and mscorlib. A missing type is silently skipped.
			var advancedScriptType = Type.GetType(advancedScriptTypeName);
			if (advancedScriptType != null)
			{
				m_Log.Debug($"Executing advanced upgrade step '{advancedScriptType.FullName}'.");
				((IUpgradeStep)Activator.CreateInstance(advancedScriptType)).Perform(connectionString);
			}
		}

        /// <summary>
        /// Retreives database upgrade timeout
        /// </summary>
        /// <param name="type">Database type</param>
        /// <param name="connectionString">Database connection string</param>
        /// <param name="baseTimeoutSecs">Base timeout in seconds</param>
        /// <param name="targetVersion">Target version</param>
        /// <returns>Proper timeout value for DB upgrade</returns>
        public static int DefineTimeoutForTheDatabase(DatabaseType type, string connectionString, int baseTimeoutSecs, string targetVersion)
        {
            //Return base timeout in the case of default implementation
            return baseTimeoutSecs;
        }
    }
}
