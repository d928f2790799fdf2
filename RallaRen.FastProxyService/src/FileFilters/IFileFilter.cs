using System;

namespace RallaRen.FastProxyService.FileFilters
{
    /// <summary>
    /// Result of a filtering
    /// </summary>
    [Flags]
    public enum DeletePreviewAction
    {
        /// <summary>
        /// The values are distinct bits so they can be combined; NoDelete is 0x1 rather than 0, so
        /// a value of 0 means that no flag was set at all.
        /// </summary>
        NoDelete = 0x1, //NoAction
        MarkDeletedInChunk = 0x2,     //MarkAsDeleted from  chunk
        DeleteOnlyPreview = 0x4,       //DeleteOnlyPreview
        DeleteAllExceptReviews = 0x8,    //DeleteAll Except Reviews 
        DeleteAll =0x10,    //Delete all may have to delete the reviews as well
    }

    /// <summary>
    /// Interface class for filtering files
    /// </summary>
    public interface IFileFilter
    {
        /// <summary>
        /// Called once for each extracted FileItem, whose string and Data fields can be null.
        /// </summary>
        FileFilterResult ApplyFilter(FileItem fileItem);
    }
}
