/*
 * Reads and writes configuration settings in a SQL Server database through stored procedures,
 * using a connection string taken once from the provider at construction. Each public call opens
 * its own connection and disposes it before returning. The storage type is kept as a named text
 * setting that passes through the private GetValue/SetValue pair, so the name written by
 * SetStorageType is the text GetStorageType parses back. The license key comes from a separate
 * stored procedure that returns rows rather than an output parameter.
 */
using System;
using RallaRen.Library.DAL.Configuration;
using Microsoft.Data.SqlClient;


namespace RallaRen.SmartPreviews.DAL.Repositories.SqlServer
{
    public class ConfigurationSettingsRepository : IConfigurationSettingsRepository
    {
        private const string GetLicenseSP = "GetLicense";
        private const string StorageTypeSettingName = "StorageType";

        private readonly string _connectionString;

        public ConfigurationSettingsRepository(ISqlConnectionStringProvider connectionStringProvider)
        {
            // The string is fetched only here, so later changes in the provider are not seen by an
            // existing instance.
            _connectionString = connectionStringProvider.GetConnectionString();
        }

        public string GetLicense()
        {
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(GetLicenseSP, connection))
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;

                connection.Open();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Only the first row is used: the loop returns on its first pass and any
                        // further rows are ignored.
                        return reader["LicenseKey"].ToString();
                    }
                }

                // An empty result set yields an empty string rather than null.
                return "";
            }
        }

        public StorageType GetStorageType()
        {
            var storageType = GetValue(StorageTypeSettingName);

            // A setting that is missing or NULL comes back from GetValue as an empty string, so
            // SqlServer is the default storage type.
            if (string.IsNullOrEmpty(storageType))
            {
                return StorageType.SqlServer;
            }
            else
            {
                // Enum.Parse is case-sensitive and throws ArgumentException for an unknown name;
                // for example "SqlServer" maps to StorageType.SqlServer.
                return (StorageType)Enum.Parse(typeof(StorageType), storageType);
            }
        }

        public void SetStorageType(StorageType value)
        {
            // The enum member name is stored, which is the form Enum.Parse in GetStorageType
            // expects.
            SetValue(StorageTypeSettingName, value.ToString());
        }

        /// <summary>
        /// Settings and this returned value share the same connection string.
        /// </summary>
        public string GetConfigurationStorageConnectionString()
        {
            return _connectionString;
        }

        #region Private Methods

        private string GetValue(string name)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                connection.Open();

                using (var command = new SqlCommand
                {
                    CommandText = "sp_GetLongitudeConfigurationValue",
                    Connection = connection,
                    CommandType = System.Data.CommandType.StoredProcedure
                })
                {
                    command.Parameters.Add(new SqlParameter()
                    {
                        ParameterName = "@ParameterName",
                        SqlDbType = System.Data.SqlDbType.VarChar,
                        Size = 100,
                        Value = name
                    });

                    // Output parameter holding up to 1000 characters; its Value is only filled
                    // once ExecuteNonQuery has run.
                    var param = new SqlParameter
                    {
                        ParameterName = "@ParameterValue",
                        SqlDbType = System.Data.SqlDbType.NVarChar,
                        Size = 1000,
                        Direction = System.Data.ParameterDirection.Output,
                    };

                    command.Parameters.Add(param);

                    command.ExecuteNonQuery();

                    // Convert.ToString turns null or DBNull into an empty string, which
                    // GetStorageType treats as "not set".
                    return Convert.ToString(param.Value);
                }
            }
        }

        private void SetValue(string name, string value)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                connection.Open();

                using (var command = new SqlCommand
                {
                    CommandText = "sp_SetLongitudeConfigurationValue",
                    Connection = connection,
                    CommandType = System.Data.CommandType.StoredProcedure
                })
                {
                    // The setting name is sent with the same type and size as in GetValue, so both
                    // procedures address the same key.
                    command.Parameters.Add(new SqlParameter()
                    {
                        ParameterName = "@ParameterName",
                        SqlDbType = System.Data.SqlDbType.VarChar,
                        Size = 100,
                        Value = name
                    });

                    SqlParameter param = new SqlParameter()
                    {
                        ParameterName = "@ParameterValue",
                        SqlDbType = System.Data.SqlDbType.NVarChar,
                        Size = 1000,
                        Value = value
                    };

                    command.Parameters.Add(param);

                    command.ExecuteNonQuery();
                }
            }
        }
        #endregion
    }
}
