using System;
using RallaRen.DocumentConversion;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Xml;
using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen.Converters.PDF.Objects.Patterns
{
    /// <summary>
    /// Represents a tiling pattern.
    /// </summary>
    internal class TilingPattern : Pattern
    {
        /// <summary>
        /// Initializes a new instance of <see cref="TilingPattern"/> class.
        /// </summary>
        /// <param name="patternStream">The PDF stream object which describes a tiling pattern.</param>
        /// <param name="document">The PDF document.</param>
        public TilingPattern(StreamObject patternStream, PDFDocument document) : base(PDFObject.ObjectType.TilingPattern)
        {
            var paintType = patternStream.StreamDictionary.GetValueOfType<NumericObject>(PDFConstants.ColorSpaces.TilingPattern.PaintType);
            if(paintType == null)
            {
                // PaintType is required, and a missing entry is rejected before any other state is
                // set.
                throw new InvalidOperationException("A tiling pattern dictionary doesn't contain required 'PaintType' value.");
            }

            _pdfDocument = document;

            var patternPaintType = Convert.ToInt32(paintType.Val);
            switch (patternPaintType)
            {
                case 1:
                    var resObj = patternStream.StreamDictionary.GetValueOfType<PDFObject>(PDFConstants.Resources);
                    _patternResources = new PDFResources(document, resObj);
                    // ParseRectangle returns Rectangle.Empty for a missing or short BBox, and the
                    // height then becomes 0 below.
                    _patternBBox = ParseRectangle(patternStream.StreamDictionary.GetValueOfType<ArrayObject>(PDFConstants.ColorSpaces.TilingPattern.BBox));

                    // A missing Matrix gives null here, and the identity matrix is used. A matrix with fewer than
                    // six entries fails the index 5 write below.
                    var matrix = (PDFObject[])patternStream.StreamDictionary.GetValueOfType<ArrayObject>(PDFConstants.ColorSpaces.TilingPattern.Matrix);
                    _patternTransformMatrixValues = matrix == null
                        ? new float[] { 1, 0, 0, 1, 0, 0 }
                        : matrix.Select(x => Convert.ToSingle(((NumericObject)x).Val)).ToArray();
                    // The y translation is flipped to measure from the top of the bounding box;
                    // for example BBox height 20 and f = 5 give 15.
                    _patternTransformMatrixValues[5] = _patternBBox.Height - _patternTransformMatrixValues[5];

                    _patternContent = ParseTileContent(patternStream, document);
                    break;
				case 2:
					throw new InvalidOperationException("Uncolored tiling patterns (type 2 patterns) are not currently supported.");
                default:
                    throw new InvalidOperationException("Unsupported tiling pattern paint type: " + patternPaintType + ".");
            }
        }

        /// <summary>
        /// Writes the current instance out to a valid XML structure which can be further used by the converter (after being transformed into other forms).
        /// </summary>
        /// <param name="pen">The XML writer.</param>
        /// <param name="document">The target document.</param>
        /// <param name="resourceHandler">The resources handler.</param>
        /// <param name="profile">Source document profile.</param>
        /// <param name="ss">Settings scope.</param>
        /// <param name="pageIndex">The page index in source document.</param>
        public override void Write(XmlWriter pen, Document document, ResourcesHandler resourceHandler, SourceDocumentProfile profile, SettingsScope ss, int pageIndex)
        {
            pen.WriteStartElement("pattern");

            var clonedSettings = ss.DeepClone();
            // OCR is turned off on a cloned scope so that pattern rendering does not change the
            // caller's settings.
            clonedSettings.DoPdfOCR = false;

            using (var matrix = new Matrix(_patternTransformMatrixValues[0],
                                           _patternTransformMatrixValues[1],
                                           _patternTransformMatrixValues[2],
                                           _patternTransformMatrixValues[3],
                                           _patternTransformMatrixValues[4],
                                           _patternTransformMatrixValues[5]))

            {
                var patternPcp = new PageContentProcessor(_patternContent,
                                                          _pdfDocument,
                                                          _patternResources,
                                                          new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>(),
                                                          matrix,
                                                          null);

                patternPcp.Process(pen, _patternBBox.Height, _patternBBox.Width, document, resourceHandler, profile, clonedSettings, pageIndex);
            }

            pen.WriteEndElement();
        }

        /// <summary>
        /// Extracts and decompresses (when needed) the contents of a stream.
        /// </summary>
        /// <param name="patternStream">The pattern stream.</param>
        /// <param name="document">The document.</param>
        /// <returns>The contents of the stream.</returns>
        private static string ParseTileContent(StreamObject patternStream, PDFDocument document)
        {
            int patternLength = document.GetStreamLength(patternStream);
            byte[] patternContent = PDFDecompressor.DecompressObject(patternStream, patternLength);

            if (patternContent != null)
            {
                // The decompressed bytes are taken as the default encoding and re-encoded to
                // UTF-8, so each byte becomes one string char.
                patternContent = Encoding.Convert(GlobalConstants.DefaultEncoding, Encoding.UTF8, patternContent);
                return Encoding.UTF8.GetString(patternContent);
            }

            // A null result means decompression produced nothing; the pattern content then stays
            // null.
            return null;
        }

        /// <summary>
        /// Parses a rectangle object.
        /// </summary>
        /// <param name="rectObj">The rectangle object.</param>
        /// <returns>The computed rectangle or <see cref="Rectangle.Empty"/> in case the rectangle object could not be parsed.</returns>
        private static Rectangle ParseRectangle(ArrayObject rectObj)
        {
            if (rectObj != null && rectObj.Count == 4 && rectObj.All(x => x is NumericObject))
            {
                // The corners are truncated to int, so fractional BBox coordinates lose precision.
                var l = (int)((NumericObject)rectObj[0]).Val;
                var b = (int)((NumericObject)rectObj[1]).Val;
                var r = (int)((NumericObject)rectObj[2]).Val;
                var t = (int)((NumericObject)rectObj[3]).Val;
                // Abs keeps the width and height positive even when the corners are listed in
                // reverse order; for example [10 30 0 0] gives width 10 and height 30.
                return new Rectangle(l, b, Math.Abs(r - l), Math.Abs(t - b));
            }
            return Rectangle.Empty;
        }

        private readonly Rectangle _patternBBox;                   // the bounding box of the pattern
        private readonly string _patternContent;                // the content of the object that specifies graphics objects to be tiled to create pattern
        private readonly float[] _patternTransformMatrixValues;       // pattern transformation matrix
        private readonly PDFDocument _pdfDocument;              // the pdf document
        private readonly PDFResources _patternResources;        // pattern resources
    }
}
