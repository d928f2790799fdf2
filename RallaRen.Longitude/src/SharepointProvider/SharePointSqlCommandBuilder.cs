using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using RallaRen.Longitude.Common.SharepointProvider.Common;

namespace RallaRen.Longitude.SharepointProvider
{
    /// <summary>
    /// Decorator around the SqlCommand class
    /// </summary>
    static class SharePointSqlCommandBuilder
    {
        const string InValueSeparator = ", ";
        const string PidParameterTemplate = "@Pid{0}";
        //return all PIDs for a give list of properties
        const string GetPIDsQueryTemplate = "select PID, FriendlyName from MSSManagedProperties where FriendlyName in ( {0} );";

        const string GetDocumentUrlTemplate = "select MssDocProps.DocId, ContentSourceId, MssDocProps.strVal as LongitudeIdentifier, accessURL, DisplayURL " +
                                                "from MSSCrawlURL INNER JOIN MSSDocProps on MSSCrawlURL.docId = MSSDocProps.docId " +
                                                    "where MssDocProps.Pid = {0} and MssDocProps.strVal in ( {1} );";
        const string MergeMimeTypesTemplate = "select DocId, strVal as MimeType FROM MSSDocProps WHERE Pid = {0} and DocId IN ( {1} );";
        const string MergeRelatedLongitudeIdentifiersTemplate = "select DocId, strVal as LongitudeIdentifier FROM MSSDocProps WHERE Pid = {0} and DocId IN ( {1} );";
        /// <summary>
        /// MAX makes each DocId appear once even when the document has several session values.
        /// </summary>
        const string MergeCollectionSessionIdentifiersTemplate = "select DocId, MAX(llVal) AS CollectionSessionId FROM MSSDocProps WHERE Pid = {0} and DocId IN ( {1} ) GROUP BY DocId;";

        const string LongitudeIdentifier = "@LongitudeIdentifier";

        const string LongitudeIdentifierParameterTemplate = "@lngId{0}";

        const string DocumentIdentifierParameterTemplate = "@docId{0}";

        const string GetDocumentsByLongitudeIdentifiersQueryTemplate = "select MssDocProps.pid, MssDocProps.strVal " +
                                                                        "from MssDocProps INNER JOIN MssDocProps as filter on MSSDocProps.docid = filter.docid " +
                                                                            "WHERE filter.pid=@LongitudeIdentifier and filter.strVal in ( {0} ) and MssDocProps.pid in ( {1} );";

        /// <summary>
        /// Pid 7 is fixed in the query text here, while the other lookups take the pid as a
        /// parameter.
        /// </summary>
        const string GetDocIdsByPathStrValQueryTemplate = "select DocId, binVal, datalength(binVal) as 'length' from MSSDocProps where pid = 7 and strVal = @strVal";

        const string GetAccessUrlByDocIdQueryTemplate = "select AccessUrl from MSSCrawlUrl where DocId = @docId";

        /// <summary>
        /// This name must match the alias given to datalength(binVal) in
        /// GetDocIdsByPathStrValQueryTemplate.
        /// </summary>
        public const string BinValLengthColumnName = "length";

        /// <summary>
        /// This is the position of binVal in the select list of GetDocIdsByPathStrValQueryTemplate.
        /// It must change together with that query.
        /// </summary>
        public const int BinValColumnIndex = 1;

        public const string DocIdColumnName = "DocId";

        #region public methods

        /// <summary>
        /// Creates new SqlCommand object that gets information for the specified documents
        /// </summary>
        /// <param name="longitudeIdentifiers">document identifiers</param>
        /// <param name="pid">pid of the managed property holding documents' identifiers</param>
        /// <returns>SqlCommand object to get information for the specified documents</returns>
        public static DbCommand GetDocumentsUrl(string[] longitudeIdentifiers, int pid)
        {
            SqlCommand command = new SqlCommand() { CommandType = CommandType.Text };

            //create pid parameter
            SqlParameter pidParameter = command.CreateParameter();
            // The pid gets the fixed name @Pid0, and the identifiers use the separate @lngId
            // prefix, so the names cannot clash.
            string pidParameterName = string.Format(PidParameterTemplate, 0);
            pidParameter.ParameterName = pidParameterName;
            pidParameter.Value = pid;
            command.Parameters.Add(pidParameter);

            //create longitude identifier parameters
            string[] longitudeIdentifierParameterNames;
            // One parameter per identifier: for 3 identifiers the IN list reads "@lngId0, @lngId1,
            // @lngId2". An empty array yields "in (  )", which SQL Server rejects.
            SqlParameter[] longitudeIdentifierParameters = CreateParameterRange(longitudeIdentifiers, SqlDbType.NVarChar,
                LongitudeIdentifierParameterTemplate, out longitudeIdentifierParameterNames);
            command.Parameters.AddRange(longitudeIdentifierParameters);
            string longitudeIdentifierList = string.Join(InValueSeparator, longitudeIdentifierParameterNames);

            //format query template
            command.CommandText = string.Format(GetDocumentUrlTemplate, pidParameterName, longitudeIdentifierList);            

            return command;
        }

        /// <summary>
        /// Creates SqlCommand for querying document mime types.
        /// </summary>
        /// <param name="docIds">Documents' Sharepoint DocId's</param>
        /// <param name="pid">PID of the Path MSSDocProp</param>
        /// <returns>SqlCommand object to query document's mime types</returns>
        public static DbCommand MergeMimeTypes(Int32[] docIds, Int32 pid)
        {
            SqlCommand command = new SqlCommand();
            command.CommandType = CommandType.Text;

            //create pid parameter
            SqlParameter pidParameter = command.CreateParameter();
            string pidParameterName = string.Format(PidParameterTemplate, 0);
            pidParameter.ParameterName = pidParameterName;
            pidParameter.Value = pid;
            command.Parameters.Add(pidParameter);

            //create parameter range
            object[] values = new object[docIds.Length];
            for (int i = 0; i < docIds.Length; i++)
                values[i] = docIds[i];

            string[] docIdNames;
            SqlParameter[] docIdParameters = CreateParameterRange(values, SqlDbType.Int, DocumentIdentifierParameterTemplate, out docIdNames);
            command.Parameters.AddRange(docIdParameters);
            string docIdList = string.Join(InValueSeparator, docIdNames);

            //format query template
            command.CommandText = string.Format(MergeMimeTypesTemplate, pidParameterName, docIdList);            

            return command;
        }

        /// <summary>
        /// Creates SqlCommand for querying related document uri's
        /// </summary>
        /// <param name="docIds">Documents' Sharepoint DocId's</param>
        /// <param name="pid">PID of the Path MSSDocProp</param>
        /// <returns>SqlCommand object to query document's related uri's</returns>
        public static DbCommand MergeRelatedLongitudeIdentifiers(Int32[] docIds, Int32 pid)
        {
            SqlCommand command = new SqlCommand();
            command.CommandType = CommandType.Text;

            //create pid parameter
            SqlParameter pidParameter = command.CreateParameter();
            string pidParameterName = string.Format(PidParameterTemplate, 0);
            pidParameter.ParameterName = pidParameterName;
            pidParameter.Value = pid;
            command.Parameters.Add(pidParameter);

            //create parameter range
            object[] values = new object[docIds.Length];
            for (int i = 0; i < docIds.Length; i++)
                values[i] = docIds[i];

            string[] docIdNames;
            SqlParameter[] docIdParameters = CreateParameterRange(values, SqlDbType.Int, DocumentIdentifierParameterTemplate, out docIdNames);
            command.Parameters.AddRange(docIdParameters);
            string docIdList = string.Join(InValueSeparator, docIdNames);

            //format query template
            command.CommandText = string.Format(MergeRelatedLongitudeIdentifiersTemplate, pidParameterName, docIdList);            

            return command;
        }

        /// <summary>
        /// Creates SqlCommand for querying collection session id's.
        /// </summary>
        /// <param name="docIds">Documents' Sharepoint DocId's</param>
        /// <param name="pid">PID of the Path MSSDocProp</param>
        /// <returns>SqlCommand object to query document's collection session id's</returns>
        public static DbCommand MergeCollectionSessionIdentifiers(Int32[] docIds, Int32 pid)
        {
            SqlCommand command = new SqlCommand();
            command.CommandType = CommandType.Text;

            //create pid parameter
            SqlParameter pidParameter = command.CreateParameter();
            string pidParameterName = string.Format(PidParameterTemplate, 0);
            pidParameter.ParameterName = pidParameterName;
            pidParameter.Value = pid;
            command.Parameters.Add(pidParameter);

            //create parameter range
            object[] values = new object[docIds.Length];
            for (int i = 0; i < docIds.Length; i++)
                values[i] = docIds[i];

            string[] docIdNames;
            SqlParameter[] docIdParameters = CreateParameterRange(values, SqlDbType.Int, DocumentIdentifierParameterTemplate, out docIdNames);
            command.Parameters.AddRange(docIdParameters);
            string docIdList = string.Join(InValueSeparator, docIdNames);

            //format query template
            command.CommandText = string.Format(MergeCollectionSessionIdentifiersTemplate, pidParameterName, docIdList);            

            return command;
        }

        /// <summary>
        /// Builds DbCommand that gets the specified properties for the specified documents
        /// </summary>
        /// <param name="longitudeIdentifiers">document identifiers</param>
        /// <param name="propertyIdentifiers">managed property id's</param>
        /// <returns>DbCommand object that can be used to query the index</returns>
        public static DbCommand GetDocumentsProperties(string[] longitudeIdentifiers, int[] propertyIdentifiers)
        {
            string queryText = null;
            SqlCommand command = new SqlCommand() { CommandType = CommandType.Text };

            //create Longitude Identifier Parameter
            SqlParameter lngIdParameter = command.CreateParameter();
            // This parameter is created but never added to the command, yet the query text
            // references @LongitudeIdentifier.
            lngIdParameter.ParameterName = LongitudeIdentifier;
            lngIdParameter.SqlDbType = SqlDbType.Int;

            //create Longitude Identifier parameter range
            string[] lngIdNames = null;
            SqlParameter[] lngIdParameters = CreateParameterRange(longitudeIdentifiers, SqlDbType.NVarChar, LongitudeIdentifierParameterTemplate, out lngIdNames);
            command.Parameters.AddRange(lngIdParameters);
            string lngIdList = string.Join(InValueSeparator, lngIdNames);

            //create pid parameter range
            object[] pidValues = new object[propertyIdentifiers.Length];
            // Array.Copy boxes each int into the object array, which gives the same result as the
            // explicit loops in the Merge methods.
            Array.Copy(propertyIdentifiers, pidValues, propertyIdentifiers.Length);
            string[] pidNames;
            SqlParameter[] pidParameters = CreateParameterRange(pidValues, SqlDbType.Int, PidParameterTemplate, out pidNames);
            command.Parameters.AddRange(pidParameters);
            string pidList = string.Join(InValueSeparator, pidNames);

            //format query text
            queryText = string.Format(GetDocumentsByLongitudeIdentifiersQueryTemplate, lngIdList, pidList);
            command.CommandText = queryText;

            return command;
        }

        /// <summary>
        /// Builds DbCommand that gets the managed property IDs for the given property names
        /// </summary>
        /// <param name="propertyFriendlyNames"></param>
        /// <returns>DbCommand object that can be used to query the index</returns>
        public static DbCommand GetPIDs(string[] propertyFriendlyNames)
        {
            SqlCommand command = new SqlCommand();

            //create Longitude Identifier parameter range
            string[] parameterNames;
            // The names get the @Pid prefix even though they hold names, not pids. Only uniqueness
            // matters within this command.
            SqlParameter[] parameters = CreateParameterRange(propertyFriendlyNames, SqlDbType.NVarChar, PidParameterTemplate, out parameterNames);
            string nameList = string.Join(InValueSeparator, parameterNames);

            //format query text
            string queryText = string.Format(GetPIDsQueryTemplate, nameList);
            command.CommandText = queryText;
            command.CommandType = CommandType.Text;
            command.Parameters.AddRange(parameters);

            return command;
        }

        /// <summary>
        /// Creates SqlCommand for querying docIds and binary values for a specific PathHash string
        /// </summary>
        /// <param name="pathStrVal">The string value of the managed property PathHash</param>        
        /// <returns>SqlCommand object to query for docIds and binary values</returns>
        public static DbCommand GetDocIdsByPathStrVal(string pathStrVal)
        {
            SqlCommand command = new SqlCommand()
                                     {
                                         CommandText = GetDocIdsByPathStrValQueryTemplate
                                     };

            // We need to provide the exact size of the strVal here so we can use the unique SqlServer index, 
            // otherwise SqlServer will do a table scan which kills performance
            command.Parameters.Add("@strVal", SqlDbType.NVarChar, 64).Value = pathStrVal;
            
            return command;
        }

        /// <summary>
        /// Creates SqlCommand for querying document AccessUrl for a specific DocID
        /// </summary>
        /// <param name="docId">Sharepoint's DocId of the document which AccessUrl is to be fetched</param>
        /// <returns>SqlCommand object to query document's AccessUrl</returns>
        public static DbCommand GetAccessUrlByDocId(int docId)
        {
            SqlCommand command = new SqlCommand()
                                     {
                                         CommandText = GetAccessUrlByDocIdQueryTemplate
                                     };

            // The type is declared as Int explicitly, not inferred from the value.
            command.Parameters.Add("@docId", SqlDbType.Int).Value = docId;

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
        private static SqlParameter[] CreateParameterRange(object[] values, SqlDbType type, string parameterTemplate, out string[] parameterNames)
        {
            // Names follow the template with a zero-based index, for example "@docId0", "@docId1",
            // and so on.
            parameterNames = new string[values.Length];
            SqlParameter[] parameters = new SqlParameter[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                parameters[i] = new SqlParameter();
                parameterNames[i] = string.Format(parameterTemplate, i);
                parameters[i].ParameterName = parameterNames[i];
                parameters[i].Value = values[i];
                parameters[i].SqlDbType = type;
            }
            return parameters;
        }

        #endregion
    }
}
