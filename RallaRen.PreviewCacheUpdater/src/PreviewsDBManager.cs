/*
 * Runs the SQL Server reads and updates for the updater. One helper reads a two-column result into
 * lists keyed by an integer id, and it backs both the lookup of Preview Cache connection strings
 * and the paged fetch of document URIs. Updates are built as one parameterized UPDATE per
 * old-to-new URI pair and run in order over a single connection. Duplicate-key failures are
 * counted as skipped instead of ending the run. Connection strings pass through HidePassword
 * before they are logged.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using RallaRen.PreviewCacheUpdater.Logging;

namespace RallaRen.PreviewCacheUpdater
{
    public static class PreviewsDBManager
    {
        public static Dictionary<int, string> GetConnectionStringsForPreviewCacheTables(
            string configurationDbConnectionString)
        {
            ExceptionManager.LogInfo($"Connecting to: {HidePassword(configurationDbConnectionString)}");
            ExceptionManager.LogInfo("Searching for Preview Cache databases... ");

            var connectionStrings = new Dictionary<int, string>();

            var getConnectionStringsForPreviewCacheTablesCommand =
                ConfigurationManager.AppSettings["GetConnectionStringsForPreviewCacheTablesCommand"];

            // The configured command must return the integer database id in column 0 and the
            // connection string in column 1, since GetColumnValuesAsDictionary reads them by
            // ordinal.
            var connectionStringsAsDictionary = GetColumnValuesAsDictionary(
                configurationDbConnectionString,
                getConnectionStringsForPreviewCacheTablesCommand);

            // This counts distinct ids, not rows; all rows with a NULL id are counted together as
            // the single key -1.
            ExceptionManager.LogInfo($"Found {connectionStringsAsDictionary.Keys.Count} Preview Cache database(s).");

            // if no pooling=false was specified, explicitly add it
            foreach (var entry in connectionStringsAsDictionary)
            {
                // When an id maps to several connection strings, each one overwrites the previous,
                // so only the last row read for that id is kept.
                foreach (var connectionString in entry.Value)
                {
                    string finalConnectionString = connectionString;
                    // The check is a case-insensitive substring search, so any existing Pooling
                    // setting, true or false, is left alone. Example: Server=a;Database=b becomes
                    // Server=a;Database=b;Pooling=False;.
                    if (!finalConnectionString.ToLowerInvariant().Contains("pooling="))
                    {
                        if (!finalConnectionString.EndsWith(";"))
                        {
                            finalConnectionString += ";";
                        }

                        finalConnectionString += "Pooling=False;";
                    }

                    // add entry to final dictionary
                    connectionStrings[entry.Key] = finalConnectionString;
                }
            }

            foreach (var connectionString in connectionStrings.Values)
            {
                ExceptionManager.LogInfo($"Found Preview Cache database with connection string: {HidePassword(connectionString)}");
            }

            return connectionStrings;
        }

        public static Dictionary<int, List<string>> GetBatchFromDb(
            string commandStringFormat,
            int startRow,
            int batchSize,
            string connectionString,
            string tableName,
            string requestedColumnName,
            string idColumn,
            string contentSourceIdColumn)
        {
            ExceptionManager.LogInfo($"Fetching {batchSize} document URIs from {tableName} table starting with row {startRow}.");

            if (string.IsNullOrEmpty(commandStringFormat))
            {
                // Used when the GetBatchCommand setting is empty or missing. ROW_NUMBER is 1-based
                // and ordered by the id column, and BETWEEN is inclusive, so a window covers
                // exactly batchSize row numbers.
                commandStringFormat =
                    @"SELECT {0}, {1}
                            FROM 
                            (
                              SELECT {0}, {1}, {2}, ROW_NUMBER() OVER (ORDER BY {2}) AS RowNum 
                              FROM {3}
                            ) temp
                            WHERE temp.RowNum BETWEEN {4} AND {5}";
            }

            // Column and table names are spliced into the text, not passed as parameters, so they
            // must come from configuration. Example: startRow 101 and batchSize 100 give BETWEEN
            // 101 AND 200. A custom format must select the content source id first and the URI
            // second.
            var commandText = string.Format(
                commandStringFormat,
                contentSourceIdColumn,  // {0}
                requestedColumnName,    // {1}
                idColumn,               // {2}
                tableName,              // {3}
                startRow,               // {4}
                startRow + batchSize - 1); // {5}

            // The result groups URIs by content source id, with NULL ids under -1; within a group,
            // URIs keep the order in which the rows were read.
            var dictionary = GetColumnValuesAsDictionary(connectionString, commandText);

            foreach (var contentSourceIdAndDocumentBatchTuple in dictionary)
            {
                ExceptionManager.LogInfo(
                    $"Fetching complete. Retrieved {contentSourceIdAndDocumentBatchTuple.Value.Count} document URIs from " +
                    $"table {tableName}. " +
                    $"The corresponding PreviewCache database id is {contentSourceIdAndDocumentBatchTuple.Key}.");
            }

            return dictionary;
        }

        public static int UpdateSingleColumnValues(
            string connectionString,
            string tableName,
            string columnName,
            Dictionary<string, string> columnValues,
            bool shouldUpdateUriHash,
            string uriHashColumnName)
        {
            ExceptionManager.LogInfo($"Started to update {columnValues.Count} rows from table {tableName}.");

            if (shouldUpdateUriHash)
            {
                ExceptionManager.LogInfo($"Will also update {uriHashColumnName} column from table {tableName}.");
            }

            var commands = new List<SqlCommand>();
            // Each key is matched as the old column value and replaced by its value; an empty map
            // builds no commands, yet RunNonQuery still opens a connection.
            foreach (var columnValue in columnValues)
            {
                string commandText = $@"UPDATE {tableName} SET {columnName}=@newValue WHERE {columnName}=@oldValue";

                if (shouldUpdateUriHash)
                {
                    // AddWithValue sends a .NET string as nvarchar, so HASHBYTES hashes the UTF-16
                    // bytes of the new URI, and the 16-byte MD5 digest fills binary(16) exactly.
                    // Changing the parameter type would change the stored hash.
                    commandText = $@"UPDATE {tableName} SET {columnName}=@newValue, {uriHashColumnName}=convert(binary(16), HASHBYTES('MD5', @newValue)) WHERE {columnName}=@oldValue";
                }

                var command = new SqlCommand()
                {
                    CommandText = commandText,
                    CommandType = CommandType.Text
                };
                command.Parameters.AddWithValue("@newValue", columnValue.Value);
                command.Parameters.AddWithValue("@oldValue", columnValue.Key);
                commands.Add(command);

            }

            var totalDocumentsSkipped = 0;
            // rowsUpdated sums affected-row counts, so one old URI that matches several rows adds
            // each of them.
            var rowsUpdated = RunNonQuery(connectionString, commands, out totalDocumentsSkipped);

            ExceptionManager.LogInfo($"Updated {rowsUpdated} rows from table {tableName}.");
            ExceptionManager.LogInfo($"Skipped {totalDocumentsSkipped} rows from table {tableName} because preview was re-processed.");

            return rowsUpdated;
        }

        private static int RunNonQuery(
            string connectionString,
            List<SqlCommand> commands,
            out int totalDocumentsSkipped)
        {
            int rowsAffected = 0;
            totalDocumentsSkipped = 0;

            // All commands share one connection and run without a transaction, so each UPDATE
            // commits on its own; a rethrown error leaves earlier updates in place.
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                foreach (var command in commands)
                {
                    command.Connection = connection;

                    try
                    {
                        rowsAffected += command.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // Duplicate-key errors are recognized by their message text and mean the
                        // new URI already exists on another row. Such rows are counted, left
                        // unchanged, and the loop moves on to the next command.
                        if (ex.ToString().Contains("Violation of UNIQUE KEY constraint") ||
                            ex.ToString().Contains("Cannot insert duplicate key row"))
                        {
                            ExceptionManager.LogInfo($"URI update not necessary because document was already re-processed for preview. ");

                            totalDocumentsSkipped++;
                        }
                        else
                        {
                            // Any other error is logged with the failing SQL text and rethrown,
                            // which ends the whole run through Program's handler.
                            ExceptionManager.LogError($"The following SQL command crashed: {command.CommandText}");
                            throw;
                        }
                    }
                }
            }

            return rowsAffected;
        }

        private static Dictionary<int, List<string>> GetColumnValuesAsDictionary(string connectionString,
            string command)
        {
            var dictionary = new Dictionary<int, List<string>>();
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                SqlCommand selectCommand = new SqlCommand();
                selectCommand.CommandText = command;
                selectCommand.CommandType = CommandType.Text;
                selectCommand.Connection = connection;

                connection.Open();
                ExceptionManager.LogInfo($"Executing SQL command: {command} ");
                var reader = selectCommand.ExecuteReader();

                while (reader.Read())
                {
                    // A NULL first column is stored under -1, which BatchExecutor treats as having
                    // no Preview Cache database.
                    int key = -1;
                    if (!reader.IsDBNull(0))
                    {
                        key = reader.GetInt32(0);
                    }

                    // GetString throws if the second column is NULL or not a string type, so the
                    // command must return non-null text there.
                    var value = reader.GetString(1);
                    if (!dictionary.ContainsKey(key))
                    {
                        dictionary.Add(key, new List<string>());
                    }

                    dictionary[key].Add(value);
                }
                reader.Close();
            }

            return dictionary;
        }

        /// <summary>
        /// Returns the connection string rebuilt by SqlConnectionStringBuilder with any non-empty
        /// password masked. A null input becomes an empty string, and text the builder cannot parse
        /// returns a fixed placeholder, so masking does not throw.
        /// </summary>
        private static string HidePassword(string connectionString)
        {
            try
            {
                var builder = new SqlConnectionStringBuilder(connectionString ?? string.Empty);
                if (!string.IsNullOrEmpty(builder.Password))
                {
                    builder.Password = "*****";
                }

                return builder.ConnectionString;
            }
            catch (Exception)
            {
                return "(connection string could not be parsed)";
            }
        }
    }
}
