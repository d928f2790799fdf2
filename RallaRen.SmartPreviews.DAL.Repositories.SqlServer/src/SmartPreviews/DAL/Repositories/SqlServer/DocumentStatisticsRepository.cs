/*
 * Records per-document processing results and reads aggregated processing statistics through
 * stored procedures. Save passes its parameter list to the base class's ExecuteProcedureScalar;
 * GetStatistics reads farm and per-server figures from up to four result sets in a fixed order;
 * GetDataReaderForReport hands the caller an open reader that owns its connection. The generic
 * base members for listing and counting are disabled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Library.DAL.Repositories;
using RallaRen.Library.Entities;
using Microsoft.Data.SqlClient;

namespace RallaRen.SmartPreviews.DAL.Repositories.SqlServer
{
  public class DocumentStatisticsRepository : BaseRepository<ProcessedDocumentInfo>, IDocumentStatisticsRepository
  {
    #region CommandNames
    private const string SaveCommandName = "sp_InsertProcessedDocumentInfoEntry";
    private const string GetStatisticsCommandName = "sp_GetProcessedStatisticsForDay";
    private const string StatisticsForReportCommandName = "sp_GetProcessedStatistics";
    /// <summary>
    /// CommandTimeout is in seconds, so the report may run for 10 minutes and the per-day query for
    /// 5.
    /// </summary>
    private const int ReportStatisticsCommandTimeout = 600;
    private const int ReportStatisticsPerDayCommandTimeout = 300;
    #endregion

    public DocumentStatisticsRepository(ISqlConnectionStringProvider connectionStringProvider) : base(connectionStringProvider) { }

    /// <summary>
    /// Listing, item mapping and counting are not supported by this repository.
    /// </summary>
    protected override string GetAllItemsCommandName
    {
      get { throw new InvalidOperationException("DocumentStatisticsRepository does not implement GetAllItemsCommandName"); }
    }

    protected override ProcessedDocumentInfo GenerateItem(SqlDataReader reader)
    {
      throw new NotSupportedException();
    }

    public override long Count()
    {
      throw new NotSupportedException();
    }

    #region Public Methods

    public void DeleteRecord(string documentUri)
    {
      using (var cmd = CreateCommand("sp_DeleteDocumentStatistics"))
      {
        cmd.Parameters.Add("@documentUri", SqlDbType.NVarChar, 2100).Value = documentUri;
        // The connection is disposed after the delete; the outer using disposes the command.
        using (var connection = OpenConnection())
        {
            cmd.Connection = connection;
            cmd.ExecuteNonQuery();
        }
      }
    }

    public override void Save(ProcessedDocumentInfo entity)
    {
      // Nullable values with no value are sent as DBNull, and an empty failure message is stored
      // as NULL rather than an empty string.
      var parameters = new List<SqlParameter>
                       {
                         new SqlParameter("@documentUri", SqlDbType.NVarChar) {Value = entity.DocumentUri},
                         new SqlParameter("@servername", SqlDbType.NVarChar) {Value = entity.ServerName},
                         new SqlParameter("@fileextension", SqlDbType.NVarChar) {Value = entity.FileExtension},
                         new SqlParameter("@filesize", SqlDbType.Int){Value = entity.FileSize},
                         new SqlParameter("@timetaken", SqlDbType.Int){Value = entity.TimeTaken},
                         new SqlParameter("@failuretype", SqlDbType.TinyInt){Value = entity.FileStatus},
                         new SqlParameter("@ocrperformed", SqlDbType.Bit){Value = entity.OcrPerformed.HasValue ? entity.OcrPerformed : (object)DBNull.Value},
                         new SqlParameter("@hasattachments", SqlDbType.Bit){Value = entity.HasAttachments.HasValue ? entity.HasAttachments : (object)DBNull.Value},
                         new SqlParameter("@failuremessage", SqlDbType.NVarChar){Value = (!string.IsNullOrEmpty(entity.FailureMessage)) ? entity.FailureMessage : (object)DBNull.Value},
                         new SqlParameter("@savedinfailurestorage", SqlDbType.Bit){Value = entity.WasSavedInFailureStorage},
                         new SqlParameter("@previewsize", SqlDbType.Int){Value = entity.PreviewSize == null ? (object)DBNull.Value : entity.PreviewSize.Value},
                         new SqlParameter("@processedOnline", SqlDbType.Bit){Value = entity.ProcessedOnline}
                       };

      // The scalar result of the insert is ignored.
      ExecuteProcedureScalar(SaveCommandName, parameters);
    }

    public ProcessedDocumentsStatistics GetStatistics(string serverName)
    {
      using (var command = CreateCommand(GetStatisticsCommandName))
      {
        command.CommandTimeout = ReportStatisticsPerDayCommandTimeout;
        command.Parameters.Add("@serverName", SqlDbType.NVarChar, 32).Value = serverName;

        using (var connection = OpenConnection())
        {
          command.Connection = connection;

          using (var reader = command.ExecuteReader())
          {
              var statistics = new ProcessedDocumentsStatistics();

              // HasRows tests the first result set; if it is empty, default statistics are
              // returned. The outer loop effectively runs once: after the fourth set, a second
              // pass reads nothing and NextResult returns false.
              while (reader.HasRows)
              {
                while (reader.Read())
                {
                    // Each set is expected to hold one row; with several rows the last one wins.
                    // The casts throw if a column is NULL or not an int.
                    statistics.TotalFilesCountFarm = (int)reader.GetValue(reader.GetOrdinal("TotalCount"));
                    statistics.SucceededCountFarm = (int)reader.GetValue(reader.GetOrdinal("SucceededCount"));
                    statistics.FailedCountFarm = (int)reader.GetValue(reader.GetOrdinal("FailedCount"));
                }

                // If the procedure returns fewer result sets, the statistics filled so far are
                // returned.
                if (!reader.NextResult()) { return statistics; }

                while (reader.Read())
                {
                    statistics.FilesPerHourFarm = (int)reader.GetValue(reader.GetOrdinal("FilesPerHr"));
                    statistics.FilesizePerHourFarm = (int)reader.GetValue(reader.GetOrdinal("MbPerHr"));
                }

                if (!reader.NextResult()) { return statistics; }

                while (reader.Read())
                {
                    statistics.TotalFilesCountServer = (int)reader.GetValue(reader.GetOrdinal("TotalCount"));
                    statistics.SucceededCountServer = (int)reader.GetValue(reader.GetOrdinal("SucceededCount"));
                    statistics.FailedCountServer = (int)reader.GetValue(reader.GetOrdinal("FailedCount"));
                }

                if (!reader.NextResult()) { return statistics; }

                while (reader.Read())
                {
                    statistics.FilesPerHourServer = (int)reader.GetValue(reader.GetOrdinal("FilesPerHr"));
                    statistics.FilesizePerHourServer = (int)reader.GetValue(reader.GetOrdinal("MbPerHr"));
                }
              }

              return statistics;
          }
        }
      }
    }

    public ProcessedDocumentsStatisticsForReport GetDataReaderForReport(DateTime startDate, DateTime endDate)
    {
      // The command and connection are not disposed here; ownership passes to the caller through
      // the returned reader.
      var command = CreateCommand(StatisticsForReportCommandName);

      command.CommandTimeout = ReportStatisticsCommandTimeout;

      command.Parameters.Add("@startDate", SqlDbType.DateTime).Value = startDate;
      command.Parameters.Add("@endDate", SqlDbType.DateTime).Value = endDate;

      var connection = OpenConnection();

      command.Connection = connection;
      // CloseConnection means closing the reader also closes the connection, so the caller must
      // close or dispose the reader.
      var reader = command.ExecuteReader(CommandBehavior.CloseConnection);

      // Server and database names are parsed from the connection string and returned along with
      // the reader.
      var builder = new SqlConnectionStringBuilder(connection.ConnectionString);

      return new ProcessedDocumentsStatisticsForReport
             {
                DataReader = reader, 
                DataBaseServerName = builder.DataSource, 
                DataBaseName = builder.InitialCatalog
             };
    }
    #endregion
  }
}
