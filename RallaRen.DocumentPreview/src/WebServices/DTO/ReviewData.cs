/*
 * Serializable review and action types. ReviewData carries the author, dates and IsCurrent, none
 * of which appear in PublishReviewData, which holds only the rating, title and text. The four
 * ActionData subclasses add no members, so only the runtime type of an object passed to
 * TrackAction tells which action it records.
 */
using System;
using System.Collections.Generic;

namespace RallaRen.DocumentPreview.WebServices.DTO
{
    [Serializable]
    public class ReviewData
    {
        public string Author { get; set; }
        public int Rating { get; set; }
        public string ReviewTitle { get; set; }
        public string ReviewText { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime LastModifiedDate { get; set; }
        public bool IsCurrent { get; set; }
    }

    [Serializable]
    public class PublishReviewData
    {
        public int Rating { get; set; }
        public string ReviewTitle { get; set; }
        public string ReviewText { get; set; }
    }

    /// <summary>A user action on a document, tracked for popularity.</summary>
    [Serializable]
    public class ActionData
    {
        public string DocumentUrl { get; set; }
        public List<string> UserKeywords { get; set; }
    }

    [Serializable]
    public class DownloadActionData : ActionData { }

    [Serializable]
    public class PreviewActionData : ActionData { }

    [Serializable]
    public class EmailActionData : ActionData { }

    [Serializable]
    public class PrintActionData : ActionData { }
}
