/*
 * Event data carrying a document search result, a message, or both. Each constructor chains to the
 * two-argument one, and the one-argument forms leave the other member null.
 */
using System;

namespace RallaRen.Longitude.PreviewChecker.BLL.Entities
{
    public class DocumentResultNotificationEventArgs : EventArgs
    {
        public DocumentSearchResult SearchResult;
        public string Message { get; set; }
        public DocumentResultNotificationEventArgs(string message) : this(null, message)
        {

        }
        public DocumentResultNotificationEventArgs(DocumentSearchResult searchResult) : this(searchResult, null)
        {

        }
        public DocumentResultNotificationEventArgs(DocumentSearchResult searchResult,string message): this()
        {
            SearchResult = searchResult;
            Message = message;
        }
        public DocumentResultNotificationEventArgs()
        {

        }


    }
}
