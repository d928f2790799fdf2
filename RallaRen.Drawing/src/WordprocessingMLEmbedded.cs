using RallaRen.VML;
using System;
using System.IO;
using System.Linq;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Spreadsheet;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using VML = DocumentFormat.OpenXml.Vml;
using VMLSPreadsheet = DocumentFormat.OpenXml.Vml.Spreadsheet;
using V = DocumentFormat.OpenXml.Vml;

namespace RallaRen
{
	/// <summary>
	/// This class wraps a VML shape/image
	/// This class is used as the root VML element for every 
	/// VML element found in the OOXML markup. It's this classes
	/// reponsibilty to determine what type of VML we're dealing with 
	/// and delegate the work to a concrete class (shape or image)
	/// </summary>
	class WordprocessingMLEmbedded : DrawingElementBase
	{
        enum WordprocessingMLVmlType
        {
            VMLShape,
            VMLImage,
            Unknown
        }

		public WordprocessingMLEmbedded(OpenXmlElement _rootDrawingElement, IHostDocumentContentHandler _foreignDocumentHandler)
            : base(_rootDrawingElement, _foreignDocumentHandler)
		{
            // More ImageData elements than Picture elements marks an image; everything else, even
            // an empty element, is handled as a shape, so the constructor never chooses Unknown.
            if (_rootDrawingElement.Descendants<V.ImageData>().Count() - _rootDrawingElement.Descendants<DocumentFormat.OpenXml.Wordprocessing.Picture>().Count() > 0)
            {
                m_vmlType = WordprocessingMLVmlType.VMLImage;
            }
            else
            {
                m_vmlType = WordprocessingMLVmlType.VMLShape;
            }

			switch(m_vmlType)
			{

				case WordprocessingMLVmlType.VMLImage:
					m_image = new VMLImage(_rootDrawingElement,_foreignDocumentHandler);
					break;
				case WordprocessingMLVmlType.VMLShape:
					m_shape = new VMLShape(_rootDrawingElement, _foreignDocumentHandler);
					break;
				default:
					m_unknown = new UnsupportedObject(_rootDrawingElement, _foreignDocumentHandler);
					break;
			}

		}

		/// <summary>
		/// Any exception while converting switches this element to a placeholder, so Draw still
		/// writes output.
		/// </summary>
		public override void Convert()
		{
			try
			{
				switch (m_vmlType)
				{
					case WordprocessingMLVmlType.VMLImage:
						m_image.Convert();
						break;
					case WordprocessingMLVmlType.VMLShape:
						m_shape.Convert();
						break;
				}

            }
			catch (Exception)
			{
				//--------------------------------------------------------------
				// Log and replace with a placeholder.
				//--------------------------------------------------------------
				Logger.Debug("Unkown Embedded Object, replacing with placeholder");

				m_vmlType = WordprocessingMLVmlType.Unknown;
				// The placeholder is built without the source element or handler, so it carries
				// none of the original content.
				m_unknown = new UnsupportedObject(null, null);
            }
		}

		/// <summary>
		/// Bounding box and attributes are copied from whichever object drew, then replaced by the
		/// fixed inline layout below.
		/// </summary>
		public override void Draw(XmlWriter pen)
		{
            switch (m_vmlType)
            {
                case WordprocessingMLVmlType.VMLImage:
                    m_image.Draw(pen);
                    BoundingBox = m_image.BoundingBox;
                    m_drawingAttributes = m_image.DrawingAttributes;
                    break;
                case WordprocessingMLVmlType.VMLShape:
                    m_shape.Draw(pen);
                    BoundingBox = m_shape.BoundingBox;
                    m_drawingAttributes = m_shape.DrawingAttributes;
                    break;
                case WordprocessingMLVmlType.Unknown:
                    m_unknown.Draw(pen);
                    BoundingBox = m_unknown.BoundingBox;
                    m_drawingAttributes = m_unknown.DrawingAttributes;
                    break;

            }
		    WriteLayoutInformation();
		}

        /// <summary>
        /// Builds a small drawing-attributes document in memory and exposes it as a reader; the
        /// stream is rewound so reading starts at the element.
        /// </summary>
        protected void WriteLayoutInformation()
        {
            MemoryStream ms = new MemoryStream();
            XmlWriter writer = DrawingWriter.CreateXmlWriter(ms);

            writer.WriteStartElement("drawing-attributes");

            // Wordprocessing Drawings are always inline
            writer.WriteAttributeString("pos", "inline");

            // Wordprocessing Drawings use Page or Column alignment
            writer.WriteAttributeString("use-transform", "true");

            writer.WriteEndElement();

            // The writer must be flushed before rewinding, or the stream may still be empty when
            // read.
            writer.Flush();

            ms.Seek(0, SeekOrigin.Begin);

            m_drawingAttributes = XmlReader.Create(ms);
        }

		/// <summary>
		/// Represents the underlying OOXML element
		/// </summary>
		VMLShape m_shape;

		/// <summary>
		/// Represents the underlying OOXML element
		/// </summary>
		VMLImage m_image;

		/// <summary>
		/// Represents the underlying OOXML element
		/// </summary>
		UnsupportedObject m_unknown;

		/// <summary>
		/// Vml object type
		/// </summary>
        WordprocessingMLVmlType m_vmlType = WordprocessingMLVmlType.Unknown;
    }
}
