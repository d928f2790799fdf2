/*
 * Decides, from the content of a graphicData element and the host document type, how that content
 * will be converted. Charts, PowerPoint OLE objects and diagrams become a single
 * GraphicFrameChildren converter in m_data, while other content becomes DrawingML elements in
 * m_alternativeData. Create is the entry point: it returns an empty instance for anything that is
 * not an a:graphic, and otherwise the constructor branches on DocX, PptX or XlsX. Chart and
 * diagram parts are reached through relationship ids, resolved against the part that owns the
 * frame's base element as found by OOXmlUtil. Callers then read DataType, Data, AlternativeData
 * and IsValid.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml.Drawing.Diagrams;
using DocumentFormat.OpenXml.Drawing.LockedCanvas;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Collections.Generic;
using System.Linq;
using RallaRen.Charts;
using RallaRen.Diagrams;

namespace RallaRen
{
    /// <summary>
    /// Converts the object found in the graphic data element of a graphic frame
    /// </summary>
    /// <remarks>The element found graphicData may contain a DrawingML element or Graphic frame object. 
    /// This class provides a construct method that expects the reference to a DrawingML element and 
    /// returns an correct object to perform operations on
    /// </remarks>
    class GraphicFrameData
    {
        /// <summary>
        /// Set by at most one converter method for each instance; it stays null when the content
        /// went the DrawingML route or was not recognised.
        /// </summary>
        protected GraphicFrameChildren m_data;
        /// <summary>
        /// Starts empty rather than null, so IsValid and callers can rely on Count.
        /// </summary>
        protected List<OpenXmlDrawingShapes.DrawingMLElement> m_alternativeData = new List<OpenXmlDrawingShapes.DrawingMLElement>();

        /// <summary>
        /// Used for empty data: both stores stay empty, so IsValid is false.
        /// </summary>
        protected GraphicFrameData()
        {
        }

        protected GraphicFrameData(GraphicData graphicData, IHostDocumentContentHandler _foreignDocumentHandler)
        {
            // A null graphicData leaves the instance empty, so IsValid reports false.
            if (graphicData == null)
            {
                return;
            }
            // A chart is recognised when the first child is an inline c:chartSpace or a c:chart
            // reference, and a diagram when the first child is dgm:relIds; an OLE object anywhere
            // below the element counts.
            bool containsChart = graphicData.FirstChild is ChartSpace || graphicData.FirstChild is ChartReference;
            bool containsOle = graphicData.Descendants<OleObject>().Count() > 0;
            bool containsDiagram = graphicData.FirstChild is RelationshipIds;

            // Only these three host types are handled, and any other type leaves the instance
            // empty. For PptX the checks run in order, so a chart wins over an OLE object and an
            // OLE object wins over a diagram. DocX and XlsX send OLE and diagram content down the
            // DrawingML path.
            switch (_foreignDocumentHandler.DocumentType)
            {
                case HostDocumentContentType.DocX:
                    {
                        if (containsChart)
                        {
                            CreateDocXChartConverter(graphicData, _foreignDocumentHandler);
                        }
                        else
                        {
                            CreateAlternativeGraphicData(graphicData, _foreignDocumentHandler);
                        }
                        break;
                    }
                case HostDocumentContentType.PptX:
                    {
                        if (containsChart)
                        {
                            CreatePptXChartConverter(graphicData, _foreignDocumentHandler);
                        }
                        else if (containsOle)
                        {
                            CreatePptXOleObjectConverter(graphicData, _foreignDocumentHandler);
                        }
                        else if (containsDiagram)
                        {
                            CreatePptXDiagramConverter(graphicData, _foreignDocumentHandler);
                        }
                        else
                        {
                            CreateAlternativeGraphicData(graphicData, _foreignDocumentHandler);
                        }
                        break;
                    }
                case HostDocumentContentType.XlsX:
                    {
                        if (containsChart)
                        {
                            CreateXlsXChartConverter(graphicData, _foreignDocumentHandler);
                        }
                        else
                        {
                            CreateAlternativeGraphicData(graphicData, _foreignDocumentHandler);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Create a instance of the graphic frame data
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static GraphicFrameData Create(OpenXmlElement element, IHostDocumentContentHandler _foreignDocumentHandler)
        {
            // Anything that is not an a:graphic, null included, gives an empty instance rather
            // than null, so callers should check IsValid.
            if (element == null || !(element is Graphic))
            {
                return new GraphicFrameData();
            }
            return new GraphicFrameData((element as Graphic).GraphicData, _foreignDocumentHandler);
        }

        private void CreateAlternativeGraphicData(GraphicData graphicData, IHostDocumentContentHandler _foreignDocumentHandler)
        {
            // Inside a locked canvas, each a:sp descendant becomes its own element; any other
            // first child is converted as a single element. Elements for which
            // DrawingMLElement.Create returns null are dropped.
            if (graphicData.FirstChild is LockedCanvas)
            {
                foreach (DocumentFormat.OpenXml.Drawing.Shape shape in graphicData.FirstChild.Descendants<DocumentFormat.OpenXml.Drawing.Shape>())
                {
                    OpenXmlDrawingShapes.DrawingMLElement drawingMLElement = OpenXmlDrawingShapes.DrawingMLElement.Create(shape, _foreignDocumentHandler);
                    if (drawingMLElement != null)
                    {
                        m_alternativeData.Add(drawingMLElement);
                    }
                }
            }
            else
            {
                OpenXmlDrawingShapes.DrawingMLElement drawingMLElement = OpenXmlDrawingShapes.DrawingMLElement.Create(graphicData.FirstChild, _foreignDocumentHandler);
                if (drawingMLElement != null)
                {
                    m_alternativeData.Add(drawingMLElement);
                }
            }
        }

        private void CreateDocXChartConverter(GraphicData graphicData, IHostDocumentContentHandler _foreignDocumentHandler)
        {
            if (graphicData.FirstChild is ChartReference)
            {
                // A chart reference holds only a relationship id, so the chart part is looked up
                // from the part owning the base element (document body, header or footer). This
                // needs the id to point at a ChartPart, or the casts throw.
                if (((ChartPart)OOXmlUtil.GetPart((OpenXmlPartRootElement)OOXmlUtil.GetBaseElement(graphicData)).GetPartById((graphicData.FirstChild as ChartReference).Id)).RootElement is ChartSpace chartSpace)
                {
                    m_data = new ChartConverter(chartSpace, _foreignDocumentHandler);
                }
            }
            else
            {
                // An inline chartSpace is converted directly; if none is found, m_data stays null.
                ChartSpace chartSpace2 = graphicData.GetFirstChild<ChartSpace>();
                if (chartSpace2 != null)
                {
                    m_data = new ChartConverter(chartSpace2, _foreignDocumentHandler);
                }
            }
        }

        private void CreatePptXChartConverter(GraphicData graphicData, IHostDocumentContentHandler _foreignDocumentHandler)
        {
            // PowerPoint charts are read only by reference. The base element must be a Slide and
            // the id must name a ChartPart, or the casts throw; an inline chartSpace leaves m_data
            // null.
            if ((graphicData.FirstChild is ChartReference) && ((ChartPart)((Slide)OOXmlUtil.GetBaseElement(graphicData)).SlidePart.GetPartById((graphicData.FirstChild as ChartReference).Id)).RootElement is ChartSpace chartSpace)
            {
                m_data = new ChartConverter(chartSpace, _foreignDocumentHandler);
            }
        }

        private void CreatePptXDiagramConverter(GraphicData graphicData, IHostDocumentContentHandler _foreignDocumentHandler)
        {
            if (graphicData.FirstChild is RelationshipIds relationshipIds)
            {
                // The colour, data, layout and style parts are found through the slide
                // relationships named in relIds. The persisted layout part is found through the
                // data model, using the id returned by GetPersistLayoutId.
                Slide slide = (Slide)OOXmlUtil.GetBaseElement(graphicData);
                if (slide != null)
                {
                    DiagramColorsPart _colorPart = (DiagramColorsPart)slide.SlidePart.GetPartById(relationshipIds.ColorPart);
                    DiagramDataPart _dataPart = (DiagramDataPart)slide.SlidePart.GetPartById(relationshipIds.DataPart);
                    //not in spec, not sure what else to do but find the item in the extensionlist
                    var attr = GetPersistLayoutId(_dataPart);
                    DiagramPersistLayoutPart _layoutPersistPart = (DiagramPersistLayoutPart)slide.SlidePart.GetPartById(attr.Value);
                    DiagramLayoutDefinitionPart _layoutPart = (DiagramLayoutDefinitionPart)slide.SlidePart.GetPartById(relationshipIds.LayoutPart);
                    DiagramStylePart _stylePart = (DiagramStylePart)slide.SlidePart.GetPartById(relationshipIds.StylePart);

                    // The name of the enclosing p:graphicFrame is passed to the diagram converter
                    // together with all five parts.
                    var name = OOXmlUtil.GetGraphicFrameName(OOXmlUtil.GetAncestor<DocumentFormat.OpenXml.Presentation.GraphicFrame>(graphicData));
                    m_data = new DiagramConverter(name, slide, _colorPart, _dataPart, _layoutPersistPart, _layoutPart, _stylePart, _foreignDocumentHandler);
                }
            }
        }

        /// <summary>
        /// Gets the attribute holding the relationship id of the persisted layout part from the extension list of the data model
        /// </summary>
        private static OpenXmlAttribute GetPersistLayoutId(DiagramDataPart dataPart)
        {
            // Takes the first grandchild of the data model's extension list and returns its
            // attribute with local name relId; First throws if there is no such attribute.
            return dataPart.DataModelRoot.DataModelExtensionList.FirstChild.FirstChild.GetAttributes().First(a => a.LocalName == "relId");
        }

        private void CreateXlsXChartConverter(GraphicData graphicData, IHostDocumentContentHandler _foreignDocumentHandler)
        {
            ChartReference chartReference = null;
            try
            {
                chartReference = graphicData.FirstChild as ChartReference;
            }
            catch (System.Exception e)
            {
                Logger.Error(e.Message);
                return;
            }
            if (chartReference != null)
            {
                // Spreadsheet charts are resolved through the worksheet drawing's DrawingsPart, so
                // the base element must be a WorksheetDrawing and the id must name a ChartPart.
                DrawingsPart part = ((DocumentFormat.OpenXml.Drawing.Spreadsheet.WorksheetDrawing)OOXmlUtil.GetBaseElement(graphicData)).DrawingsPart;
                if (((ChartPart)part.GetPartById(chartReference.Id.Value)).RootElement is ChartSpace chartSpace)
                {
                    m_data = new ChartConverter(chartSpace, _foreignDocumentHandler);
                }
            }
        }

        private void CreateDocXOleObjectConverter(GraphicData graphicData, IHostDocumentContentHandler _foreignDocumentHanlder)
        {
        }

        private void CreatePptXOleObjectConverter(GraphicData graphicData, IHostDocumentContentHandler _foreignDocumentHanlder)
        {
            // Only the first p:oleObj below the frame is converted.
            IEnumerable<OleObject> oleObjects = graphicData.Descendants<OleObject>();
            if (oleObjects.Count() != 0)
            {
                OleObject oleObject = oleObjects.First<OleObject>();
                m_data = new PptXOleObjectConverter(oleObject);
            }
        }

        private void CreateXlsXOleObjectConverter(GraphicData graphicData, IHostDocumentContentHandler _foreignDocumentHanlder)
        {
        }

        /// <summary>
        /// Gets the type of available graphic data
        /// </summary>
        public GraphicDataType DataType
        {
            get
            {
                // m_data is checked first, so a chart, OLE or diagram converter takes precedence
                // over any DrawingML elements.
                if (m_data != null)
                {
                    return GraphicDataType.GraphicFrameChildren;
                }
                else if (m_alternativeData != null)
                {
                    return GraphicDataType.DrawingElementBase;
                }
                else
                {
                    return GraphicDataType.Unknown;
                }
            }
        }

        /// <summary>
        /// Gets the data
        /// </summary>
        /// <returns></returns>
        public GraphicFrameChildren Data { get { return m_data; } }


        /// <summary>
        /// Gets the data
        /// </summary>
        /// <returns></returns>
        public List<OpenXmlDrawingShapes.DrawingMLElement> AlternativeData { get { return m_alternativeData; } }


        /// <summary>
        /// return whether the graphic frame data parsed from OOXml content is valid
        /// </summary>
        /// <returns>true if valid</returns>
        public bool IsValid { get { return m_alternativeData.Count == 0 && m_data == null ? false : true; } }
    }
}
