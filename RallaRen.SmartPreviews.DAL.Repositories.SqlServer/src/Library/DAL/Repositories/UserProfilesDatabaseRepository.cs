/*
 * Gives callers a PreviewDatabase that carries this repository's connection string, without
 * running any query; every database-reading member inherited or overridden here throws.
 */
using System;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Library.Entities;
using RallaRen.Library.DAL.Repositories.Interfaces;
using Microsoft.Data.SqlClient;

namespace RallaRen.Library.DAL.Repositories
{
    public class UserProfilesDatabaseRepository : BaseRepository<PreviewDatabase>, IUserProfilesDatabaseRepository
    {
        public UserProfilesDatabaseRepository(ISqlConnectionStringProvider connectionStringProvider)
            : base(connectionStringProvider)
        {
        }

        #region Base Repository Overrides
        protected override string GetAllItemsCommandName
        {
            get { throw new InvalidOperationException("UserProfilesDatabaseRepository does not implement GetAllItemsCommandName."); }
        }

        protected override PreviewDatabase GenerateItem(SqlDataReader reader)
        {
            throw new NotImplementedException();
        }
        #endregion

        public override long Count()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Builds a new PreviewDatabase on each call. Its connection string is the one read once
        /// from the provider in the base constructor, so a later change in the provider is not
        /// reflected.
        /// </summary>
        public PreviewDatabase GetUserProfilesDatabase()
        {
            var previewDatabase = new PreviewDatabase
                                      {
                                          ConnectionString = this.GetConnectionString()
                                      };

            return previewDatabase;
        }
    }
}
