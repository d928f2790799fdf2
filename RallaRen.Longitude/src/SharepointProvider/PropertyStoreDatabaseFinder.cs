using System;
using System.Collections.Generic;
using System.Text;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using System.Data;
using RallaRen.Longitude.Administration;

namespace RallaRen.Longitude.SharepointProvider
{
    /// <summary>
    /// Provides methods for locating the Sharepoint Property Store Databases.
    /// </summary>
    public class PropertyStoreDatabaseFinder
    {
        // The following SQL query returns the name of the property store database from the admin database
        const string GetPropertyDataBaseNameQuery = @"DECLARE @SQLString nVARCHAR(4000) DECLARE @ParmDefinition nVARCHAR(500) SET @ParmDefinition = '@NameOUT varchar(256) OUTPUT' SELECT @SQLString = 'SELECT  @NameOUT = [Name] FROM MSSPropertyStores'  EXECUTE sp_executesql @SQLString, @ParmDefinition, @NameOUT = @PropertyDBName OUTPUT ";

        const string GetPropertyStoreDatabasesQuery = "SELECT [Name] FROM MSSPropertyStores";

        /// <summary>
        /// Gets the name of the Property Store Database by Examining the Property Store Configuration in the Admin Database.
        /// </summary>
        /// <param name="adminDatabaseConnection">A database connection for the Sharepoint Shared Services Administration Database.</param>
        /// <returns>A <see cref="string"/> containing the name of the Sharepoint Property Store Database.</returns>
        public string GetPropertyStoreDatabaseName(DbConnection adminDatabaseConnection)
        {
            string result = null;
            try
            {
                // The query selects into an output parameter, so only one name comes back; with
                // several property stores, one of them is returned without a defined choice.
                DbCommand getPropertyPDBNameCmd = new SqlCommand(GetPropertyDataBaseNameQuery);
                // Opens the caller's connection and closes it again in the finally block, so it
                // must not already be open.
                adminDatabaseConnection.Open();
                getPropertyPDBNameCmd.Connection = adminDatabaseConnection;
                // Declare a variable to return with the execution result.
                SqlParameter resultParam = new SqlParameter("@PropertyDBName", SqlDbType.NVarChar, 4000);
                resultParam.Direction = ParameterDirection.Output;
                getPropertyPDBNameCmd.Parameters.Add(resultParam);
                // Execute the command.
                getPropertyPDBNameCmd.ExecuteNonQuery();
                // If MSSPropertyStores has no rows the output stays DBNull, whose ToString gives
                // an empty string rather than null.
                result = resultParam.Value.ToString();
            }
            catch (SqlException e)
            {
                // Only SqlException is translated into a configuration error; other failures
                // propagate unchanged.
                throw new SharepointDatabaseConfigurationException(
                    "Connection to SSA admin database is not valid. Please check your server and database name settings.",
                    e);
            }
            finally
            {
                adminDatabaseConnection.Close();
            }

            return result;
        }

        /// <summary>
        /// Gets the name of the Property Store Database by Examining the Property Store Configuration in the Admin Database.
        /// </summary>
        /// <param name="adminDatabaseServerName">The name of the SQL server instance host for the configured Admin Database.</param>
        /// <param name="adminDatabaseName">The name of the configured Admin Database.</param>
        /// <returns>A <see cref="string"/> containing the name of the Sharepoint Property Store Database.</returns>
        public string GetPropertyStoreDatabaseName(string adminDatabaseServerName, string adminDatabaseName)
        {
            // Builds the connection from the server and database names and disposes it after the
            // lookup.
            using (DbConnection conn = new SqlConnection(ConnectionStringHelper.GetConnectionString(adminDatabaseServerName, adminDatabaseName)))
            {
                return GetPropertyStoreDatabaseName(conn);
            }
        }

        /// <summary>
        /// Gets the Connection Strings of all Property Store Databases discovered by examining the Property Store Configuration in the Admin Database.
        /// </summary>
        /// <param name="adminDatabaseConnectionString">The Connection String to the admin database.</param>
        /// <returns>An array of Connection Strings for the Property Store Databases considered valid by the database server.</returns>
        public static string[] GetPropertyStoreDatabaseConnectionStrings(string adminDatabaseConnectionString)
        {
            var result = new List<string>();
            // Every property store database is assumed to live on the same server as the admin
            // database.
            string serverName = ConnectionStringHelper.GetServerName(adminDatabaseConnectionString);

            using (var conn = new SqlConnection(adminDatabaseConnectionString))
            {
                var cmd = new SqlCommand(GetPropertyStoreDatabasesQuery, conn);
                cmd.CommandType = CommandType.Text;
                conn.Open();

                // The reader is not disposed here but is closed when the connection is disposed;
                // an empty table yields an empty array.
                SqlDataReader dataRdr = cmd.ExecuteReader(CommandBehavior.SingleResult);
                while (dataRdr.Read())
                {
                    result.Add(ConnectionStringHelper.GetConnectionString(serverName, dataRdr.GetString(0)));
                }
            }

            return result.ToArray();
        }
    }
}
