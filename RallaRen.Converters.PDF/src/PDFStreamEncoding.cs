using System;

namespace RallaRen
{
    /// <summary>
    /// Types of binary streams.
    /// </summary>
    internal enum PDFStreamEncoding
    {
        /// <summary>
        /// The entire PDF Object's stream is a single byte array which contains raw data such as e.g. ASCIIEncoded text.
        /// </summary>
        RawData,
        Undefined = RawData,
        /// <summary>
        /// The entire PDF Object's stream is a single byte array which contains a single Jpeg image.
        /// </summary>
        JpegImage,
        /// <summary>
        /// The entire PDF Object's stream is a single byte array which contains a single Jpeg 2000 image.
        /// </summary>
        Jpeg2000Image,
        /// <summary>
        /// The entire PDF Object's stream is a single byte array which contains a single tiff image.
        /// </summary>
        TiffImage,
        /// <summary>
        /// The entire PDF Object's stream is a single byte array which contains a single jbig2 image.
        /// </summary>
        JBIG2Image
    }

    /// <summary>
    /// Describes the usage of a drawing path.
    /// </summary>
    public enum PathType
    {
        /// <summary>
        /// Path is used for drawing.
        /// </summary>
        Drawing,
        /// <summary>
        /// Path is used for clipping only.
        /// </summary>
        ClipPath
    }
}
