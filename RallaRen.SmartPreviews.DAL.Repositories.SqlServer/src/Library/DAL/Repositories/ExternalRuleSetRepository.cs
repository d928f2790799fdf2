/*
 * Loads rule set definitions from SQL Server through sp_GetRuleSetData. GetRuleSetData picks the
 * latest version or one exact version by which parameters it adds, then maps the first row with
 * GenerateItem. The same procedure name also backs the inherited GetAll, which calls it without
 * parameters.
 */
using System.Collections.Generic;
using System.Data;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Library.DAL.Repositories.Interfaces;
using RallaRen.Library.Entities;
using Microsoft.Data.SqlClient;

namespace RallaRen.Library.DAL.Repositories
{
    /// <summary>
    /// Repository for getting external rule sets
    /// </summary>
    public class ExternalRuleSetRepository : BaseRepository<RuleSetData>, IExternalRuleSetRepository
    {
        private const string Name = "@name";
        private const string MajorRuleSetVersion = "@majorversion";
        private const string MinorRuleSetVersion = "@minorversion";

        protected override string GetAllItemsCommandName
        {
            get { return "sp_GetRuleSetData"; }
        }

        public ExternalRuleSetRepository(ISqlConnectionStringProvider connectionStringProvider)
            : base(connectionStringProvider)
        { }

        public RuleSetData GetRuleSetData(RuleSetInfo ruleSetInfo)
        {
            using (var connection = OpenConnection())
            {
                var paramList = new List<SqlParameter>()
                                    {
                                        new SqlParameter()
                                            {
                                                ParameterName = Name,
                                                SqlDbType = SqlDbType.NChar,
                                                Value = ruleSetInfo.Name
                                            }
                                    };

                // check if we are getting latest
                if (ruleSetInfo.MajorVersion != 0)
                {
                    paramList.Add(new SqlParameter()
                        {
                            ParameterName = MajorRuleSetVersion,
                            SqlDbType = SqlDbType.Int,
                            Value = ruleSetInfo.MajorVersion
                        });

                    paramList.Add(new SqlParameter()
                        {
                            ParameterName = MinorRuleSetVersion,
                            SqlDbType = SqlDbType.Int,
                            Value = ruleSetInfo.MinorVersion
                        });
                }

                using (var command = CreateProcedure(GetAllItemsCommandName, connection, paramList))
                {
                    var reader = command.ExecuteReader();

                    if (reader.Read())
                    {
                        return GenerateItem(reader);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Generate the rule set data item.
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        protected override RuleSetData GenerateItem(SqlDataReader reader)
        {
            // Columns are read by position, so the procedure must return name, major, minor,
            // definition, status (smallint), assembly path, activity name and modified date in
            // exactly that order, all non-null. The Original fields start equal to the loaded
            // values, and Dirty starts false.
            return new RuleSetData()
            {
                Name = reader.GetString(0),
                OriginalName = reader.GetString(0),
                MajorVersion = reader.GetInt32(1),
                OriginalMajorVersion = reader.GetInt32(1),
                MinorVersion = reader.GetInt32(2),
                OriginalMinorVersion = reader.GetInt32(2),
                RuleSetDefinition = reader.GetString(3),
                Status = reader.GetInt16(4),
				AssemblyPath = reader.GetString(5),
				ActivityName = reader.GetString(6),
                ModifiedDate = reader.GetDateTime(7),
                Dirty = false
            };
        }

        /// <summary>
        /// Returns a constant 1 without querying the database.
        /// </summary>
        public override long Count()
        {
            return 1;
        }
    }
}
