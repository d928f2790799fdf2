/*
 * Maps import rules between Rule entities and SQL Server stored procedures, using the base class's
 * OpenConnection, CreateProcedure and ExecuteProcedureScalar. Reads go through the GetRules
 * procedure: GetSingle scans its rows for a matching id, Count counts them, and each row becomes a
 * Rule through GenerateItem. GetRulesCountForPreviewDatabase counts matches in memory over the
 * base GetAll result. Writes are driven by the entity's State: Save picks the insert, update or
 * delete procedure and sends parameters named after the rule columns, while Delete sends only the
 * rule id.
 */
namespace RallaRen.SmartPreviews.DAL.Repositories.SqlServer
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using RallaRen.Library.DAL.Configuration;
    using RallaRen.Library.DAL.Repositories;
    using RallaRen.Library.Entities;
    using Rule = RallaRen.Library.Entities.Rule;
    using Microsoft.Data.SqlClient;
    using System.Linq;
    
    /// <summary>
    /// Class that implements the <see cref="IRulesRepository"/> over Sql Server.
    /// </summary>
    public class ImportRulesRepository : BaseRepository<Rule>, IRulesRepository, IRepository<Rule>
    {
        /// <summary>
        /// Describes the name of the sproc to be called to insert a new rule.
        /// </summary>
        private const string InsertItemCommandName = "sp_AddRule";

        /// <summary>
        /// Describes the name of the sproc to be called to delete a rule.
        /// </summary>
        private const string DeleteItemCommandName = "sp_DeleteRule";

        /// <summary>
        /// Describes the name of the sproc to be called to update a rule.
        /// </summary>
        private const string UpdateItemCommandName = "sp_UpdateRule";

        /// <summary>
        /// Describes the name of the sproc to be called to obtain a single rule.
        /// </summary>
        private const string GetItemByIdCommandName = "";

        /// <summary>
        /// Describes the name of the column used as primary key.        
        /// </summary>
        private const string IdColumnName = "RuleId";

        /// <summary>
        /// The column names below are read in GenerateItem, and each must match a column returned
        /// by GetRules or the reader's name indexer throws.
        /// </summary>
        private const string IsActiveColumnName = "IsActive";

        private const string OrderColumnName = "OrderNum";

        private const string DescriptionColumnName = "RuleDescription";

        private const string ExpressionColumnName = "DocumentUri";

        private const string ComparsionTypeColumnName = "ComparisonType";

        private const string ActionTypeColumnName = "ActionType";

        private const string ContentSourcePreviewIdColumnName = "ContentSourcePreviewId";

        private const string MaxfilesizekbColumnName = "MaxFileSizeKb";

        private const string FileAgeColumnName = "FileAge";

        private const string MinModifiedDateColumnName = "MinModifiedDate";

        private const string MimeTypeColumnName = "MimeType";

        /// <summary>
        /// GetSingle and Count both run this procedure without parameters and walk every row it
        /// returns.
        /// </summary>
        protected override string GetAllItemsCommandName { get { return "GetRules"; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImportRulesRepository"/> class.
        /// </summary>
        /// <param name="connectionStringProvider">
        /// The connection string provider.
        /// </param>
        public ImportRulesRepository(ISqlConnectionStringProvider connectionStringProvider)
            : base(connectionStringProvider)
        {
        }

        /// <summary>
        /// Generates an instance of <see cref="Rule"/> from a data reader element.
        /// </summary>
        /// <param name="reader">
        /// The SELECT command reader to generate an instance of <see cref="Rule"/> from.
        /// </param>
        /// <returns>
        /// A instance of type <see cref="Rule"/>.
        /// </returns>
        protected override Rule GenerateItem(SqlDataReader reader)
        {
            // Each indexer value is unboxed, so column types must match the casts exactly. For
            // example, ComparisonType and ActionType must arrive boxed as int, are then narrowed
            // to byte (keeping only the low 8 bits) and converted to the enum, so a stored 2
            // becomes enum value 2. Nullable columns are compared with DBNull.Value and become
            // null. State is set to Unchanged, so Save skips a freshly read rule until its State
            // is changed.
            Rule rule = new Rule
            {
                Id = (int)reader[IdColumnName],
                IsActive = (bool)reader[IsActiveColumnName],
                Order = (int)reader[OrderColumnName],
                Description = (string)reader[DescriptionColumnName],
                Expression = (string)reader[ExpressionColumnName],
                ComparisonType = (ComparisonType)(byte)(int)reader[ComparsionTypeColumnName],
                Action = (ActionType)(byte)(int)reader[ActionTypeColumnName],
                PreviewDatabaseId = reader[ContentSourcePreviewIdColumnName] != DBNull.Value ? (int?)reader[ContentSourcePreviewIdColumnName] : null,
                State = EntityStates.Unchanged,
                MaxFileSizeKb = reader[MaxfilesizekbColumnName] != DBNull.Value ? (int?)reader[MaxfilesizekbColumnName] : null,
                FileAge = reader[FileAgeColumnName] != DBNull.Value ? (DateTime?)reader[FileAgeColumnName] : null,
                MinModifiedDate = reader[MinModifiedDateColumnName] != DBNull.Value ? (DateTime?)reader[MinModifiedDateColumnName] : null,
                MimeType = reader[MimeTypeColumnName] == DBNull.Value ? null : (string)reader[MimeTypeColumnName]
            };

            return rule;
        }

        /// <summary>
        /// The first row whose id matches wins. When nothing matches, or GetRules returns no rows,
        /// the loop ends and the method returns null. Returning from inside the using blocks still
        /// disposes the command and the connection.
        /// </summary>
        public override Rule GetSingle(int id)
        {
            using (SqlConnection con = OpenConnection())
            {
                // Reads the rules from GetRules and returns the one whose id matches.
                using (SqlCommand cmd = CreateProcedure(GetAllItemsCommandName, con))
                {
                    var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        if ((int)reader[IdColumnName] == id)
                        {
                            return GenerateItem(reader);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Only the entity's Id is used; its other fields and its State are ignored, so this runs
        /// sp_DeleteRule even for a rule whose State is New.
        /// </summary>
        public override void Delete(Rule entity)
        {
            Delete(entity.Id);
        }

        public override void Delete(int id)
        {
            ExecuteProcedureScalar(DeleteItemCommandName, new List<SqlParameter>()
            {
                new SqlParameter()
                {
                    ParameterName = "@RuleId",
                    SqlDbType = SqlDbType.Int,
                    Value = id
                }
            });
        }

        /// <summary>
        /// Saves the values of an entity back to repository store.
        /// </summary>
        /// <param name="entity">
        /// The entity to save.
        /// </param>
        public override void Save(Rule entity)
        {
            string blockName;
            List<SqlParameter> parameters = new List<SqlParameter>();

            // New maps to the insert procedure, Dirty to update and Deleted to delete. Unchanged
            // and any other value return before any procedure call, so saving an unchanged rule
            // does nothing.
            switch (entity.State)
            {
                case EntityStates.New:
                    blockName = InsertItemCommandName;
                    break;
                case EntityStates.Dirty:
                    blockName = UpdateItemCommandName;
                    break;
                case EntityStates.Deleted:
                    blockName = DeleteItemCommandName;
                    break;
                case EntityStates.Unchanged:
                default:
                    return;
            }

            // Insert and update share the same eleven value parameters, and a delete sends none of
            // them.
            if ((entity.State == EntityStates.New) || (entity.State == EntityStates.Dirty))
            {
                parameters.Add(new SqlParameter()
                {
                    ParameterName = "@IsActive",
                    SqlDbType = SqlDbType.Bit,
                    Value = entity.IsActive
                });

                parameters.Add(new SqlParameter()
                {
                    ParameterName = "@OrderNum",
                    SqlDbType = SqlDbType.Int,
                    Value = entity.Order
                });

                parameters.Add(new SqlParameter()
                {
                    ParameterName = "@RuleDescription",
                    SqlDbType = SqlDbType.NVarChar,
                    Value = entity.Description
                });

                parameters.Add(new SqlParameter()
                {
                    ParameterName = "@DocumentUri",
                    SqlDbType = SqlDbType.NVarChar,
                    Value = entity.Expression
                });

                parameters.Add(new SqlParameter()
                {
                    ParameterName = "@ComparisonType",
                    SqlDbType = SqlDbType.Int,
                    Value = entity.ComparisonType
                });

                parameters.Add(new SqlParameter()
                {
                    ParameterName = "@ActionType",
                    SqlDbType = SqlDbType.Int,
                    Value = entity.Action
                });

                // Casting a nullable to object yields null when it has no value, and ?? turns that
                // into DBNull.Value, so the procedure receives SQL NULL rather than treating the
                // parameter as not supplied.
                parameters.Add(new SqlParameter()
                {
                    ParameterName = "@ContentSourcePreviewId",
                    SqlDbType = SqlDbType.Int,
                    Value = (object)entity.PreviewDatabaseId ?? DBNull.Value
                });

                // The parameter name here is @maxFileSize, not the column name, and it must match
                // the name that the insert and update procedures declare.
                parameters.Add(new SqlParameter()
                {
                    ParameterName = "@maxFileSize",
                    SqlDbType = SqlDbType.Int,
                    Value = (object)entity.MaxFileSizeKb ?? DBNull.Value
                });

                parameters.Add(new SqlParameter()
                {
                    ParameterName = "@FileAge",
                    SqlDbType = SqlDbType.DateTime,
                    Value = (object)entity.FileAge ?? DBNull.Value
                });

                parameters.Add(new SqlParameter()
                {
                    ParameterName = "@MinModifiedDate",
                    SqlDbType = SqlDbType.DateTime,
                    Value = (object) entity.MinModifiedDate ?? DBNull.Value
                });

                parameters.Add(new SqlParameter()
                {
                    ParameterName = "@MimeType",
                    SqlDbType = SqlDbType.NVarChar,
                    Value = (object)entity.MimeType ?? DBNull.Value
                });
            }

            // @RuleId is added last and only for Dirty and Deleted, so an update sends twelve
            // parameters, a delete sends one, and a New rule sends no id.
            if ((entity.State == EntityStates.Dirty) || (entity.State == EntityStates.Deleted))
            {
                parameters.Add(new SqlParameter()
                {
                    ParameterName = "@RuleId",
                    SqlDbType = SqlDbType.Int,
                    Value = entity.Id
                });
            }

            // Save leaves entity.State as it was, so saving the same New rule twice runs the
            // insert procedure twice.
            ExecuteProcedureScalar(blockName, parameters);
        }

        /// <summary>
        /// Returns number of rule records. Queries stored procedure of name GetRules.
        /// </summary>
        /// <returns>Count of matching rows</returns>
        public override long Count()
        {
            // Rows from GetRules are counted one by one on the client, so the cost grows with the
            // number of rules. An empty result gives 0, and the int is widened to long on return.
            int count = 0;
            using (SqlConnection con = OpenConnection())
            {
                using (SqlCommand cmd = CreateProcedure(GetAllItemsCommandName, con))
                {

                    SqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// A rule whose PreviewDatabaseId is null never matches, because comparing a null int? with
        /// an int gives false.
        /// </summary>
        public int GetRulesCountForPreviewDatabase(int previewDatabaseId)
        {
            IEnumerable<Rule> rules =  GetAll();
            return rules.Count(r => r.PreviewDatabaseId == previewDatabaseId);
        }
    }
}
