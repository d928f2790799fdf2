/*
 * Wraps an XmlWriter over a caller's stream and writes the OCR output elements: per-word text
 * through OCRWordHandler, rectangles at absolute positions, and page wrappers. Fragment
 * conformance lets several top-level elements follow one another without a single root. Callers
 * may also write through m_writer directly, as OCRHandler does, and must call FinalizeWriter at
 * the end so buffered output reaches the stream.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Xml;

namespace RallaRen.OcrEngine
{
    internal class OCRWriter
    {
        /// <summary>
        /// Exposed so callers can open and close wrapping elements around the word output.
        /// </summary>
        internal XmlWriter m_writer;

        public OCRWriter(Stream _stream)
        {
            var settings = new XmlWriterSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            m_writer = XmlWriter.Create(_stream, settings);
        }

        #region Write Methods

        /// <summary>
        /// A fresh word handler is created for each word and writes into this same writer.
        /// </summary>
        public void Write(Tessnet2Word word, Matrix hostMatrix, string fontId)
        {
            OCRWordHandler wordHandler = new OCRWordHandler();
            wordHandler.Write(word, m_writer, hostMatrix, fontId);
        }

        // Used for Absolute position divided paragraphs
        public void WriteRectangle(int left, int top, int right, int bottom, Color color)
        {
            m_writer.WriteStartElement(OCRConstants.WriterTags.Drawing);
            m_writer.WriteAttributeString("pos", "absolute");
            m_writer.WriteAttributeString("x", left.ToString());
            m_writer.WriteAttributeString("y", top.ToString());
            m_writer.WriteStartElement("rect");
            // The rect is local to the drawing's x/y position, so bb spans from 0,0 to the width
            // and height. For example, left 10 and right 40 give a width of 30.
            m_writer.WriteAttributeString("bb", string.Format("0 , 0 , {0} , {1}", right - left, bottom - top));
            m_writer.WriteStartElement("stroke");
            m_writer.WriteStartElement("color");
            m_writer.WriteAttributeString("a", color.A.ToString());
            m_writer.WriteAttributeString("r", color.R.ToString());
            m_writer.WriteAttributeString("g", color.G.ToString());
            m_writer.WriteAttributeString("b", color.B.ToString());
            m_writer.WriteEndElement(); // color
            m_writer.WriteStartElement("weight");
            m_writer.WriteAttributeString("val", 1.ToString());
            m_writer.WriteEndElement();	// weight
            m_writer.WriteEndElement(); // stroke
            m_writer.WriteEndElement(); // rect
            m_writer.WriteEndElement(); // drawing
        }

        #endregion Write Methods
        
        /// <summary>
        /// Opens page, para and canvas in that order. WriteEndPage closes all three, so each call
        /// here needs exactly one matching WriteEndPage.
        /// </summary>
        public void WriteStartPage(Bitmap image)
        {
            m_writer.WriteStartElement(OCRConstants.WriterTags.Page);
            m_writer.WriteAttributeString(OCRConstants.WriterTags.PageWidth, image.Width.ToString());
            m_writer.WriteAttributeString(OCRConstants.WriterTags.PageHeight, image.Height.ToString());
            m_writer.WriteStartElement(OCRConstants.WriterTags.Paragraph);
            m_writer.WriteStartElement(OCRConstants.WriterTags.Canvas);
        }

        public void WriteEndPage()
        {
            m_writer.WriteEndElement();
            m_writer.WriteEndElement();
            m_writer.WriteEndElement();
        }

        /// <summary>
        /// Flushes without closing, so the caller's stream stays open and readable afterwards.
        /// </summary>
        public void FinalizeWriter()
        {
            m_writer.Flush();
        }
    }
}
