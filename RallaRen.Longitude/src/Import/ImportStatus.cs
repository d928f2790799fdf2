namespace RallaRen.Longitude.Import
{
    /// <summary>
    /// Processing is 0. The two fatal states identify which converter stopped the import.
    /// </summary>
    public enum ImportStatus
    {
        #region Enumeration for "Import.Status"

        /// <summary>
        /// Indicates the Import is currently processing
        /// </summary>
        Processing = 0,

        /// <summary>
        /// Indicates that import is completed
        /// </summary>
        Completed,

        /// <summary>
        /// Indicates that the Import is aborted
        /// </summary>
        Aborted,

        /// <summary>
        /// Indicates that svg has stopped because of a fatal exception
        /// </summary>
        SvgFatalException,

        /// <summary>
        /// Indicates that texis has stopped because a timeout occurred and no files are processed
        /// </summary>
        TexisFatalException

        #endregion Enumeration for "Import.Status"
    }
}
