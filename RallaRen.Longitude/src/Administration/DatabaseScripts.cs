using System.IO;

namespace RallaRen.Longitude.Administration
{
    /// <summary>
    /// The T-SQL scripts DatabaseCreationHelper runs to create, register and drop the configuration,
    /// user profiles and preview cache databases. Each is a .sql file embedded in this assembly;
    /// batches are separated by GO lines and the #...# / $(...) markers are filled in by the helper.
    /// </summary>
    public static class DatabaseScripts
    {
        public static string CreateConfigurationDatabaseInstance { get { return Read("CreateConfigurationDatabaseInstance"); } }
        // Each creation script holds only what its database's 8.3 upgrade script (RallaRen.SmartPreviews.DAL.Repositories.SqlServer, embedded here) does not do; that script follows it.
        public static string CreateConfigurationDatabase { get { return Read("CreateConfigurationDatabase") + "\nGO\n" + Read("Upgrade.Configuration"); } }
        public static string CreateUserProfileDatabaseInstance { get { return Read("CreateUserProfileDatabaseInstance"); } }
        public static string CreateUserProfileDatabase { get { return Read("CreateUserProfileDatabase") + "\nGO\n" + Read("Upgrade.UserProfiles"); } }
        public static string CreatePreviewCacheDatabase { get { return Read("CreatePreviewCacheDatabase") + "\nGO\n" + Read("Upgrade.PreviewCache"); } }
        public static string DeleteConfigurationDatabase { get { return Read("DeleteConfigurationDatabase"); } }
        public static string DeletePreviewCacheDatabase { get { return Read("DeletePreviewCacheDatabase"); } }
        public static string RegisterPreviewCacheDatabase { get { return Read("RegisterPreviewCacheDatabase"); } }
        public static string RegisterUserProfilesDatabase { get { return Read("RegisterUserProfilesDatabase"); } }

        private static string Read(string name)
        {
            using (Stream stream = typeof(DatabaseScripts).Assembly.GetManifestResourceStream("RallaRen.Longitude.DatabaseScripts." + name + ".sql"))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
