using System;
using System.IO;
using System.Xml;
using DocumentFormat.OpenXml;

namespace RallaRen
{
    /// <summary>
    /// Class to handle a shape container
    /// </summary>
    public class BinaryDrawingConverter
    {
        /// <summary>
        /// One px equals  EmuToPx EMU unit.
        /// </summary>
        public static int EmuToPx = 9525;
        /// <summary>
        /// 1 pt = 1.33 px.
        /// </summary>
        public static double PtToPx = 1.33;
        /// <summary>
        /// To get the appropriate shape object
        /// </summary>
        private BinaryShapesFactory m_factory;
        /// <summary>
        /// The bounding box for the shape.
        /// </summary>
        private System.Drawing.RectangleF m_boundingBox;
        /// <summary>
        /// The binaryshape part of this shape.
        /// </summary>
        private BinaryShape m_currentBinaryShape;

        /// <summary>
        /// Initializes a new instance of the <see cref="BinaryDrawingConverter"/> class.
        /// </summary>
        /// <param name="guestType">Type of the guest.</param>
        public BinaryDrawingConverter(GuestType guestType)
        {
            m_factory = new BinaryShapesFactory(guestType);
        }

        /// <summary>
        /// Function to build shape from the shape container
        /// </summary>
        /// <param name="shapeContainer">The shape container represeting the shape record.</param>
        public void BuildShape(ShapeContainer shapeContainer, IHostInfo hostInfo)
        {
            // Replaces the current shape. If creation fails, this stores null.
            m_currentBinaryShape = m_factory.GetBinaryShape(shapeContainer, hostInfo);//will take care of creating various object based on shape type
            if (m_currentBinaryShape != null)
            {
                m_boundingBox = new System.Drawing.RectangleF(m_currentBinaryShape.Anchor.Left, m_currentBinaryShape.Anchor.Top, m_currentBinaryShape.Anchor.Right - m_currentBinaryShape.Anchor.Left, m_currentBinaryShape.Anchor.Bottom - m_currentBinaryShape.Anchor.Top);
            }
        }

        /// <summary>
        /// Function to get OpenXml element for a given shape container.
        /// Added to check the shape independently as a test harness.
        /// </summary>
        /// <param name="shapeContainer"></param>
        /// <returns></returns>
        public OpenXmlElement ConvertBinaryShapeToOpenXml(ShapeContainer shapeContainer, IHostInfo hostInfo)
        {
            return OpenXmlElementBuilder.GetOpenXmlElement(m_factory.GetBinaryShape(shapeContainer, hostInfo));
        }

        /// <summary>
        /// Function to get VML element for a given shape container.
        /// Added to check the shape independently as a test harness.
        /// </summary>
        /// <param name="shapeContainer"></param>
        /// <returns></returns>
        public string ConvertBinaryShapeToFixedPart(ShapeContainer shapeContainer, IHostInfo hostInfo, out IShapeInfo info)
        {
            m_currentBinaryShape = m_factory.GetBinaryShape(shapeContainer, hostInfo);
            if (m_currentBinaryShape != null)
            {
                // The bounding box is updated only on success. After a failed shape, it keeps the
                // previous shape's box for WritePositionInformation and GetShapeRectangle.
                m_boundingBox = new System.Drawing.RectangleF(m_currentBinaryShape.Anchor.Left, m_currentBinaryShape.Anchor.Top, m_currentBinaryShape.Anchor.Right - m_currentBinaryShape.Anchor.Left, m_currentBinaryShape.Anchor.Bottom - m_currentBinaryShape.Anchor.Top);
            }
            return FixedDocumentBuilder.GetFixedDocument(m_currentBinaryShape, out info);
        }

        /// <summary>
        /// To write the position information regarding the current shape on the specified writer
        /// </summary>
        /// <param name="xmlWriter">Writer onwhich the position has to be written</param>
        public void WritePositionInformation(XmlWriter xmlWriter)
        {
            // Without a current shape, the last saved bounding box is written instead, or an empty
            // one if none was ever saved.
            if (m_currentBinaryShape == null)
            {
                xmlWriter.WriteAttributeString("pos", "absolute");
                xmlWriter.WriteAttributeString("x", m_boundingBox.X.ToString());
                xmlWriter.WriteAttributeString("y", m_boundingBox.Y.ToString());
                // "center-x" and "center-y" are half the size relative to the shape, not absolute
                // page coordinates.
                xmlWriter.WriteAttributeString("center-x", (m_boundingBox.Width / 2).ToString());
                xmlWriter.WriteAttributeString("center-y", (m_boundingBox.Height / 2).ToString());
                xmlWriter.WriteAttributeString("width", m_boundingBox.Width.ToString());
                xmlWriter.WriteAttributeString("height", m_boundingBox.Height.ToString());
            }
            else
            {
                xmlWriter.WriteAttributeString("pos", "absolute");
                xmlWriter.WriteAttributeString("x", m_currentBinaryShape.Anchor.Left.ToString());
                xmlWriter.WriteAttributeString("y", m_currentBinaryShape.Anchor.Top.ToString());
                xmlWriter.WriteAttributeString("center-x", ((m_currentBinaryShape.Anchor.Right - m_currentBinaryShape.Anchor.Left) / 2).ToString());
                xmlWriter.WriteAttributeString("center-y", ((m_currentBinaryShape.Anchor.Bottom - m_currentBinaryShape.Anchor.Top) / 2).ToString());
                xmlWriter.WriteAttributeString("width", (m_currentBinaryShape.Anchor.Right - m_currentBinaryShape.Anchor.Left).ToString());
                xmlWriter.WriteAttributeString("height", (m_currentBinaryShape.Anchor.Bottom - m_currentBinaryShape.Anchor.Top).ToString());
                // Rotation is written only when non-zero.
                if (m_currentBinaryShape.Properties.GeometryInfo.Rotation != 0)
                {
                    xmlWriter.WriteAttributeString("rot", m_currentBinaryShape.Properties.GeometryInfo.Rotation.ToString());
                }
            }
        }

        /// <summary>
        /// Function to convert the current shape to OpenXml element.
        /// </summary>
        /// <returns></returns>
        public OpenXmlElement ConvertBinaryShapeToOpenXml()
        {
            return OpenXmlElementBuilder.GetOpenXmlElement(m_currentBinaryShape);
        }

        /// <summary>
        /// Function to get VML element for the current shape, if it has one.
        /// </summary>
        /// <returns></returns>
        public string ConvertBinaryShapeToFixedPart(out IShapeInfo info)
        {
            return FixedDocumentBuilder.GetFixedDocument(m_currentBinaryShape, out info);
        }

        /// <summary>
        /// The binary shape properties right now.
        /// </summary>
        public BinaryShapeProperties BinaryShapeProperties
        {
            get
            {
                // Throws if no shape has been built or the last build returned null.
                return m_currentBinaryShape.Properties;
            }
        }

        /// <summary>
        /// Function to get the VML element for the shape which contains
        /// textframe. Ideally there some information regarding the current 
        /// shape should be available in the binary format.But the information 
        /// is there,I opted to hack it by creating a rectangle which will be used
        /// to draw textbox and name anchored to textbox.
        /// </summary>
        /// <returns></returns>
        public string GetShapeRectangle()
        {
            // Builds a closed rectangle path from 0,0 over the bounding box size, for the textbox
            // of the current shape.
            MemoryStream stream = new MemoryStream();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            XmlWriter xmlWriter = XmlWriter.Create(stream, settings);
            xmlWriter.WriteStartElement("path");
            xmlWriter.WriteStartElement("sub-path");
            xmlWriter.WriteAttributeString("is-closed", Boolean.TrueString);
            xmlWriter.WriteAttributeString("is-filled", Boolean.TrueString);
            xmlWriter.WriteAttributeString("is-stroked", Boolean.TrueString);
            xmlWriter.WriteStartElement("move-to");
            xmlWriter.WriteAttributeString("x", 0.ToString());
            xmlWriter.WriteAttributeString("y", 0.ToString());
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("line-to");
            xmlWriter.WriteAttributeString("x2", this.m_boundingBox.Width.ToString());
            xmlWriter.WriteAttributeString("y2", 0.ToString());
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("line-to");
            xmlWriter.WriteAttributeString("x2", this.m_boundingBox.Width.ToString());
            xmlWriter.WriteAttributeString("y2", this.m_boundingBox.Height.ToString());
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("line-to");
            xmlWriter.WriteAttributeString("x2", 0.ToString());
            xmlWriter.WriteAttributeString("y2", this.m_boundingBox.Height.ToString());
            xmlWriter.WriteEndElement();

            // Explicitly returns to the origin, even though is-closed is set.
            xmlWriter.WriteStartElement("line-to");
            xmlWriter.WriteAttributeString("x2", 0.ToString());
            xmlWriter.WriteAttributeString("y2", 0.ToString());
            xmlWriter.WriteEndElement();


            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.Flush();
            stream.Seek(0, SeekOrigin.Begin);
            StreamReader reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
