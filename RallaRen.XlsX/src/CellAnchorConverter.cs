/*
 * Converts a spreadsheet one-cell or two-cell anchor into drawing output. Each graphic element
 * under the anchor is handed to a DrawingConverter together with worksheet and workbook resources;
 * group shapes are flattened into the shapes, pictures, connectors and frames they contain.
 * Convert only collects the resulting drawing data for a later Write, which emits one drawing
 * element per item. ConvertAndWrite first moves and resizes the anchor's direct children to match
 * its from and to markers, then draws each result straight to the writer. Marker positions and
 * absolute positions are measured from the row group's start, so SetRowGroupInfo has to come
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using ConnectionShape = DocumentFormat.OpenXml.Drawing.Spreadsheet.ConnectionShape;
using GraphicFrame = DocumentFormat.OpenXml.Drawing.Spreadsheet.GraphicFrame;
using GroupShape = DocumentFormat.OpenXml.Drawing.Spreadsheet.GroupShape;
using GroupShapeProperties = DocumentFormat.OpenXml.Drawing.Spreadsheet.GroupShapeProperties;
using Picture = DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture;
using Shape = DocumentFormat.OpenXml.Drawing.Spreadsheet.Shape;
using ShapeProperties = DocumentFormat.OpenXml.Drawing.Spreadsheet.ShapeProperties;

namespace RallaRen
{
    internal class CellAnchorConverter : XlsXObjectConverter
    {
        public CellAnchorConverter(OpenXmlElement element)
            : base(element)
        {
            // Any element other than the two anchor kinds leaves the converter invalid, so every
            // later call returns at once.
            if (XlsXUtil.GetElementType(element) != OpenXmlElementType.OneCellAnchor &&
                XlsXUtil.GetElementType(element) != OpenXmlElementType.TwoCellAnchor)
            {
                m_valid = false;
                return;
            }

            m_cellAnchor = element;
        }

        public override void Convert()
        {
            if (!m_valid)
            {
                return;
            }

            // Resources are fetched at conversion time and are then reused by the delay and marker
            // calculations.
            m_resources = GetResources();

            // One drawing is produced per graphic element, each created from that element.
            foreach (var element in GetGraphicElements(m_cellAnchor)) // From XLSX
            {
                var converter = DrawingConverter.Create(element, new XlsXContentHandler(element, m_resources));
                // When Create returns null, the element is skipped and adds nothing to the list.
                if (converter == null)
                {
                    continue;
                }

                // Each result is kept in order for Write; nothing is written here.
                var drawingData = converter.Convert(0);
                m_drawingDataList.Add(drawingData);
            }
        }

        public override void ConvertAndWrite(XmlWriter xmlWriter)
        {
            if (!m_valid)
            {
                return;
            }

            m_resources = GetResources();

            foreach (var element in GetGraphicElements(m_cellAnchor)) // From XLSX
            {
                // This runs once per graphic element and rewrites the anchor's direct children in
                // place before the element is converted, so the converter reads the adjusted
                // offsets and extents.
                AlignChildrenRelativeToCellAnchor(m_cellAnchor); // Must align children before conversion

                var converter = DrawingConverter.Create(element, new XlsXContentHandler(element, m_resources));
                if (converter != null)
                {
                    var drawingData = converter.Convert(0);
                    m_drawingDataList.Add(drawingData);

                    // We ensure to put the result of cell anchor at the end of the result drawing list,
                    // in order to apply group number of styles into styles generated from cell anchor,
                    // for instance, styles from OLE object in cell anchor
                    m_drawingDataList.Last().ZIndex = 1;

                    // Draw receives the item that was just added, so it sees the ZIndex set above.
                    converter.Draw(xmlWriter, m_drawingDataList.Last());
                }
            }
        }

        /// <summary>
        /// Rewrites, in place in the OpenXml tree, the offset and possibly the extent of each
        /// direct child of the anchor so that the child follows the anchor's markers. Only graphic
        /// frames and elements with group shape or shape properties are touched; other children
        /// keep their values. Both marker positions are relative to the row group's start.
        /// </summary>
        private void AlignChildrenRelativeToCellAnchor(OpenXmlElement cellAnchor)
        {
            Point<long> cellAnchorPositionFrom = null;
            // Get the position/offset of original cell anchor
            var fromMarker = cellAnchor.GetFirstChild<FromMarker>();
            if (fromMarker != null)
            {
                cellAnchorPositionFrom = CalculateMarkerPosition(fromMarker);
            }

            var toMarker = cellAnchor.GetFirstChild<ToMarker>();
            Point<long> cellAnchorPositionTo = null;
            if (toMarker != null)
            {
                cellAnchorPositionTo = CalculateMarkerPosition(toMarker);
            }

            // With neither marker there is nothing to align to. With only a to marker the loop
            // still runs but changes nothing, because every change needs the from position.
            if (cellAnchorPositionFrom == null && cellAnchorPositionTo == null)
            {
                return;
            }

            foreach (var e in cellAnchor.ChildElements)
            {
                Offset offset = null;
                Extents extent = null;
                var rotation = 0;
                // For OLE object
                if (e is GraphicFrame graphicFrame)
                {
                    // This branch reads Transform without a null check, so a graphic frame
                    // reaching here must have one.
                    offset = graphicFrame.Transform.Offset;
                    extent = graphicFrame.Transform.Extents;
                    rotation = graphicFrame.Transform.Rotation ?? 0;
                }
                // For group shape
                else if (e.GetFirstChild<GroupShapeProperties>() != null)
                {
                    var prop = e.GetFirstChild<GroupShapeProperties>();
                    offset = prop.TransformGroup.Offset;
                    extent = prop.TransformGroup.Extents;
                    rotation = prop.TransformGroup.Rotation ?? 0;
                }
                // For shape
                else if (e.GetFirstChild<ShapeProperties>() != null)
                {
                    var prop = e.GetFirstChild<ShapeProperties>();
                    if (prop.Transform2D == null)
                    {
                        // A shape with no transform gets one sized from the anchor's extent, or zero
                        // when the anchor has none; the offset starts at zero and is replaced below.
                        var cellAnchorExtent = cellAnchor.GetFirstChild<Extent>();
                        prop.Transform2D = new Transform2D
                        {
                            Extents = new Extents
                            {
                                Cx = cellAnchorExtent?.Cx ?? 0L,
                                Cy = cellAnchorExtent?.Cy ?? 0L,
                            },
                            Offset = new Offset(),
                        };
                    }

                    offset = prop.Transform2D.Offset;
                    extent = prop.Transform2D.Extents;
                    rotation = prop.Transform2D.Rotation ?? 0;
                }

                // The from marker's position becomes the child's new offset and replaces whatever
                // offset the child had.
                if (offset != null && cellAnchorPositionFrom != null)
                {
                    offset.X = cellAnchorPositionFrom.X;
                    offset.Y = cellAnchorPositionFrom.Y;

                    // After rotation, the coordinates of shape refers to left-top fixed point
                    // which is not the expected anchor of rotation, so we shift it to center
                    if (rotation != 0 && extent != null)
                    {
                        // Example: an extent height of 1000 moves the offset up by 500 and right
                        // by 500; both shifts are computed from Cy.
                        offset.Y -= extent.Cy / 2;
                        offset.X += extent.Cy / 2;
                    }

                    // When there is no rotation, the extent of shape will change when drag cell
                    // Thus, align the shape in that case
                    if (extent != null && cellAnchorPositionTo != null && rotation == 0)
                    {
                        // The size is the distance between the markers; for example, a from X of
                        // 100000 and a to X of 400000 give a Cx of 300000. A negative distance
                        // leaves the old value in place.
                        var cx = cellAnchorPositionTo.X - cellAnchorPositionFrom.X;
                        if (cx >= 0)
                        {
                            extent.Cx = cx;
                        }

                        var cy = cellAnchorPositionTo.Y - cellAnchorPositionFrom.Y;
                        if (cy >= 0)
                        {
                            extent.Cy = cy;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one drawing element per collected item, in collection order. Absolute positions
        /// are reduced by the total size of the rows and columns before the row group, so they
        /// count from the group's first cell. The drawing's own XML is embedded as a CDATA block.
        /// </summary>
        public override void Write(XmlWriter xmlWriter)
        {
            if (!m_valid)
            {
                return;
            }

            foreach (var drawingData in m_drawingDataList)
            {
                xmlWriter.WriteStartElement("drawing");

                if (drawingData.Position == PositionType.Absolute)
                {
                    xmlWriter.WriteAttributeString("pos", "absolute");
                    xmlWriter.WriteAttributeString("x", (drawingData.BoundingBox.X - GetXDelay(m_rowGroupInfo.StartCol)).ToString());
                    xmlWriter.WriteAttributeString("y", (drawingData.BoundingBox.Y - GetYDelay(m_rowGroupInfo.StartRow)).ToString());
                }

                // The size comes from the extended bounding box, while the position above uses the
                // plain bounding box.
                xmlWriter.WriteAttributeString("width", drawingData.ExtendedBoundingBox.Width.ToString());
                xmlWriter.WriteAttributeString("height", drawingData.ExtendedBoundingBox.Height.ToString());

                xmlWriter.WriteCData(drawingData.Xml);

                xmlWriter.WriteEndElement();
            }
        }

        public void SetRowGroupInfo(RowGroupInfo rowGroupInfo)
        {
            m_rowGroupInfo = rowGroupInfo;
        }

        private bool ParentIsTwoCellAnchor(OpenXmlElement drawing)
        {
            return drawing.Parent is TwoCellAnchor;
        }

        private bool ParentIsShapeGroup(OpenXmlElement drawing)
        {
            return drawing.Parent is GroupShape;
        }

        /// <summary>
        /// Sums the heights of rows 1 through startRow, using a custom height where one is keyed
        /// and the default otherwise. Example: startRow 3 with a custom height only for row 2 gives
        /// default + custom[2] + default. A startRow of 0 or less gives 0.
        /// </summary>
        private double GetYDelay(int startRow)
        {
            var delay = 0.0;
            for (var i = 0; i < startRow; i++)
            {
                if (m_resources.WorksheetResources.CustomRowHeight.ContainsKey(i + 1))
                {
                    delay += m_resources.WorksheetResources.CustomRowHeight[i + 1];
                }
                else
                {
                    delay += m_resources.WorksheetResources.DefaultRowHeight;
                }
            }

            return delay;
        }

        /// <summary>
        /// Performs the same sum as GetYDelay over columns 1 through startCol, with custom widths
        /// taking priority over the default width.
        /// </summary>
        private double GetXDelay(int startCol)
        {
            double delay = 0;
            for (var i = 0; i < startCol; i++)
            {
                if (m_resources.WorksheetResources.CustomColumnWidth.ContainsKey(i + 1))
                {
                    delay += m_resources.WorksheetResources.CustomColumnWidth[i + 1];
                }
                else
                {
                    delay += m_resources.WorksheetResources.DefaultColumnWidth;
                }
            }

            return delay;
        }

        // Find graphic descendents of <xdr:twoCellAnchor> and <xdr:oneCellAnchor>
        // Graphic elements can be (CT_Picture, CT_Connector, CT_GraphicalObjectFrame, CT_Shape, CT_GroupShape)
        private static List<OpenXmlElement> GetGraphicElements(OpenXmlElement element)
        {
            // Group shapes themselves are not returned, only their graphic descendants, collected
            // depth first in document order. Other non-graphic children, such as markers, are
            // ignored.
            var graphic = new List<OpenXmlElement>();
            foreach (var child in element.ChildElements)
            {
                if (IsGraphic(child))
                {
                    graphic.Add(child);
                }
                else if (child is GroupShape shape)
                {
                    graphic.AddRange(GetGraphicElements(shape));
                }
            }

            return graphic;
        }

        private static bool IsGraphic(OpenXmlElement element)
        {
            return element is ConnectionShape || element is Shape || element is Picture || element is GraphicFrame;
        }

        /// <summary>
        /// Measures a marker's position from the row group's start. It adds up the widths of the
        /// 1-based columns after StartCol, up to and including the marker's 0-based column index,
        /// and does the same for rows. Each sum is converted with PixelToEMU, and the marker's own
        /// offset is added. Example: StartCol 0 and ColumnId 2 give end 3, so the widths of columns
        /// 1 and 2 are summed. A column at or before StartCol contributes only its offset.
        /// </summary>
        private Point<long> CalculateMarkerPosition(MarkerType marker)
        {
            double x = 0;
            var end = System.Convert.ToInt32(marker.ColumnId.InnerText) + 1;
            for (var i = m_rowGroupInfo.StartCol + 1; i < end; i++)
            {
                double width = m_resources.WorksheetResources.DefaultColumnWidth;
                if (m_resources.WorksheetResources.CustomColumnWidth.ContainsKey(i))
                {
                    width = m_resources.WorksheetResources.CustomColumnWidth[i];
                }

                x += width;
            }

            double y = 0;
            end = System.Convert.ToInt32(marker.RowId.InnerText) + 1;
            for (var i = m_rowGroupInfo.StartRow + 1; i < end; i++)
            {
                double height = m_resources.WorksheetResources.DefaultRowHeight;
                if (m_resources.WorksheetResources.CustomRowHeight.ContainsKey(i))
                {
                    height = m_resources.WorksheetResources.CustomRowHeight[i];
                }

                y += height;
            }

            return new Point<long>
            {
                X = DrawingUtil.PixelToEMU((float)x) + System.Convert.ToInt64(marker.ColumnOffset.InnerText),
                Y = DrawingUtil.PixelToEMU((float)y) + System.Convert.ToInt64(marker.RowOffset.InnerText)
            };
        }

        // OpenXml
        private OpenXmlElement m_cellAnchor;
        /// <summary>
        /// Set from outside through SetRowGroupInfo; marker positions and absolute drawing
        /// positions both read it.
        /// </summary>
        private RowGroupInfo m_rowGroupInfo;

        // XLSX
        private XlsXResources m_resources;
        /// <summary>
        /// Filled by Convert and ConvertAndWrite and never cleared, so each call appends to
        /// whatever earlier calls left.
        /// </summary>
        private readonly List<DrawingData> m_drawingDataList = new List<DrawingData>();

        /// <summary>
        /// A mutable pair of coordinates; in AlignChildrenRelativeToCellAnchor a null Point stands
        /// for a missing marker.
        /// </summary>
        private class Point<T>
        {
            public T X;
            public T Y;
        }
    }
}
