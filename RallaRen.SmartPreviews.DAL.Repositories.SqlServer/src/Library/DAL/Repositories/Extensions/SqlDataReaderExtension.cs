using System;
using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;

namespace RallaRen.Library.DAL.Repositories.Extensions
{
    public static class SqlDataReaderExtension
    {
        /// <summary>
        /// Check if the sql data reader has the column in the query result set.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public static bool HasColumn(this SqlDataReader reader, String columnName)
        {
            // GetOrdinal throws IndexOutOfRangeException for an unknown name, which is turned into
            // false; the check is per call, so mapping many rows repeats it for every column.
            try
            {
                reader.GetOrdinal(columnName);
                return true;
            }
            catch (IndexOutOfRangeException)
            {
                return false;
            }
        }
    }
}
