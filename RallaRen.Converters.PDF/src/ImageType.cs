namespace RallaRen
{
    /// <summary>
    ///  In which way an image is embedded in the PDF.
    /// </summary>

    internal enum ImageType
    {
        /// <summary>
        /// Inline image. Image is directly embedded in the raw PDF content stream.
        /// </summary>
        Inline,
        /// <summary>
        /// Absolute image. Image is compressed in PdfStream object.
        /// </summary>
        Absolute
    }
}
