using System.Data;
using RallaRen.Longitude.SharepointProvider.Common;
using Microsoft.Data.SqlClient;

namespace RallaRen.Longitude.SharepointProvider.FAST
{
    /// <summary>
    /// An instance of this class provides means of interaction with FAST's Index databases
    /// </summary>
    internal class FastIndexReader : IIndexReader
    {
        #region constants

        /// <summary>
        /// The stored procedure that deletes a crawled document.
        /// </summary>
        private const string DeleteCrawledDocumentSpName = "sp_DeleteCrawledDocument";

        /// <summary>
        /// The stored procedure that returns the crawled documents.
        /// </summary>
        private const string GetCrawledDocumentsSpText = "GetFastCrawledDocuments";

        /// <summary>
        /// The document uri parameter name.
        /// </summary>
        private const string DocumentUriParameterName = "@documentUri";

        /// <summary>
        /// The session id parameter for sql.
        /// </summary>
        private const string SessionIdParameterName = "@sessionId";

        #endregion constants
        
        #region constructor

        /// <summary>
        /// Initializes a new instance of the FastIndexReader class.
        /// </summary>
        /// <param name="configurationDbConnectionString">The connection string to the index database</param>
        public FastIndexReader(string configurationDbConnectionString)
        {
            this.ConfigurationDbConnectionString = configurationDbConnectionString;      
        }
        #endregion constructor
        
        #region public properties

        /// <summary>
        /// Gets the connection string to the index database
        /// </summary>
        public string ConfigurationDbConnectionString
        {
            get;
            private set;
        }

        #endregion public properties
        
        #region public methods

        /// <summary>
        /// Gets documents by the collection session ID
        /// </summary>
        /// <param name="leastSessionID">The least collection session ID of the documents to fetch</param>
        /// <returns>Datatable with the retrieved documents</returns>
        public virtual DataTable GetDocumentsBySessionID(int leastSessionID)
        {
            DataSet dataSet = new DataSet();
            using (SqlConnection sqlConnection = new SqlConnection(this.ConfigurationDbConnectionString))
            {
                SqlCommand essenceGetUrlsAndIdsFromStartID = new SqlCommand(GetCrawledDocumentsSpText, sqlConnection);
                essenceGetUrlsAndIdsFromStartID.CommandType = CommandType.StoredProcedure;
                // The parameter type is inferred from the int value.
                essenceGetUrlsAndIdsFromStartID.Parameters.Add(new SqlParameter(SessionIdParameterName, leastSessionID));

                sqlConnection.Open();
                new SqlDataAdapter { SelectCommand = essenceGetUrlsAndIdsFromStartID }.Fill(dataSet);
            }

            // This assumes the procedure returns at least one result set; otherwise Tables[0]
            // throws.
            return dataSet.Tables[0];
        }

        /// <summary>
        /// Deletes metadata of a given document
        /// </summary>
        /// <param name="documentUri">The document to delete</param>
        /// <returns>True if deleted, false otherwise</returns>
        public virtual bool DeleteMetadata(string documentUri)
        {
            using (SqlConnection sqlConnection = new SqlConnection(this.ConfigurationDbConnectionString))
            {
                SqlCommand deleteCrawledDocument = new SqlCommand(DeleteCrawledDocumentSpName, sqlConnection);
                deleteCrawledDocument.CommandType = CommandType.StoredProcedure;
                deleteCrawledDocument.Parameters.Add(new SqlParameter(FastIndexReader.DocumentUriParameterName, documentUri));

                sqlConnection.Open();
                deleteCrawledDocument.ExecuteNonQuery();               
            }

            // The method always returns true when the call completes; a failure surfaces as an
            // exception instead.
            return true;
        }

        #endregion
    }
}
