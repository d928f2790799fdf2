/*
 * Reads and changes the database connection and feature settings for the Longitude components in a
 * SharePoint farm. The connection string is read from the preview service application, found
 * through reflection. The server and database names are taken from that string. The change methods
 * store a connection string in the root web's property bag of the current site and then raise
 * ConnectionUpdated. Feature definitions supply a threading switch and the folder where settings
 * files are found.
 */
using RallaRen.Library.DAL.Configuration;
using Microsoft.Data.SqlClient;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RallaRen.Longitude.Sharepoint.Configuration
{
    // This class implements the IConfigurationManager interface and supports the modification and retrieval of
    // configuration data from physical locations.
    public class SPConfigurationManager : IConfigurationManager
    {

        private static readonly Guid FeatureID = new Guid("31CE75A5-5FBF-4FC5-AF24-EF0E8B98EAED");
        private static readonly Guid ApplicationFeatureID = new Guid("eed0d4e4-db2e-4fce-8195-a6008ed8a102");
        private static readonly Guid PreviewFeatureID = new Guid("012136c4-e455-41e1-b177-b7806f0409e5");

        private const string AntlrCallsThreadSafeNameTag = "AntlrCallsThreadSafe";

        private const string LongitudeDatabaseConnectionStringTag = "LongitudeDatabaseConnectionString";

        public string LongitudeDatabaseConnectionString
        {
            get
            {
                // The service is matched by its runtime type name, so the getter needs no
                // compile-time reference to the service's assembly.
                SPService previewService = SPFarm.Local.Services.FirstOrDefault(s => s.GetType().Name.Equals("LongitudePreviewService"));

                if (previewService == null)
                {
                    throw new InvalidOperationException("Couldn't find Smart Previews service in the farm");
                }

                // As with the service, only the first application whose type name matches is used.
                SPServiceApplication firstOrDefaultApplication = previewService.Applications.FirstOrDefault(a => a.GetType().Name.Equals("LongitudePreviewServiceApplication"));

                if (firstOrDefaultApplication == null)
                {
                    throw new InvalidOperationException($"Couldn't find Smart Previews Service Application associated with Smart Previews service (service Id=\"{previewService.Id}\")");
                }

                    // GetPreviewServiceSettings is looked up by name and called with no arguments.
                    // Its result is cast to a string dictionary, and the indexer throws
                    // KeyNotFoundException if the connection string key is absent.
                    return (firstOrDefaultApplication.GetType().GetMethod("GetPreviewServiceSettings").Invoke(firstOrDefaultApplication, null)
                        as Dictionary<string, string>)["DatabaseConnectionString"];
            }

        }

        public T ReadXmlFile<T>(string filename)
        {
            T obj = default(T);

            // The file is opened under the application pool identity. The result is carried out of
            // the delegate through the captured local.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
                    // The whole file must deserialize as T, or the serializer throws and nothing
                    // is returned.
                    obj = (T)serializer.Deserialize(fileStream);
                }
            });
            return obj;
        }

        /// <summary>
        /// Each use reads the connection string again through the service lookup. For "Data
        /// Source=sql01;Initial Catalog=Db" this returns "sql01", and LongitudeDatabaseName returns
        /// "Db".
        /// </summary>
        public string LongitudeServerName => string.IsNullOrEmpty(LongitudeDatabaseConnectionString)
                ? null
                : new SqlConnectionStringBuilder(LongitudeDatabaseConnectionString).DataSource;

        public string LongitudeDatabaseName => string.IsNullOrEmpty(LongitudeDatabaseConnectionString)
                ? null
                : new SqlConnectionStringBuilder(LongitudeDatabaseConnectionString).InitialCatalog;



        /// <summary>
        /// The default is true: the result is false only when the feature property exists and its
        /// value converts to false, for example "false".
        /// </summary>
        public bool AntlrCallsThreadSafe => SPFarm.Local.FeatureDefinitions[FeatureID].Properties[AntlrCallsThreadSafeNameTag] == null ||
                                            Convert.ToBoolean(SPFarm.Local.FeatureDefinitions[FeatureID].Properties[AntlrCallsThreadSafeNameTag].Value);

        public void ChangeDatabaseProperties(string serverName, string databaseName)
        {
            // Starting from the defaults means the stored string uses integrated security and a
            // 4096-byte packet size, whatever was stored before.
            SqlConnectionStringBuilder builder = CreateDefaultConnectionStringBuilder();
            builder.DataSource = serverName;
            builder.InitialCatalog = databaseName;
            // This needs a request context, because SPContext.Current supplies the site. Update
            // must follow, or the property-bag change is not saved.
            SPContext.Current.Site.RootWeb.AllProperties[LongitudeDatabaseConnectionStringTag] = builder.ConnectionString;
            SPContext.Current.Site.RootWeb.Update();
            OnConnectionUpdated();
        }

        public void ChangeDatabaseProperties(string connectionString)
        {
            // Throws if invalid
            new SqlConnectionStringBuilder(connectionString);
            // The string is stored exactly as given and is not merged with the defaults.
            SPContext.Current.Site.RootWeb.AllProperties[LongitudeDatabaseConnectionStringTag] = connectionString;
            SPContext.Current.Site.RootWeb.Update();
            OnConnectionUpdated();
        }

        private static SqlConnectionStringBuilder CreateDefaultConnectionStringBuilder()
        {
            return new SqlConnectionStringBuilder
            {
                PacketSize = 4096,
                IntegratedSecurity = true,
                PersistSecurityInfo = false,
                ApplicationName = "Longitude WFE Components",
            };
        }

        public event EventHandler ConnectionUpdated;

        private void OnConnectionUpdated()
        {
            if (ConnectionUpdated != null)
            {
                // Subscribers receive a new object as sender, not this manager.
                ConnectionUpdated(new object(), new EventArgs());
            }
        }

        /// <summary>
        /// This method determines the physical location of the Longitude preview settings file. Preview settings
        /// have moved across feature versions, so it is necessary to search all versions of the feature to find it.
        /// </summary>
        public string ConfigurationDirectory
        {
            get
            {
                // The lookups run in a fixed order: FeatureID first, then PreviewFeatureID, then
                // ApplicationFeatureID. The first installed definition wins.
                if (SPFarm.Local.FeatureDefinitions[FeatureID] != null)
                {
                    return SPFarm.Local.FeatureDefinitions[FeatureID].RootDirectory;
                }
                else if (SPFarm.Local.FeatureDefinitions[PreviewFeatureID] != null)
                {
                    return SPFarm.Local.FeatureDefinitions[PreviewFeatureID].RootDirectory;
                }
                else
                {
                    return SPFarm.Local.FeatureDefinitions[ApplicationFeatureID].RootDirectory;
                }

            }

        }
    }
}
