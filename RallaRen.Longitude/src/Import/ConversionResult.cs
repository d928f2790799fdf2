using RallaRen.DocumentConversion;
using RallaRen.Library.PreviewStorageDAL.Business;

namespace RallaRen.Longitude.Import
{
    /// <summary>
    /// Contains important information against the conversion result
    /// </summary>
    public class ConversionResult
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ConversionResult()
        {
            // A result with no preview has null id, size and container, which separates "no
            // preview" from a preview of id or size 0.
            DocumentPreviewId = null;
            PreviewSize = null;
            Container = null;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id">Id of the preview file</param>
        public ConversionResult(int id) : this()
        {
            DocumentPreviewId = id;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id">Id of the preview file</param>
        /// <param name="previewSize">Size of the preview file</param>
        public ConversionResult(int id, int previewSize) : this(id)
        {
            PreviewSize = previewSize;
        }

        /// <summary>
        /// Preview file id
        /// </summary>
        public int? DocumentPreviewId { get; set; }

        /// <summary>
        /// Preview generation duration
        /// </summary>
        public int TimeSpent { get; set; }

        /// <summary>
        /// Preview file size
        /// </summary>
        public int? PreviewSize { get; set; }

        /// <summary>
        /// Document profile object 
        /// </summary>
        public SourceDocumentProfile DocumentProfile { get; set; }

        /// <summary>
        /// Document container object related to the conversion result
        /// </summary>
        public DocumentContainer Container { get; set; }


    }
}
