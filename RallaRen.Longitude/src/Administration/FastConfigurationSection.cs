/*
 * Reads and writes the FAST search-service profile through two stored procedures over a connection
 * the caller supplies. Load fills the shared configuration items from two result sets: the first
 * is a single profile row and the second is the transfer folder list. Save sends the
 * administrators group, the shared folder list and the service type back in one call, then closes
 * the connection.
 */
namespace RallaRen.Longitude.Administration
{
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using RallaRen.Library.DAL.Interface;
    using Microsoft.Data.SqlClient;

    /// <summary>
    /// Clss to store FAST configuration settings
    /// </summary>
    public class FastConfigurationSection : SearchServiceConfigurationSection
    {
        private const string SpSaveConfiguration = "sp_SetFastProfile";
        private const string SpGetConfiguration = "GetFastProfile";

        /// <summary>
        /// Initializes a new instance of the <see cref="FastConfigurationSection"/> class.
        /// </summary>
        public FastConfigurationSection()
        {
            // The parameterless form assumes FAST; Load later replaces the type with the stored
            // ServiceType column when a profile row exists.
            SearchServiceType = SearchServiceType.FastSearch;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FastConfigurationSection"/> class.
        /// </summary>
        /// <param name="searchServiceType">Type of the search service.</param>
        public FastConfigurationSection(SearchServiceType searchServiceType)
        {
            SearchServiceType = searchServiceType;
        }

        /// <summary>
        /// Loads the configuration for a sql server solutions.
        /// </summary>
        /// <param name="conn">The conn.</param>
        public override void Load(DbConnection conn)
        {
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn as SqlConnection;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = SpGetConfiguration;
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    // With no profile row nothing is read, so the items, the type and the folders
                    // keep whatever they held before.
                    if (!reader.HasRows)
                        return;

                    reader.Read();
                    SearchServiceType = (SearchServiceType)reader["ServiceType"];

                    // Values already present in the items are kept rather than overwritten, so a
                    // second Load on the same instance does not refresh the group or the folder
                    // list.
                    if (!this.m_ConfigurationItems.ContainsKey(LongitudeAdministratorsGroupElement))
                        this.m_ConfigurationItems.Add(LongitudeAdministratorsGroupElement, reader[LongitudeAdministratorsGroupElement]);

                    // The second result set holds one row per transfer folder; zero rows still
                    // store an empty list.
                    reader.NextResult();
                    List<string> transferFolders = new List<string>();
                    while (reader.Read())
                    {
                        transferFolders.Add((string)reader[TransferFolderElement]);
                    }

                    if (!this.m_ConfigurationItems.ContainsKey(TransferFolderElement))
                        this.m_ConfigurationItems.Add(TransferFolderElement, transferFolders);
                }
            }
        }

        /// <summary>
        /// Saves the specified conn.
        /// </summary>
        /// <param name="connection">The conn.</param>
        public override void Save(DbConnection connection)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = (SqlConnection)connection;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = SpSaveConfiguration;
                    cmd.Parameters.Add(CreateLongitudeAdministratorsGroupParameter(this.LongitudeAdministratorsGroup));
                    cmd.Parameters.Add(CreateTransferFolderParameter(this.SharedFolder.ToArray()));
                    cmd.Parameters.Add(new SqlParameter("@SearchServiceType", SqlDbType.Int) { Value = (int)this.SearchServiceType });
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                // The caller's connection is closed whether the call succeeds or throws;
                // Farm.SaveImportServers, which runs after the sections on the same connection,
                // reopens it when its state is not Open.
                connection.Close();
            }
        }

        /// <summary>
        /// Returns a string representation of the configuration items.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Index 2 is the newline placed after the heading and after each value.
            return string.Format(
                "Longitude settings are set:{2}\tIndexing Server Path:{0}{2}\tLongitude Security Group:{1}{2}",
                SharedFolder,
                LongitudeAdministratorsGroup,
                System.Environment.NewLine);
        }
    }
}
