/*
 * XML-serialized configuration section holding one connection string, stored encrypted in the base
 * hashtable under the ConnectionString key, which is also its XML element name. The plaintext
 * ConnectionString property decrypts on read and encrypts on write. ServerName and Name parse the
 * decrypted value. Validate decrypts the stored value and test-opens a connection with it.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

using SmartPreview.Common.Security;

namespace RallaRen.Longitude.Administration
{
    [XmlRoot("Database")]
    public class DatabaseConfigurationSection : XmlConfigurationSectionBase
    {
        #region Members

        public const string SectionName = "Database";
        private const string ConnectionStringElement = "ConnectionString";

        private const string InvalidDatabaseConfiguration = "The database configuration settings are invalid";

        #endregion

        #region Constructors

        public DatabaseConfigurationSection()
        {
        }

        public DatabaseConfigurationSection(string serverName, string databaseName)
        {
            ConnectionString = ConnectionStringHelper.GetConnectionString(serverName, databaseName);
        }

        public DatabaseConfigurationSection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        #endregion

        #region Configuration Properties

        /// <summary>
        /// Not serialized; only the encrypted form below reaches the XML. A null or empty
        /// assignment is ignored and the previous value is kept.
        /// </summary>
        [XmlIgnore]
        public string ConnectionString
        {
            get { return SingleServerEncryptor.Decrypt(EncryptedConnectionString); }
            set { if (!string.IsNullOrEmpty(value)) { EncryptedConnectionString = SingleServerEncryptor.Encrypt(value); } }
        }

        /// <summary>
        /// The XML serializer reads and writes this property, so the hashtable holds ciphertext.
        /// Null or empty assignments are ignored here too.
        /// </summary>
        [XmlElement(ConnectionStringElement)]
        public string EncryptedConnectionString
        {
            get { return (string)m_ConfigurationItems[ConnectionStringElement]; }
            set { if (!string.IsNullOrEmpty(value)) { m_ConfigurationItems[ConnectionStringElement] = value; } }
        }

        public string ServerName
        {
            get { return ConnectionStringHelper.GetServerName(ConnectionString); }
        }

        public string Name
        {
            get { return ConnectionStringHelper.GetDatabaseName(ConnectionString); }
        }
        #endregion

        #region Internal Methods

        internal void RemoveConnectionString()
        {
            // Writes null straight into the hashtable because both property setters ignore null.
            // After this, Validate skips the connection test.
            m_ConfigurationItems[ConnectionStringElement] = null;
        }

        #endregion
        
        #region Base class methods

        public override void Validate()
        {
            if (m_ConfigurationItems[ConnectionStringElement] != null)
            {
                try
                {
                    // Any failure, whether decrypting or connecting, is wrapped in a
                    // DatabaseConfigurationSectionException. With no stored value, Validate
                    // returns without checking anything.
                    ValidateConnectionString(SingleServerEncryptor.Decrypt(m_ConfigurationItems[ConnectionStringElement].ToString()));
                }
                catch (Exception e)
                {
                    throw new DatabaseConfigurationSectionException(InvalidDatabaseConfiguration, e);
                }
            }
        }

        internal override ConfigurationException CreateException(System.Exception e)
        {
            return new DatabaseConfigurationSectionException(InvalidDatabaseConfiguration, e);
        }

        #endregion
    }
}
