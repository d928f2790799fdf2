/*
 * Reads and deletes preview-database entries through stored procedures, building on
 * BaseRepository<PreviewDatabase>. The overridden GetAllItemsCommandName and GenerateItem supply
 * the list procedure's name and the row-to-entity mapping. GenerateItem decrypts each stored
 * connection string with MultiServerEncryptor and then normalizes it. Both Delete overloads end in
 * the same delete procedure call, keyed by the integer id.
 */
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using RallaRen.Library.DAL.Repositories;
using RallaRen.Library.Entities;
using RallaRen.Library.DAL;
using SmartPreview.Common.Security;
using RallaRen.Library.DAL.Configuration;

namespace RallaRen.SmartPreviews.DAL.Repositories.SqlServer
{
	public class PreviewDatabasesRepository : BaseRepository<PreviewDatabase>, IPreviewDatabasesRepository
	{
		private const string DeleteItemCommandName = "sp_DeletePreviewDatabase";
		/// <summary>
		/// The entity's ID and Description come from the ContentSource columns, not from columns
		/// with matching names.
		/// </summary>
		private const string IdColumnName = "ContentSourceId";
		private const string DescriptionColumnName = "ContentSourceName";
		private const string ConnectionStringColumnName = "ConnectionString";

		protected override string GetAllItemsCommandName
		{
			get { return "sp_GetAllPreviewDatabases"; }
		}

		public PreviewDatabasesRepository(ISqlConnectionStringProvider connectionStringProvider) : base(connectionStringProvider) { }

		public override void Delete(PreviewDatabase entity)
		{
			// Only entity.ID is used, so an entity with just its ID set deletes the same row.
			Delete(entity.ID);
		}

		public override void Delete(int id)
		{
			// The procedure's scalar result is discarded, and the id is sent as the Int parameter
			// @id.
			ExecuteProcedureScalar(DeleteItemCommandName, new List<SqlParameter>
				                                              {
																  new SqlParameter()
                                                                    {
                                                                        ParameterName = "@id",
                                                                        SqlDbType = SqlDbType.Int,
                                                                        Value = id
                                                                    }
				                                              });
		}

		protected override PreviewDatabase GenerateItem(SqlDataReader reader)
		{
			// Each column is cast directly, so a NULL in any of them throws InvalidCastException
			// instead of giving a null property.
			var item = new PreviewDatabase()
						   {
							   ID = (int)reader[IdColumnName],
							   Description = (string)reader[DescriptionColumnName],
							   ConnectionString = UpdateConnectionString(MultiServerEncryptor.Decrypt((string)reader[ConnectionStringColumnName])),
						   };

		    item.State = EntityStates.Persisted;

			return item;
		}

        /// <summary>
        /// Normalize conn string, keeping the "Trust Cert" Flag as stored
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        private static string UpdateConnectionString(string connectionString)
        {
            try
            {
                // Parsing the string and reading back ConnectionString rewrites it in the
                // builder's own keyword form. If the builder rejects the string, the decrypted
                // text is returned as it was, so one bad entry does not stop the read.
                var connBuilder = new SqlConnectionStringBuilder(connectionString);
                return connBuilder.ConnectionString;
            } catch
            {
                return connectionString;
            }
        }
    }
}
