using System.IO;
using System.Text;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Drawing;

namespace RallaRen
{
    /// <summary>
    /// The XmlDrawing serialization class.
    /// This class encapsulates the routines that read and write XML representations of the various
    /// "drawing-" objects.
    /// The purpose of this classs is to provide the ability to write out XML drawing presentations
    /// without the need to instantiate a GraphicResource class
    /// </summary>
    internal static class DrawingWriter
    {
        /// <summary>
        /// Copies the attributes of every "drawing-attributes" element in the reader onto the
        /// current writer element, leaving out z-index.
        /// </summary>
        public static void WriteAttributes(XmlWriter writer, XmlReader reader)
        {
            if ((reader == null) || (writer == null))
            {
                return;
            }

            while (!reader.EOF)
            {
                reader.Read();
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            var isEmpty = reader.IsEmptyElement;
                            if (reader.LocalName == "drawing-attributes" && reader.HasAttributes)
                            {
                                // Attributes must be copied before the writer starts child
                                // content, or WriteAttributeString throws.
                                while (reader.MoveToNextAttribute())
                                {
                                    if (reader.Name != "z-index")
                                    {
                                        writer.WriteAttributeString(reader.Name, reader.Value);
                                    }
                                }
                            }
                            break;
                        }

                    default:
                    case XmlNodeType.EndElement:
                        break;
                }
            }
        }

        /// <summary>
        /// The CreateXmlWriter method creates a ConformanceLevel=Fragment XmlWriter with the
        /// appropriate settings to emit a DrawingElement representation to a MemoryStream.
        /// </summary>
        /// <returns>The XmlWriter representing the element requested</returns>
        public static XmlWriter CreateXmlWriter(MemoryStream memStm)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            // Fragment conformance lets callers write several top-level elements, or bare
            // attributes, into one stream.
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.Encoding = System.Text.Encoding.UTF8;
            settings.NewLineHandling = NewLineHandling.Replace;
            return XmlWriter.Create(memStm, settings);
        }
    }
}
