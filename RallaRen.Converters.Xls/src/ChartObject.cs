/*
 * Represents a chart drawn on a sheet. ExtractInfo reads and parses the chart's records into a
 * ChartElement, and Parse takes the anchor from the shape container. Write converts the chart
 * through BinaryChartConverter into a fixed-document fragment placed at the place holder's
 * rectangle, shifted by the given delays. CellReferenceList exposes the cells the parsed chart is
 * linked to.
 */
using System.Collections.Generic;
using System.Xml;

namespace RallaRen
{
    internal class ChartObject : DrawingObject
    {
        ChartElement m_chartElement;

        public ChartObject(OBJ obj)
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

            // Nothing is written for a chart with no anchor or no shape record.
            if (m_anchor == null || shapeContainer == null) return;

            PlaceHolder placeHolder = PlaceHolder.GetPlaceHolder(this);

            float left = placeHolder.X;
            float top = placeHolder.Y;
            float width = placeHolder.Width;
            float height = placeHolder.Height;

            // If ExtractInfo never ran, m_chartElement is null. The converter's try block catches
            // the resulting exception and returns an empty string, so nothing is written.
            string fixedPart = BinaryChartConverter.ConvertToFixedDocument(m_chartElement, new System.Drawing.RectangleF(left, top, width, height));

            if (string.IsNullOrEmpty(fixedPart))
                return;

            xmlWriter.WriteStartElement("drawing");
            xmlWriter.WriteAttributeString("pos", "absolute");
            // Only the position is shifted by the delays; width and height keep the place holder's
            // size.
            xmlWriter.WriteAttributeString("x", (left - xDelay).ToString());
            xmlWriter.WriteAttributeString("y", (top - yDelay).ToString());
            xmlWriter.WriteAttributeString("height", height.ToString());
            xmlWriter.WriteAttributeString("width", width.ToString());
            xmlWriter.WriteCData(fixedPart);
            xmlWriter.WriteEndElement();
            xmlWriter.Flush();
        }

        public void ExtractInfo(InternalFileReader reader, XlsDocument xlsDocument)
        {
            // The two shared id instances are reset before each chart is parsed, so state from a
            // previous chart does not carry over.
            ChartFormatId.ChartFormatIdInstance.Reset();
            ChartAxisId.ChartFormatIdInstance.Reset();

            BiffRecord record = BiffRecordIdToClassType.ReadRecord(reader);
            // Steps back by the record's length so ChartElement can read that record's data again
            // after its id and length are known.
            reader.BaseStream.Seek(-record.BiffRecordLength, System.IO.SeekOrigin.Current);

            this.m_chartElement = new ChartElement(reader, record.BiffRecordId, record.BiffRecordLength);
            this.m_chartElement.XlsDocument = xlsDocument;
            this.m_chartElement.Parse();
        }

        /// <summary>
        /// Returns collection of references to cells associated with this chart via RecordLinkedData structures
        /// </summary>
        public List<CellReference> CellReferenceList
        {
            get 
            {
                if (m_chartElement == null)
                {
                    return new List<CellReference>(1);
                }

                return m_chartElement.CellReferenceList;
            }
        }
    }
}
