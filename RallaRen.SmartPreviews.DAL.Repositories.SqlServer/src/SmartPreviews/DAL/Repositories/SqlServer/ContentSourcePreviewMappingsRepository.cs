/*
 * Lists the mappings between content sources and their preview databases by running one stored
 * procedure and decrypting the connection string stored in each row. The generic base-repository
 * members are switched off here, so GetContentSourcePreviewMappings is the only working way to
 * read data.
 */
using System;
using System.Collections.Generic;
using RallaRen.Library.ConfigurationStorageDAL.Business;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Library.DAL.Repositories;
using Microsoft.Data.SqlClient;
using SmartPreview.Common.Security;

namespace RallaRen.SmartPreviews.DAL.Repositories.SqlServer
{
  public class ContentSourcePreviewMappingsRepository : BaseRepository<ContentSourcePreviewMapping>, IContentSourcePreviewMappingsRepository
  {
    #region CommandNames
    private const string getAllPreviewDatabasesSpName = "sp_GetAllPreviewDatabases";
    #endregion

    public ContentSourcePreviewMappingsRepository(ISqlConnectionStringProvider connectionStringProvider) : base(connectionStringProvider) { }

    public IEnumerable<ContentSourcePreviewMapping> GetContentSourcePreviewMappings()
    {
      using (var command = new SqlCommand(getAllPreviewDatabasesSpName))
      {
        // As an iterator, the connection opens only when enumeration starts and stays open until
        // enumeration finishes or the enumerator is disposed; each new enumeration runs the
        // procedure again.
        using (command.Connection = OpenConnection())
        {
          using (var reader = command.ExecuteReader())
          {
            while (reader.Read())
            {
              yield return new ContentSourcePreviewMapping
              {
                ContentSourceId = (int) reader["ContentSourceId"],
                ConttenSourceName = (string)reader["ContentSourceName"],
                ConnectionString = MultiServerEncryptor.Decrypt((string)reader["ConnectionString"])
              };
            }
          }
        }
      }
    }

    /// <summary>
    /// These base members throw; callers must use GetContentSourcePreviewMappings instead.
    /// </summary>
    protected override string GetAllItemsCommandName
    {
      get { throw new InvalidOperationException(); }
    }

    protected override ContentSourcePreviewMapping GenerateItem(SqlDataReader reader)
    {
      throw new NotSupportedException();
    }

    public override long Count()
    {
      throw new NotSupportedException();
    }
  }
}
