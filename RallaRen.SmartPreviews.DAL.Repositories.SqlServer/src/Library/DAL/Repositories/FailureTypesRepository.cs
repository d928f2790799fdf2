using System;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Library.DAL.Repositories.Interfaces;
using RallaRen.Library.Entities;
using RallaRen.Library.Entities.Enums;
using Microsoft.Data.SqlClient;

namespace RallaRen.Library.DAL.Repositories
{
    /// <summary>
    /// Repository for handling failure types management.
    /// </summary>
    public class FailureTypesRepository : BaseRepository<FailureType>, IFailureTypesRepository
    {
        /// <summary>
        /// Public constructor for this repository.
        /// </summary>
        /// <param name="connectionStringProvider"></param>
        public FailureTypesRepository(ISqlConnectionStringProvider connectionStringProvider) : base(connectionStringProvider)
        {
        }

        #region Base Repository Overrides
        /// <summary>
        /// Overrides the method to return the command of the procedure which provides all items
        /// from the database
        /// </summary>
        protected override string GetAllItemsCommandName
        {
            // GetAll runs this procedure through the base class.
            get { return "sp_GetAllFailureTypes"; }
        }

        /// <summary>
        /// Generate a single failure type database from the search type.
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        protected override FailureType GenerateItem(SqlDataReader reader)
        {
            // The column must hold a value the enum cast accepts as the underlying type, and
            // FailureName must not be null or the cast to String throws.
            return new FailureType
                       {
                           Status = (ProcessedFileStatus) reader["FailureTypeId"],
                           Title = (String) reader["FailureName"]
                       };
        }
        #endregion

        public override long Count()
        {
            throw new NotImplementedException();
        }
    }
}
