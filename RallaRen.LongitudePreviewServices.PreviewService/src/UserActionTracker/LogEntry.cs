namespace RallaRen.LongitudePreviewServices.PreviewService.UserActionTracker
{
    using System;
    using RallaRen.Longitude.WebServer.Common;

    /// <summary>
    /// Represents user-document-action entry in the log
    /// </summary>
    public class LogEntry
    {
        /// <summary>
        /// Document ID of document, the user has acted on
        /// </summary>
        public Guid DocumentID;
        /// <summary>
        /// Unique ID, identifying the transaction (query) the user was using
        /// </summary>
        public string TransactionID;
        /// <summary>
        /// Action, user has done for a given document
        /// </summary>
        public UserAction Action;
        /// <summary>
        /// Creation time of the entry
        /// </summary>
        public DateTime CreateTime;

        /// <summary>
        /// Constructs log entry for a given document ID, transaction ID and action
        /// </summary>
        /// <param name="documentID">Document ID</param>
        /// <param name="transactionID">Transaction ID</param>
        /// <param name="action">Action, user performed</param>
        public LogEntry(Guid documentID, string transactionID, UserAction action)
        {
            // Equality in UsersActivityLog compares document, transaction and action.
            DocumentID = documentID;
            TransactionID = transactionID;
            Action = action;
            // Local time when the entry is created; UsersActivityLog uses it to decide expiry.
            CreateTime = DateTime.Now;
        }
    }
}
