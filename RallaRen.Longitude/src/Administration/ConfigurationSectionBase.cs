/*
 * Base for configuration sections. Subclasses keep their settings in a shared hashtable and
 * override Validate, which does nothing here. They can use helpers that check a directory exists
 * or that a connection string can open a connection and run a query. CreateException lets each
 * subclass pick the exception type that reports a failed section.
 */
using System.Collections;
using Microsoft.Data.SqlClient;
using System.IO;

namespace RallaRen.Longitude.Administration
{
    public abstract class ConfigurationSectionBase
    {
        #region Members

        private const string DirectoryNotFound = "Could not find directory \"{0}\"";
        private const string InvalidConfigurationSection = "Some configuration settings are invalid";
        protected const string DefaultConnectionValidationQuery = "select  1;";

        /// <summary>
        /// Shared by subclasses and keyed by setting name. Reading a key that is not present
        /// returns null.
        /// </summary>
        protected Hashtable m_ConfigurationItems = new Hashtable();
        #endregion

        protected ConfigurationSectionBase()
        {
        }

        /// <summary>
        /// Validates the current instance.
        /// </summary>
        public virtual void Validate()
        {
        }

        protected void ValidateDirectory(string dirPath)
        {
            if (!Directory.Exists(dirPath))
            {
                throw new DirectoryNotFoundException(string.Format(DirectoryNotFound, dirPath));
            }
        }

        protected void ValidateConnectionString(string connectionStr)
        {
            ValidateConnectionString(connectionStr, DefaultConnectionValidationQuery);
        }

        /// <summary>
        /// Opens a connection and runs the query as a scalar. Success is shown only by returning:
        /// any failure to parse the string, connect or run the query throws from SqlClient. A null
        /// query falls back to the default one.
        /// </summary>
        protected void ValidateConnectionString(string connectionStr, string queryTemplate)
        {
            using (SqlConnection conn = new SqlConnection(connectionStr))
            {
                SqlCommand cmd = new SqlCommand(queryTemplate ?? DefaultConnectionValidationQuery, conn);
                conn.Open();
                cmd.ExecuteScalar();
            }
        }

        internal virtual ConfigurationException CreateException(System.Exception e)
        {
            return new ConfigurationLoadException(InvalidConfigurationSection, e);
        }
    }
}
