using System;
using System.Text;

namespace RallaRen.CewsFileFilter.FileFilters
{
    /// <summary>
    /// Type of action applied to the file
    /// </summary>
    [Flags]
    public enum DeletePreviewAction
    {
        /// <summary>
        /// The values are distinct bits, so actions can be combined; zero means no action at all.
        /// </summary>
        NoDelete = 1,
        DeleteOnlyPreview = 2,
        DeleteAllExceptReviews = 4,
        DeleteAll = 8,
        /// <summary>Mark the previews deleted and remove them from the cache in batches (FAST proxy service, RallaRen.FastProxyService).</summary>
        MarkDeletedInChunk = 16,
    }

    public class FileFilterResult
    {

        public FileFilterResult()
        {
            // The defaults let a chain start from accept, with an empty message and NoDelete.
            ProcessDocument = true;
            Message = new StringBuilder();
            DeletePreviewAction = DeletePreviewAction.NoDelete;
        }

        /// <summary>
        /// True if further file processing is needed
        /// </summary>
        public bool ProcessDocument { get; set; }
        /// <summary>
        /// Action to take for preview files
        /// </summary>
        public DeletePreviewAction DeletePreviewAction { get; set; }
        /// <summary>
        /// Any messages
        /// </summary>
        public StringBuilder Message { get; set; }
    }
}
