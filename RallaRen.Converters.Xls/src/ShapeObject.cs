/*
 * A generic sheet shape. Parse takes the anchor from the shape container. Write passes the
 * container and the place-holder rectangle to BinaryDrawingConverter and wraps the returned fixed
 * part in a drawing element.
 */
using System.Xml;

namespace RallaRen
{
    internal class ShapeObject : DrawingObject
    {
        TXO m_txo;

        public ShapeObject(OBJ obj)
            :
            base(obj)
        {
        }

        public override void Parse(XlsDocument xlsDocument, XlsSheet xlsSheet)
        {
            ShapeContainer shapeContainer = m_drawingRecord as ShapeContainer;

            ExtractAnchor(xlsSheet, shapeContainer);
        }

        public override void Write(XmlWriter xmlWriter, XlsDocument xlsDocument, XlsSheet xlsSheet, double xDelay, double yDelay)
        {
            ShapeContainer shapeContainer = m_drawingRecord as ShapeContainer;

            // Nothing is written without an anchor, a shape record, or, further down, a non-empty
            // fixed part.
            if (m_anchor == null || shapeContainer == null) return;

            PlaceHolder placeHolder = PlaceHolder.GetPlaceHolder(this);

            float left = placeHolder.X;
            float top = placeHolder.Y;
            float width = placeHolder.Width;
            float height = placeHolder.Height;

            BinaryDrawingConverter builder = new BinaryDrawingConverter(GuestType.Excel);

            IShapeColor shapeColor = new XlsShapeColor();
            // The host anchor uses absolute place-holder edges and the delays are not applied
            // here; the builder writes the position attributes itself.
            IHostInfo hostInfo = new XlsHostInfo(new XlsShapeAnchor(left, top, left + width, top + height), shapeColor);
            IShapeInfo shapeInfo;

            string fixedPart = builder.ConvertBinaryShapeToFixedPart(shapeContainer, hostInfo, out shapeInfo);

            if (string.IsNullOrEmpty(fixedPart))
                return;

            xmlWriter.WriteStartElement("drawing");
            builder.WritePositionInformation(xmlWriter);
            xmlWriter.WriteCData(fixedPart);
            xmlWriter.WriteEndElement();
            xmlWriter.Flush();
        }

        public TXO SetTxo
        {
            set { m_txo = value; }
        }
    }
}
