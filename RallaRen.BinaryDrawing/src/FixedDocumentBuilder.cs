using System.Xml;
using System.IO;
using System;
using RallaRen.VML;

namespace RallaRen
{
    /// <summary>
    /// Class to build fixed document part of shape or shape group.
    /// </summary>
    class FixedDocumentBuilder
    {
        /// <summary>
        /// Function to get the VML element for the shape (or group)
        /// </summary>
        /// <returns></returns>
        public static string GetFixedDocument(BinaryShape binaryShape, out IShapeInfo info)
        {
            // No shape, or no encapsulation, gives an empty string and null info rather than an
            // exception.
            if (binaryShape == null)
            {
                info = null;
                return String.Empty;
            }
            Stream stream = new MemoryStream();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            XmlWriter xmlWriter = XmlWriter.Create(stream, settings);

            BinaryDrawingHelper binaryDrawingHelper = new BinaryDrawingHelper();//to assist getting VML primitives for the shape.

            BinaryDrawingEncapsulation encapsulation = binaryShape.BuildBinaryDrawingEncapsulation();
            if (encapsulation == null)
            {
                info = null;
                return String.Empty;
            }
            // Any conversion failure is logged and reported as an empty string with null info.
            // Partial writer output is discarded.
            try
            {
                binaryDrawingHelper.ExtractShapeInformation(encapsulation);//to assist getting VML primitives for the shape.
                // The text box rectangle is taken before drawing, from the extracted shape
                // information.
                info = new BinaryShapeInfo() { TextBoxRect = binaryDrawingHelper.GetTextBoundingBox() };
                binaryDrawingHelper.Draw(xmlWriter);
            }
            catch (Exception)
            {
                Logger.Warn("Failed to convert binary shape !");
                info = null;
                return String.Empty;
            }
            // The writer must be flushed before rewinding, or buffered output is lost from the
            // result.
            xmlWriter.Flush();
            stream.Seek(0, SeekOrigin.Begin);
            StreamReader reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
