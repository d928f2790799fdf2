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
        public static string CreateConfigurationDatabase { get { return Read("CreateConfigurationDatabase"); } }
        public static string CreateUserProfileDatabaseInstance { get { return Read("CreateUserProfileDatabaseInstance"); } }
        public static string CreateUserProfileDatabase { get { return Read("CreateUserProfileDatabase"); } }
        public static string CreatePreviewCacheDatabase { get { return Read("CreatePreviewCacheDatabase"); } }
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
