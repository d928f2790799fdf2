using System;

namespace RallaRen.Library.DAL.Configuration
{
    /// <summary>
    /// Where the host keeps the configuration database connection string and the configuration
    /// files.
    /// </summary>
    public interface IConfigurationManager
    {
        string LongitudeDatabaseConnectionString { get; }

        string ConfigurationDirectory { get; }

        /// <summary>
        /// Raised after the configuration database connection was changed.
        /// </summary>
        event EventHandler ConnectionUpdated;

        /// <summary>
        /// Deserializes the XML file into a T.
        /// </summary>
        T ReadXmlFile<T>(string filename);
    }
}
