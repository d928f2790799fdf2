using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Common;
using System.Globalization;

using RallaRen.Longitude.SharepointProvider.Common;

namespace RallaRen.Longitude.SharepointProvider
{
    /// <summary>
    /// Caches managed properties ids
    /// </summary>
    public class ManagedPropertyCache
    {
        #region constants

        private const string MissingProperties = "Property {0} was not found in the SharePoint index";

        #endregion

        #region private members

        /// <summary>
        /// Dictionary that stores the PID and the managed property name
        /// </summary>
        private Hashtable m_PropertyIds;

        /// <summary>
        /// Connection for reading the MSSManagedProperties table
        /// </summary>
        private DbConnection m_Connection;

        #endregion

        #region public properties

        /// <summary>
        /// The Connection used to discover properties
        /// </summary>
        public DbConnection Connection
        {
            get { return m_Connection; }
            set { m_Connection = value; }
        }

        #endregion

        #region constructors

        /// <summary>
        /// Creates an instance of ManagedPropertyCache
        /// </summary>
        public ManagedPropertyCache()
        {
            // Names are matched without regard to case, so "Size" and "size" share one cached id.
            m_PropertyIds = CollectionsUtil.CreateCaseInsensitiveHashtable();
        }

        /// <summary>
        /// Creates a new instance of ManagedPropertyCache
        /// </summary>
        /// <param name="connection">The connection to read managed properties table</param>
        public ManagedPropertyCache(DbConnection connection)
        {
            // The connection is only stored here; AddPropertiesToCache opens and closes it on each
            // cache miss.
            Connection = connection;
            m_PropertyIds = CollectionsUtil.CreateCaseInsensitiveHashtable();
        }

        #endregion

        #region public methods

        /// <summary>
        /// Gets the id of the specified managed property name.
        /// If the id is not in the cache, the GetPropertyId method load it from the database.
        /// </summary>
        /// <param name="propertyName">The name of the managed property</param>
        /// <returns>The id of the managed property</returns>
        public int GetPropertyId(string propertyName)
        {
            // A single name goes through the batch path, so a missing property throws
            // SharePointException rather than returning a default.
            return GetPropertyIds(new string[] {propertyName})[0];
        }

        /// <summary>
        /// Gets the ids of the specified managed property names.
        /// If any id is not in the cache, the GetPropertyIds method load them from the database.
        /// </summary>
        /// <param name="propertyNames">Managed Property Names.</param>
        /// <returns>The ids of the managed properties</returns>
        public int[] GetPropertyIds(string[] propertyNames)
        {
            // Only names not yet cached reach the database, so repeated calls for the same names
            // cost one query in total.
            string[] missingProperties = GetMissingProperties(propertyNames);

            if (missingProperties.Length > 0)
                AddPropertiesToCache(missingProperties);

            int[] propertyIds = new int[propertyNames.Length];
            for (int i = 0; i < propertyNames.Length; i++)
            {
                // Every name is known to be cached here, because AddPropertiesToCache throws if
                // any requested name came back without a row.
                propertyIds[i] = (int)m_PropertyIds[propertyNames[i]];
            }

            return propertyIds;
        }

        #endregion

        #region private methods

        /// <summary>
        /// Gets the managed property names that are not in the cache (m_PropertyIds)
        /// </summary>
        /// <param name="propertyNames">Property keys collection</param>
        /// <returns>Missing Property key array</returns>
        private string[] GetMissingProperties(string[] propertyNames)
        {
            // An empty array is returned when nothing is missing, never null, so the caller's
            // Length check is enough.
            string[] missing = new string[0];

            List<string> missingList = new List<string>();

            foreach (string propertyName in propertyNames)
            {
                if (!m_PropertyIds.ContainsKey(propertyName))
                {
                    missingList.Add(propertyName);
                }
            }

            if (0 < missingList.Count)
            {
                missing = new string[missingList.Count];
                missingList.CopyTo(missing);
            }

            return missing;
        }

        /// <summary>
        /// Gets the specified managed properties ids from the database and adds them to the cache
        /// </summary>
        /// <param name="properties">An array of managd properties</param>
        private void AddPropertiesToCache(string[] properties)
        {
            int addedProperties = 0;

            // The connection must be closed on entry, because Open on an already open connection
            // throws; the finally block closes it again.
            Connection.Open();
            try
            {
                SPSCommandBuilder queryParameters = new SPSCommandBuilder();
                DbCommand command = queryParameters.GetPIDs(properties);
                command.Connection = Connection;

                DbDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {   
                    int pid = reader.GetInt32(0);
                    string name = reader.GetString(1);
                    
                    // The key is the name as stored in the table, which case-insensitive lookup
                    // still matches against the requested spelling.
                    m_PropertyIds[name] = pid;

                    addedProperties++;
                }

                // check if we got all the pids
                if (addedProperties != properties.Length)
                {
                    // loop thru and find the property/ies missing
                    foreach(string p in properties)
                    {   
                        // return from this method on the 1st missing managed property found.  
                        // Other missing properties will be handled next time.
                        if (!m_PropertyIds.Contains(p))
                        {   
                            // Only the first missing name is reported. Properties found in the
                            // same batch stay cached, so a retry queries only the rest.
                            throw new SharePointException(string.Format(CultureInfo.CurrentCulture, MissingProperties, p));
                        }
                    }
                }                   
            }
            finally
            {
                Connection.Close();
            }          
        }

        #endregion
    }
}
