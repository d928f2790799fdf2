/*
 * Turns a worksheet OLE object into a "drawing" XML element that carries an embedded image.
 * Convert climbs from the OleObject up to its Worksheet. It then scans that sheet's VML drawing
 * parts for the v:shape whose Id is the prefix plus the object's ShapeId, and records the shape,
 * the part holding it and its anchor cell range. Write then emits a drawing element whose
 * attributes come from the shape's VML style, holding an img tag inside a raw CDATA section whose
 * src is the related image part encoded as base64. Convert must run before Write; otherwise the
 * drawing element is written empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Vml.Spreadsheet;

namespace RallaRen
{
    // Implements OpenXml to HTML conversion for OleObject Class
    internal class OleObjConverter : XlsXObjectConverter
    {
        /// <summary>
        /// Set only when the constructor's element type check passes.
        /// </summary>
        private OleObject m_oleObj;
        /// <summary>
        /// Stays null until Convert finds a v:shape with a matching Id; WriteImage writes nothing
        /// while it is null.
        /// </summary>
        private DocumentFormat.OpenXml.Vml.Shape m_shape;
        /// <summary>
        /// Joined to the OleObject's ShapeId text to form the Id compared against each v:shape.
        /// </summary>
        private static string extension = "_x0000_s";
        /// <summary>
        /// After a match this is the part holding the shape, and WriteImage resolves the image
        /// relationship against its child parts.
        /// </summary>
        private DocumentFormat.OpenXml.Packaging.VmlDrawingPart m_part;
        /// <summary>
        /// A 1-based cell rectangle taken from the shape's anchor and filled by SetRange.
        /// </summary>
        private Rectangle m_range;
        private RowGroupInfo m_rowGroupInfo;

        // OleObjConverter constructor
        public OleObjConverter(OpenXmlElement element) : base(element)
        {
            // Any other element type marks the converter invalid, which makes Convert and Write
            // return at once.
            if (XlsXUtil.GetElementType(element) != OpenXmlElementType.OleObj)
            {
                m_valid = false;
            }
            else
            {
                m_oleObj = (OleObject)element;
            }
        }

        public override void Convert()
        {
            if (!m_valid)
            {
                return;
            }

            OpenXmlElement parent = m_oleObj.Parent;
            // Climbs the ancestors until a Worksheet is found, because the WorksheetPart is needed
            // to reach the VML drawings.
            while (parent != null)
            {
                if (parent.GetType() == typeof(Worksheet))
                {
                    break;
                }
                parent = parent.Parent;
            }

            if (parent.GetType() != typeof(Worksheet))
            {
                m_valid = false;
                return;
            }

            WorksheetPart worksheetPart = ((Worksheet)parent).WorksheetPart;

            string shapeId = m_oleObj.ShapeId?.InnerText;

            foreach (VmlDrawingPart vmlDrawing in worksheetPart.VmlDrawingParts.ToList<VmlDrawingPart>())
            {
                // Reading stops at the matching shape, so m_part and m_range stay those of the match.
                if (m_shape != null)
                {
                    break;
                }
                Stream testStream = vmlDrawing.GetStream();
                testStream.Seek(0, SeekOrigin.Begin);
                m_part = vmlDrawing;
                XmlReader reader = XmlReader.Create(testStream);
                while (!reader.EOF && m_shape == null)
                {
                    reader.Read();
                    // ReadOuterXml consumes the whole shape and leaves the reader on the next
                    // node, so this inner loop handles consecutive v:shape siblings without
                    // another Read; any other node returns to the outer loop.
                    while (reader.NodeType == XmlNodeType.Element && reader.Name == "v:shape")
                    {
                        DocumentFormat.OpenXml.Vml.Shape shape = new DocumentFormat.OpenXml.Vml.Shape(reader.ReadOuterXml());
                        // The range is set for every shape parsed, not only the match, so it holds
                        // the matched shape's anchor only when a match is found.
                        SetRange(new List<Anchor>(shape.Descendants<Anchor>()));
                        // For example, a ShapeId of "1025" matches a shape whose Id is
                        // "_x0000_s1025".
                        if (extension + shapeId == shape.Id)
                        {
                            m_shape = shape;
                            break;
                        }
                    }
                }
            }
        }

        private void WriteImage(XmlWriter xmlWriter)
        {
            if (m_shape == null)
            {
                return;
            }
            string style = m_shape.Style;
            if (string.IsNullOrEmpty(style))
            {
                return;
            }
            VMLShapeStyle vmlStyle = new VMLShapeStyle(style);
            vmlStyle.Parse();

            // These attributes, and the size ones below, go on the enclosing drawing element. They
            // must come before WriteRaw, because writing content closes that element's start tag.
            if (vmlStyle.Position == VMLShapeStylePosition.Absolute)
            {
                xmlWriter.WriteAttributeString("pos", "absolute");
                xmlWriter.WriteAttributeString("x", vmlStyle.MarginLeft.ToString());
                xmlWriter.WriteAttributeString("y", vmlStyle.MarginTop.ToString());
            }
            xmlWriter.WriteAttributeString("width", vmlStyle.Width.ToString());
            xmlWriter.WriteAttributeString("height", vmlStyle.Height.ToString());

            // The img markup sits between CDATA markers written raw, so a reader of the output
            // sees the tag as character text inside drawing.
            xmlWriter.WriteRaw("<![CDATA[");
            xmlWriter.WriteStartElement("img");
            xmlWriter.WriteAttributeString("width", vmlStyle.Width.ToString());
            xmlWriter.WriteAttributeString("height", vmlStyle.Height.ToString());
            xmlWriter.WriteAttributeString("transform", "1, 0, 0, 1, 0, 0");
            xmlWriter.WriteAttributeString("x", vmlStyle.MarginLeft.ToString());
            xmlWriter.WriteAttributeString("y", vmlStyle.MarginTop.ToString());
            string relId = m_shape.GetFirstChild<DocumentFormat.OpenXml.Vml.ImageData>().RelId;
            Stream st = new MemoryStream();
            // The image is found by matching the relationship id among the drawing part's child
            // parts. With no match, st stays an empty MemoryStream and src becomes "data:," with
            // nothing after it.
            foreach (IdPartPair idPartPair in m_part.Parts)
            {
                if (relId == idPartPair.RelationshipId)
                {
                    st = idPartPair.OpenXmlPart.GetStream();
                }
            }
            if (st == null)
            {
                xmlWriter.WriteEndElement();
                return;
            }
            // The whole stream is read into one buffer sized from its Length.
            byte[] Bytes = new byte[st.Length];
            st.Read(Bytes, 0, Bytes.Length);
            xmlWriter.WriteAttributeString("src", "data:," + System.Convert.ToBase64String(Bytes));
            xmlWriter.WriteEndElement();
            xmlWriter.WriteRaw("]]>");
        }

        public override void Write(XmlWriter xmlWriter)
        {
            if (!m_valid)
            {
                return;
            }

            // Opened here so that WriteImage can still add attributes to it before any content.
            xmlWriter.WriteStartElement("drawing");
            WriteImage(xmlWriter);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// The cell area covered by the object, as set during Convert; it is an empty Rectangle if
        /// no anchor was read.
        /// </summary>
        public Rectangle Range
        {
            get
            {
                return m_range;
            }
        }

        /// <summary>
        /// Replaces any group info stored earlier.
        /// </summary>
        public void SetRowGroupInfo(RowGroupInfo rowGroupInfo)
        {
            m_rowGroupInfo = rowGroupInfo;
        }

        private void SetRange(List<Anchor> anchors)
        {
            if (anchors.Count == 0)
            {
                return;
            }
            // Entries 0, 2, 4 and 6 of the VML anchor are the zero-based left column, top row,
            // right column and bottom row; the odd entries are offsets and are ignored. "1, 15, 2,
            // 10, 4, 20, 7, 5" gives X 2, Y 3, width 4 - 1 + 1 = 4 and height 7 - 2 + 1 = 6.
            string[] strRect = anchors[0].Text.Split(new char[] { ',', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            m_range = new Rectangle(int.Parse(strRect[0]) + 1, int.Parse(strRect[2]) + 1, int.Parse(strRect[4]) - int.Parse(strRect[0]) + 1, int.Parse(strRect[6]) - int.Parse(strRect[2]) + 1);
        }

        // Get delay of y axis
        private double GetYDelay(int startRow)
        {
            // Sums rows 1 through startRow, using the 1-based CustomRowHeight entry where there is
            // one and DefaultColumnWidth otherwise. With only row 2 at 30 and a default of 15,
            // startRow 3 gives 15 + 30 + 15 = 60; a startRow of 0 or less gives 0.
            double yDelay = 0;
            XlsXResources resources = new XlsXResources((WorksheetResources)GetResources().WorksheetResources, (WorkbookResources)GetResources().WorkbookResources);
            for (int j = 0; j < startRow; j++)
            {
                if (resources.WorksheetResources.CustomRowHeight.ContainsKey(j + 1))
                {
                    yDelay += resources.WorksheetResources.CustomRowHeight[j + 1];
                }
                else
                {
                    yDelay += resources.WorksheetResources.DefaultColumnWidth;
                }
            }
            return yDelay;
        }

        // Get delay of x axis
        private double GetXDelay(int startCol)
        {
            // Sums columns 1 through startCol the same way, using the 1-based CustomColumnWidth
            // entry where present and DefaultColumnWidth otherwise.
            double xDelay = 0;
            XlsXResources resources = new XlsXResources((WorksheetResources)GetResources().WorksheetResources, (WorkbookResources)GetResources().WorkbookResources);
            for (int i = 0; i < startCol; i++)
            {
                if (resources.WorksheetResources.CustomColumnWidth.ContainsKey(i + 1))
                {
                    xDelay += resources.WorksheetResources.CustomColumnWidth[i + 1];
                }
                else
                {
                    xDelay += resources.WorksheetResources.DefaultColumnWidth;
                }
            }
            return xDelay;
        }
    }
    /// <summary>
    /// Holds a start row, a start column and a row correction, fixed by the constructor and exposed
    /// read-only.
    /// </summary>
    internal class RowGroupInfo
    {
        private int m_startRow;
        private int m_startCol;
        private int m_rowCorrection;

        public RowGroupInfo(int startRow, int startCol, int rowCorrection)
        {
            m_startRow = startRow;
            m_startCol = startCol;
            m_rowCorrection = rowCorrection;
        }
        public int StartRow
        {
            get
            {
                return m_startRow;
            }
        }
        public int StartCol
        {
            get
            {
                return m_startCol;
            }
        }
        public int RowCorrection
        {
            get
            {
                return m_rowCorrection;
            }
        }
    }
}
