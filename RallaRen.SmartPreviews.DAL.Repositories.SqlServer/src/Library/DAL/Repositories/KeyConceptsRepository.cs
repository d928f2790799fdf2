/*
 * Reads key concept statistics and their document display URLs from SQL Server through two named
 * stored procedures. GetLinkPageStatEndIds returns a plain list of ids. GetKeyConceptDocumentUrls
 * takes a start id and an optional end id, and pairs each row's mapped KeyConcept with its
 * DisplayUrl. Both open a connection with OpenConnection and build commands with CreateProcedure,
 * which rejects an empty procedure name. The inherited GetAll throws InvalidOperationException
 * because this repository has no all-items procedure.
 */
using System;
using System.Collections.Generic;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Library.DAL.Repositories.Extensions;
using RallaRen.Library.DAL.Repositories.Interfaces;
using RallaRen.Library.Entities;
using Microsoft.Data.SqlClient;
using System.Data;

namespace RallaRen.Library.DAL.Repositories
{
    /// <summary>
    /// Repository for handling KeyConcept management.
    /// </summary>
    public class KeyConceptsRepository : BaseRepository<KeyConcept>, IKeyConceptsRepository
    {
        /// <summary>
        /// Procedure names include the dbo schema in bracket form, which passes through to the
        /// stored procedure command text as written.
        /// </summary>
        private const string GetZaltatecRankWithLinks = "[dbo].[sp_GetKeyConceptDocumentUrls]";
        private const string GetStartItemIdList = "[dbo].[sp_GetLinkPageStartEndIds]";
        private const string StartProcessedDocuemntId = "@startProcessedDocumentID";
        private const string EndProcessedDocuemntId = "@endProcessedDocumentID";

        private const string ProcessedDocumentIdColumnName = "ProcessedDocumentId";
        private const string ConceptColumnName = "Concept";
        private const string DownloadCountColumnName = "DownloadCount";
        private const string PreviewCountColumnName = "PreviewCount";
        private const string ZaltatecRankColumnName = "ZaltatecRank";
        private const string DisplayUrlColumnName = "DisplayUrl";

        public KeyConceptsRepository(ISqlConnectionStringProvider connectionStringProvider)
            : base(connectionStringProvider)
        {
        }

        #region Base Repository Overrides
        /// <summary>
        /// Throwing here makes the inherited GetAll unusable for this repository; callers must use
        /// the two list methods below.
        /// </summary>
        protected override string GetAllItemsCommandName
        {
            get { throw new InvalidOperationException("KeyConceptsRepository does not implement DocumentStatisticsRepository."); }
        }

        protected override KeyConcept GenerateItem(SqlDataReader reader)
        {
            // ProcessedDocumentId, DownloadCount, PreviewCount and ZaltatecRank are required and must
            // be non-null ints; only Concept may be absent from the result set.
            var keyConcept = new KeyConcept
            {
                ProcessedDocumentId = (int)reader[ProcessedDocumentIdColumnName]
            };

            keyConcept.Concept = reader.HasColumn(ConceptColumnName)
                                     ? (String)reader[ConceptColumnName]
                                     : String.Empty;
            keyConcept.DownloadCount = (int)reader[DownloadCountColumnName];
            keyConcept.PreviewCount = (int)reader[PreviewCountColumnName];
            keyConcept.ZaltatecRank = (int)reader[ZaltatecRankColumnName];

            // Items built from the database are marked Unchanged, so they start with no pending
            // changes.
            keyConcept.State = EntityStates.Unchanged;

            return keyConcept;
        }
        #endregion

        public override long Count()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Takes the first column of each row as a non-null int. Ids are kept in the procedure's
        /// row order, and duplicates are kept as well. No rows gives an empty list.
        /// </summary>
        public List<int> GetLinkPageStatEndIds()
        {
            var linkPageIdList = new List<int>();

            using (var connection = OpenConnection())
            {
                using (var command = CreateProcedure(GetStartItemIdList, connection))
                {
                    var reader = command.ExecuteReader();

                    while (reader.Read())
                    {
                        linkPageIdList.Add((int)reader[0]);
                    }
                }
            }

            return linkPageIdList;
        }

        public List<KeyConceptDocumentUrl> GetKeyConceptDocumentUrls(int startProcessedDocumentId, int? endProcessedDocumentId)
        {
            var keyConceptList = new List<KeyConceptDocumentUrl>();

            using (var connection = OpenConnection())
            {
                var paramList = new List<SqlParameter>()
                                    {
                                        new SqlParameter()
                                            {
                                                ParameterName = StartProcessedDocuemntId,
                                                SqlDbType = SqlDbType.Int, 
                                                Value = startProcessedDocumentId
                                            }
                                    };

                if (endProcessedDocumentId.HasValue)
                {
                    paramList.Add(new SqlParameter()
                    {
                        ParameterName = EndProcessedDocuemntId,
                        SqlDbType = SqlDbType.Int,
                        Value = endProcessedDocumentId.Value
                    });
                }

                using (var command = CreateProcedure(GetZaltatecRankWithLinks, connection, paramList))
                {
                    var reader = command.ExecuteReader();

                    while (reader.Read())
                    {
                        // Each row feeds both GenerateItem and the DisplayUrl read, so the result
                        // set must carry the required key concept columns plus a non-null
                        // DisplayUrl.
                        keyConceptList.Add(new KeyConceptDocumentUrl
                                           {
                                               KeyConcept = GenerateItem(reader),
                                               Url = (string)reader[DisplayUrlColumnName]
                                           });
                    }
                }
            }

            return keyConceptList;
        }
    }
}
