/*
 * Turns rows of alternate-mapping data into AlternateMapping entities and writes entity changes
 * back through stored procedures. GetAllItemsCommandName and GenerateItem are the overrides
 * BaseRepository uses for reading, while Save chooses insert, update or delete from the entity's
 * State and builds the matching parameter set before running the procedure. Entities built from
 * the database start as Unchanged, so a later Save does nothing until their state is changed.
 */
using System.Collections.Generic;
using RallaRen.Library.Entities;
using RallaRen.Library.DAL.Repositories.Interfaces;
using Microsoft.Data.SqlClient;
using RallaRen.Library.DAL.Configuration;
using System.Data;
using RallaRen.SmartPreviews.DAL.Repositories;

namespace RallaRen.Library.DAL.Repositories
{
    public class AlternateMappingRepository : BaseRepository<AlternateMapping>, IAlternateMappingRepository
    {
        const string InsertItemCommandName = "InsertAlternateMapping";
        const string DeleteItemCommandName = "DeleteAlternateMapping";
        const string UpdateItemCommandName = "UpdateAlternateMapping";
        const string IdColumnName = "ID";
        const string OrderColumnName = "Ordering";
        const string IndexUrlColumnName = "IndexUrl";
        const string SearchUrlColumnName = "SearchUrl";

        public AlternateMappingRepository(ISqlConnectionStringProvider connectionStringProvider)
            : base(connectionStringProvider)
        {
        }

        protected override string GetAllItemsCommandName
        {
            get
            {
                return "GetAllAlternateMapping";
            }
        }

        /// <summary>
        /// Each column is cast directly, so a NULL in any of the four columns throws an
        /// InvalidCastException instead of giving a default value.
        /// </summary>
        protected override AlternateMapping GenerateItem(SqlDataReader reader)
        {
            AlternateMapping mapping =
                new AlternateMapping()
                {
                    Id = (int)reader[IdColumnName],
                    Order = (int)reader[OrderColumnName],
                    IndexUrl = (string)reader[IndexUrlColumnName],
                    SearchUrl = (string)reader[SearchUrlColumnName]
                };
            // Loaded rows are marked Unchanged so that saving an untouched entity falls into the
            // default branch and skips the database.
            mapping.State = Entities.EntityStates.Unchanged;
            return mapping;
        }

        public override void Save(AlternateMapping entity)
        {
            string command = string.Empty;
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Unchanged, or any state other than the three below, returns early without running a
            // command.
            switch (entity.State)
            {
                case EntityStates.New:
                    command = InsertItemCommandName;
                    break;
                case EntityStates.Changed:
                    command = UpdateItemCommandName;
                    break;
                case EntityStates.Deleted:
                    command = DeleteItemCommandName;
                    break;
                default:
                    return;
            }
            // Only insert and update send the data columns. The 300-character size sets the length
            // of the NVarChar parameters.
            if (entity.State == EntityStates.New || entity.State == EntityStates.Changed)
            {
                parameters.Add(new SqlParameter() { ParameterName = "@OrderNum", SqlDbType = SqlDbType.Int, Value = entity.Order });
                parameters.Add(new SqlParameter() { ParameterName = "@IndexUrl", SqlDbType = SqlDbType.NVarChar, Size = 300, Value = entity.IndexUrl });
                parameters.Add(new SqlParameter() { ParameterName = "@SearchUrl", SqlDbType = SqlDbType.NVarChar, Size = 300, Value = entity.SearchUrl });
            }

            // Update and delete identify the row by @ID, and insert sends no @ID. For example,
            // Deleted sends only @ID, while Changed sends all four parameters.
            if (entity.State == EntityStates.Changed || entity.State == EntityStates.Deleted)
            {
                parameters.Add(new SqlParameter() { ParameterName = "@ID", SqlDbType = SqlDbType.Int, Value = entity.Id });
            }

            // The scalar result is discarded.
            this.ExecuteProcedureScalar(command, parameters);
        }
    }
}
