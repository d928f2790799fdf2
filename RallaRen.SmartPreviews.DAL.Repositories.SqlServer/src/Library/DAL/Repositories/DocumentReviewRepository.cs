/*
 * Reads and writes document reviews and rating statistics through stored procedures. Each public
 * method builds a command with CreateCommand, adds typed parameters, opens a fresh connection with
 * OpenConnection, attaches it and runs the command, all inside using blocks, so no connection
 * outlives a call. Methods that return reviews convert each row through GenerateItem, whose column
 * checks let result sets with different columns share one mapper. The inherited GetAll and the
 * basic CRUD overrides all throw, so reviews are reached only through the URI, search, statistics,
 * publish and delete methods.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Library.DAL.Repositories.Extensions;
using RallaRen.Library.DAL.Repositories.Interfaces;
using RallaRen.Library.Entities;
using Microsoft.Data.SqlClient;

namespace RallaRen.Library.DAL.Repositories
{
    /// <summary>
    /// This class provides the methods for document reviews.
    /// </summary>
    public class DocumentReviewRepository : BaseRepository<DocumentReview>, IReviewRepository
    {
        /// <summary>
        /// Columns names that correspondent to the table ones.
        /// </summary>
        private const String ProcessedDocumentIDColumnName = "ProcessedDocumentId";
        private const String UserIDColumnName = "UserId";
        private const String DocumentUriColumnName = "DocumentUri";
        private const String AuthorColumnName = "Author";
        private const String RatingColumnName = "Rating";
        private const String ReviewTitleColumnName = "ReviewTitle";
        private const String ReviewTextColumnName = "ReviewText";
        private const String CreatedTimeColumnName = "CreatedTime";
        private const String LastModifiedTimeColumnName = "LastModifiedTime";

        /// <summary>
        /// Throwing here means the inherited GetAll fails with InvalidOperationException before any
        /// command is created, because it reads this property first.
        /// </summary>
        protected override string GetAllItemsCommandName { get { throw new InvalidOperationException("DocumentReviewRepository does not support GetAllItemsCommandName."); } }

        /// <summary>
        /// Public constructor for this repository.
        /// </summary>
        /// <param name="connectionStringProvider"></param>
        public DocumentReviewRepository(ISqlConnectionStringProvider connectionStringProvider) : base(connectionStringProvider)
        {
        }

        /// <summary>
        /// Every column is optional: HasColumn returns false when GetOrdinal throws
        /// IndexOutOfRangeException, and the field then gets a default (0, Guid.Empty, empty string
        /// or DateTime.MinValue). A column that is present must hold a non-null value of the cast
        /// type, or the cast throws InvalidCastException. For example, a row with only
        /// ProcessedDocumentId = 7 and Rating = 4 yields DocumentID 7, Rating 4, and defaults
        /// everywhere else.
        /// </summary>
        protected override DocumentReview GenerateItem(SqlDataReader reader)
        {
            var item = new DocumentReview
            {
                DocumentID = reader.HasColumn(ProcessedDocumentIDColumnName) ? (int)reader[ProcessedDocumentIDColumnName] : 0,
                UserID = reader.HasColumn(UserIDColumnName) ? (Guid)reader[UserIDColumnName] : Guid.Empty,
                DocumentUri = reader.HasColumn(DocumentUriColumnName) ? (string)reader[DocumentUriColumnName] : string.Empty,
                Author = reader.HasColumn(AuthorColumnName) ? (string)reader[AuthorColumnName] : string.Empty,
                Rating = reader.HasColumn(RatingColumnName) ? (int)reader[RatingColumnName] : 0,
                ReviewTitle = reader.HasColumn(ReviewTitleColumnName) ? (string)reader[ReviewTitleColumnName] : string.Empty,
                ReviewText = reader.HasColumn(ReviewTextColumnName) ? (string)reader[ReviewTextColumnName] : string.Empty,
                Created = reader.HasColumn(CreatedTimeColumnName) ? (DateTime)reader[CreatedTimeColumnName] : DateTime.MinValue,
                LastModified = reader.HasColumn(LastModifiedTimeColumnName) ? (DateTime)reader[LastModifiedTimeColumnName] : DateTime.MinValue,
            };

            return item;
        }

        #region CRUD methods
        /// <summary>
        /// These overrides keep the base behaviour of throwing NotImplementedException.
        /// </summary>
        public override DocumentReview GetSingle(int id)
        {
            throw new NotImplementedException();
        }

        public override void Delete(DocumentReview entity)
        {
            throw new NotImplementedException();
        }

        public override void Delete(int id)
        {
            throw new NotImplementedException();
        } 

        public override void Save(DocumentReview entity)
        {
            throw new NotImplementedException();
        }

        public override long Count()
        {
            throw new NotImplementedException();
        }
        #endregion

        /// <summary>
        /// Returns the rows of sp_GetDocumentReviews for one URI, in the order the procedure
        /// returns them, mapped by GenerateItem. If there are no rows, the list is empty rather
        /// than null. The command is built before the connection exists, and its Connection is set
        /// only after OpenConnection succeeds.
        /// </summary>
        public List<DocumentReview> GetReviewsByDocumentUri(String documentUri)
        {
            var items = new List<DocumentReview>();
            using (var command = CreateCommand("sp_GetDocumentReviews"))
            {
                command.Parameters.Add("@documentUri", SqlDbType.NVarChar, 2100).Value = documentUri;
                using (var connection = OpenConnection())
                {
                    command.Connection = connection;
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            items.Add(GenerateItem(reader));
                        }
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Reads only the first row. Its Rating column holds the average and its ReviewCount column
        /// holds the count. When the procedure returns no rows, the result is null, so callers must
        /// handle null.
        /// </summary>
        public DocumentRatingStatistics GetDocumentStatistics(String documentUri)
        {
            using (var command = CreateCommand("sp_GetDocumentRatingStats"))
            {
                command.Parameters.Add("@documentUri", SqlDbType.NVarChar, 2100).Value = documentUri;
                using (var connection = OpenConnection())
                {
                    command.Connection = connection;
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            var statistics = new DocumentRatingStatistics
                            {
                                AverageRating = Convert.ToDouble(reader[RatingColumnName]),
                                ReviewsCount = Convert.ToInt32(reader["ReviewCount"])
                            };

                            return statistics;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Sends the whole XML string as one Xml parameter and returns one statistics entry per
        /// row, keyed by its DocumentUri. The indexer assignment means a URI that appears twice
        /// keeps the values of its last row instead of throwing; no rows gives an empty dictionary.
        /// </summary>
        public IDictionary<String, DocumentRatingStatistics> GetDocumentsStatistics(String xml)
        {
            var items = new Dictionary<String, DocumentRatingStatistics>();

            using (var command = CreateCommand("sp_GetDocumentsRatingStats"))
            {
                command.Parameters.Add("@xml", SqlDbType.Xml).Value = xml;
                using (var connection = OpenConnection())
                {
                    command.Connection = connection;
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            items[(String)reader[DocumentUriColumnName]] = new DocumentRatingStatistics
                            {
                                AverageRating = Convert.ToDouble(reader[RatingColumnName]),
                                ReviewsCount = Convert.ToInt32(reader["ReviewCount"])
                            };
                        }
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Inserts or updates a review through sp_PublishReview and then writes the server's
        /// Created and LastModified values back into the review object passed in. A null title or
        /// text is sent as an empty string, while Author and DocumentUri are sent as they are.
        /// Rating goes in as TinyInt, so it must fit 0 to 255.
        /// </summary>
        public void PublishReview(DocumentReview review)
        {
            using (var command = CreateCommand("sp_PublishReview"))
            {
                command.Parameters.Add("@processedDocumentId", SqlDbType.Int).Value = review.DocumentID;
                command.Parameters.Add("@userId", SqlDbType.UniqueIdentifier).Value = review.UserID;
                command.Parameters.Add("@documentUri", SqlDbType.NVarChar, 2100).Value = review.DocumentUri;
                command.Parameters.Add("@author", SqlDbType.NVarChar, 255).Value = review.Author;
                command.Parameters.Add("@rating", SqlDbType.TinyInt).Value = review.Rating;
                command.Parameters.Add("@reviewTitle", SqlDbType.NVarChar, 64).Value = review.ReviewTitle ?? string.Empty;
                command.Parameters.Add("@reviewText", SqlDbType.NVarChar, 500).Value = review.ReviewText ?? string.Empty;
                command.Parameters.Add("@Created", SqlDbType.DateTime).Direction = ParameterDirection.Output;
                command.Parameters.Add("@LastModified", SqlDbType.DateTime).Direction = ParameterDirection.Output;

                using (var connection = OpenConnection())
                {
                    command.Connection = connection;
                    command.ExecuteNonQuery();
                    // The output values are readable only after ExecuteNonQuery returns.
                    // SpecifyKind labels the returned times as UTC without shifting them, and a
                    // DBNull output would make the DateTime cast throw.
                    review.Created = DateTime.SpecifyKind((DateTime)command.Parameters["@Created"].Value, DateTimeKind.Utc);
                    review.LastModified = DateTime.SpecifyKind((DateTime)command.Parameters["@LastModified"].Value, DateTimeKind.Utc);
                }
            }
        }

        /// <summary>
        /// Returns one page of reviews from sp_SearchReviews. positionNumber and positionCount are
        /// passed through unchanged for the procedure to interpret. resultCount receives the
        /// procedure's return value, not the length of the returned list.
        /// </summary>
        public List<DocumentReview> SearchReviews(String searchQuery, string documentUri, int positionNumber, int positionCount, out int resultCount)
        {
            var items = new List<DocumentReview>();
            using (var command = CreateCommand("sp_SearchReviews"))
            {
                // A null or empty query is sent as DBNull, not as an empty string, so the
                // procedure receives SQL NULL for a missing filter; the document URI below follows
                // the same rule.
                if (String.IsNullOrEmpty(searchQuery))
                {
                    command.Parameters.Add("@query", SqlDbType.NVarChar, 300).Value = DBNull.Value;
                }
                else
                {
                    command.Parameters.Add("@query", SqlDbType.NVarChar, 300).Value = searchQuery;   
                }

                if (String.IsNullOrEmpty(documentUri))
                {
                    command.Parameters.Add("@docUri", SqlDbType.NVarChar, 2100).Value = DBNull.Value;
                }
                else
                {
                    command.Parameters.Add("@docUri", SqlDbType.NVarChar, 2100).Value = documentUri;
                }
                command.Parameters.Add("@positionNumber", SqlDbType.Int).Value = positionNumber;
                command.Parameters.Add("@positionCount", SqlDbType.Int).Value = positionCount;
                // The return value parameter is bound by its ReturnValue direction, not by its
                // name, so the name only serves as the key used to read it later.
                command.Parameters.Add(new SqlParameter("resultCount", SqlDbType.Int, 5, ParameterDirection.ReturnValue, false, 10, 0, "Return Value", DataRowVersion.Default, null));

                using (var connection = OpenConnection())
                {
                    command.Connection = connection;
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            items.Add(GenerateItem(reader));
                        }
                    }
                }

                // SqlClient fills return values only after the data reader is closed, so this read
                // must stay after the reader's using block; placed inside it, the value would not
                // yet be set.
                resultCount = (int)command.Parameters["resultCount"].Value;
            }
            return items;
        }

        /// <summary>
        /// Passes the XML list of reviews and the current thread principal's identity name to
        /// sp_DeleteReviews. The caller must run with Thread.CurrentPrincipal set, because
        /// Identity.Name is read without a null check.
        /// </summary>
        public void DeleteReviews(String xml)
        {
            using (var command = CreateCommand("sp_DeleteReviews"))
            {
                command.Parameters.Add("@xml", SqlDbType.Xml).Value = xml;
                command.Parameters.Add("@userName", SqlDbType.NVarChar, 100).Value = Thread.CurrentPrincipal.Identity.Name;
                using (var connection = OpenConnection())
                {
                    command.Connection = connection;
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
