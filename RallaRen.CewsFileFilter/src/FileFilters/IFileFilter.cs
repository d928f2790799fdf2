namespace RallaRen.CewsFileFilter.FileFilters
{
    /// <summary>
    /// Common file filter interface
    /// </summary>
    public interface IFileFilter
    {
        /// <summary>
        /// Returns a result whose ProcessDocument says whether the item goes on to the next step.
        /// </summary>
        FileFilterResult ApplyFilter(FileItem fileItem);
    }
}
