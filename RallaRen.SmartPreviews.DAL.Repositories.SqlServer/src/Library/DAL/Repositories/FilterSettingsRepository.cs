using System;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Library.DAL.Repositories.Interfaces;
using RallaRen.Library.Entities;
using Microsoft.Data.SqlClient;

namespace RallaRen.Library.DAL.Repositories
{
    /// <summary>
    /// Repository for handling filter settings management.
    /// </summary>
    public class FilterSettingsRepository : BaseRepository<FilterSetting>, IFilterSettingsRepository
    {
        /// <summary>
        /// Public constructor for this repository.
        /// </summary>
        /// <param name="connectionStringProvider"></param>
        public FilterSettingsRepository(ISqlConnectionStringProvider connectionStringProvider) : base(connectionStringProvider)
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
            get { return "sp_GetAllFilterSettings"; }
        }

        /// <summary>
        /// Generate a single filter setting database from the search type.
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        protected override FilterSetting GenerateItem(SqlDataReader reader)
        {
            var filterSetting = new FilterSetting();
            // A null Exclude value throws on the unboxing cast.
            filterSetting.Exclude = (Boolean)reader["Exclude"];
            filterSetting.SettingName = reader["SettingName"].ToString();
            // The list is stored as one string separated by semicolons; empty entries are dropped,
            // so "a;;b;" gives two values, and an empty or null column gives an empty array.
            filterSetting.Values = reader["ValuesList"].ToString().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            return filterSetting;
        }
        #endregion

        public override long Count()
        {
            throw new NotImplementedException();
        }
    }
}
