/*
 * Base for repositories whose GetAll runs the plain SQL text from GetAllItemsCommandName and maps
 * each row with GenerateItem.
 */
using System.Collections.Generic;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Library.DAL.Repositories;
using RallaRen.Library.Entities;
using Microsoft.Data.SqlClient;

namespace RallaRen.Longitude.PreviewChecker.BLL.Helpers
{
    public abstract class PlainSqlBaseRepository<T> : BaseRepository<T> where T : BaseEntity
    {
        protected PlainSqlBaseRepository(ISqlConnectionStringProvider connectionStringProvider) :
            base(connectionStringProvider)
        {
        }

        public override List<T> GetAll()
        {
            var result = new List<T>();
            using (var connection = OpenConnection())
            using (var command = CreateSql(GetAllItemsCommandName, connection))
            {
                // Rows are read in order and each becomes one item; an empty result gives an empty
                // list.
                SqlDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    result.Add(GenerateItem(reader));
                }
            }
            return result;
        }

        private static SqlCommand CreateSql(string getAllItemsCommandName, SqlConnection connection)
        {
            // A CommandTimeout of 0 lets the command run with no time limit. The default command
            // type treats the name as SQL text.
            return new SqlCommand(getAllItemsCommandName, connection) { CommandTimeout = 0 };
        }
    }
}
