using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using System.Data;

namespace RallaRen.Longitude.SharepointProvider.Common
{
    /// <summary>
    /// Decorator around the SqlCommand class
    /// </summary>
    internal class SPSCommandBuilder
    {
        const string InValueSeparator = ", ";
        const string PidParameterTemplate = "@Pid{0}";
        //return all PIDs for a give list of properties
        const string GetPIDsQueryTemplate = "select PID, FriendlyName from MSSManagedProperties where FriendlyName in ( {0} );";

        #region constructor

        /// <summary>
        /// Default constructor, creates an instance of the SPSCommandBuilder.
        /// </summary>
        internal SPSCommandBuilder()
        {
        }

        /// <summary>
        /// Builds DbCommand that gets the managed property IDs for the given property names
        /// </summary>
        /// <param name="propertyFriendlyNames"></param>
        /// <returns>DbCommand object that can be used to query the index</returns>
        public DbCommand GetPIDs(string[] propertyFriendlyNames)
        {
            SqlCommand command = new SqlCommand();

            //create Longitude Identifier parameter range
            string[] parameterNames;
            // Each friendly name becomes its own parameter, such as @Pid0 or @Pid1, so names are
            // never pasted into the SQL text.
            SqlParameter[] parameters = CreateParameterRange(propertyFriendlyNames, SqlDbType.NVarChar, PidParameterTemplate, out parameterNames);
            string nameList = string.Join(InValueSeparator, parameterNames);

            //format query text
            string queryText = string.Format(GetPIDsQueryTemplate, nameList);
            command.CommandText = queryText;
            command.CommandType = CommandType.Text;
            // Parameters can be added after the text is set, because binding happens only at
            // execution time.
            command.Parameters.AddRange(parameters);

            return command;
        }

        #endregion

        #region private methods

        /// <summary>
        /// Creates a range of SqlParameters with incrementally generated names
        /// </summary>
        /// <param name="values">An array of values used to initialize the SqlParameter objects</param>
        /// <param name="type">Type of the SqlParameter objects to be created</param>
        /// <param name="parameterTemplate">A template used to generate SqlParameter names</param>
        /// <param name="parameterNames">Names of the generated SqlParameter objects</param>
        /// <returns>An array of SqlParameter objects</returns>
        private SqlParameter[] CreateParameterRange(object[] values, SqlDbType type, string parameterTemplate, out string[] parameterNames)
        {
            // An empty input makes the IN list "(  )", which SQL Server rejects, so callers must
            // pass at least one value.
            parameterNames = new string[values.Length];
            SqlParameter[] parameters = new SqlParameter[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                parameters[i] = new SqlParameter();
                parameterNames[i] =  string.Format(parameterTemplate, i);
                parameters[i].ParameterName = parameterNames[i];
                parameters[i].Value = values[i];
                parameters[i].SqlDbType = type;
            }
            return parameters;
        }

        #endregion
    }
}
