namespace RallaRen
{
	using System;
	using System.Xml;
	using DocumentFormat.OpenXml;
	using DocumentFormat.OpenXml.Drawing;
	using System.Drawing;
	using System.Collections.Generic;


	/// <summary>
	/// This is the base abstract class for all DrawingML elements.
	/// It provides the internal data members as Bounding Boxes, Id, anchor and it sets the stage for the visitor design pattern, through the Convert and the Draw methods.
	/// </summary>
	internal abstract class DrawingElementBase
	{
        protected IHostDocumentContentHandler m_foreignDocumentHandler;
        private OpenXmlElement m_rootDrawingElement;

        /// <summary>
        /// A structure used by the grouping logic.
        /// /// scaling factors and translatioon factor for a point
        /// 
        /// In general a point within a group is mapped in the following manner:
        /// 
        /// p = (p1 * sx + tx, p2 * sy + ty)
        /// 
        /// A group can embed within itself other groups whose pionts are mapped as in the formula above and then
        /// are mapped again by the parent group and so on until the point is mapped in the coordinates of it's immediate parent.
        /// 
        /// To unify this entire process we've created a list of GroupProperties that is used in the following manner:
        /// 
        /// Let grProps = [gr1, gr2, ..., grn] be the list of GroupProperties
        /// for each gr in the list we will perform the mapping above using as p1 the last mapped point and as output the mapped point
        /// eventually the last gr in the list will give us the coordinates of this point in it's parent's coordinate system.
        /// </summary>
        
        /// <summary>
        /// Provides the document specific parser for getting the picture or conversion support
        /// </summary>
        public IHostDocumentContentHandler ForeignDocumentHandler
		{
			get
			{
				return m_foreignDocumentHandler;
			}
        }

        /// <summary>
        /// This is the document level OpenXmlElement acting as the root for drawings.
        /// Always points to a DocumentFormat.OpenXml.Wordprocessing.Document for a Docx file, DocumentFormat.OpenXml.Spreadsheet.Workbook for a Xlsx file and 
        /// DocumentFormat.OpenXml.Presentation.Presentation for a Pptx
        /// </summary>
        public OpenXmlElement RootDrawingElement
		{
			get
			{
				return m_rootDrawingElement;
			}
		}

		/// <summary>
		/// The HyperlinkHandler for this DrawingElement
		/// </summary>
		protected HyperlinkHandler HyperlinkHandler
		{get;set;}

        /// <summary>
        /// The position type for the textboxes in drawings.
        /// </summary>
       public TextBoxPositionType PositionType
        {get;set;}

        /// <summary>
        /// The OpenXml Id for this element.
        /// </summary>
        public string Id
        {get;set;}

		/// <summary>
		/// The reference to the picture (if the current DrawingElement is a picture)
		/// </summary>
		public string Href
		{get;set;}

        /// <summary>
        /// Bounding Box of this element relative to the document container.
        /// In case this DrawingElement is under a group also another group of structures will be used in order to map
        /// this DrawingElement into it's current system from the DocumentRoot elements system.
        /// </summary>
        public RectangleF BoundingBox;

		/// <summary>
		/// An extended version of the BoundingBox that can hold links and other borders such as textboxes.
		/// </summary>
		public RectangleF ExtendedBoundingBox;

		/// <summary>
		/// The drawing attributes associated with this drawing element.
		/// </summary>
		protected XmlReader m_drawingAttributes;
                
        /// <summary>
        /// The drawing attributes that will be injected into drawing's current context.
        /// </summary>
        public XmlReader DrawingAttributes
		{
			get
			{
				return m_drawingAttributes;
			}
		}

        /// <summary>
        /// Anchor is a point where this DrawingElement will be displayed. This point can be set by the flow of the current Document
        /// meaning that it can be updated during the convertion phase.
        /// </summary>
        public PointF Anchor;

        /// <summary>
        /// This object holds all transformation informations within a grouped shape or drawing
        /// </summary>
        protected List<GroupProperties> m_grpPrLst = new List<GroupProperties>();

		/// <summary>
		/// Represents the indicator used to sort this drawing element based on its display order
		/// </summary>
		public long ZIndex;

		/// <summary>
		/// Adjustment of the angle of rotation according to scaling factors.
		/// </summary>
		protected float m_rotAdjust = 0;

		/// <summary>
		/// Checks if the drawing is inline or anchored
		/// </summary>
		protected bool m_isInline;
        
        public DrawingElementBase(OpenXmlElement _rootDrawingElement, IHostDocumentContentHandler _foreignDocumentHandler)
		{
            m_foreignDocumentHandler = _foreignDocumentHandler;
			m_rootDrawingElement = _rootDrawingElement;
		}

		///	<summary>
		///	Convert a document element into another format.
		///	</summary>
		public abstract void Convert();

		///	<summary>
		///	Convert a document element and produce a new XML element.
		///	</summary>
		///	<param name="pen">The writer where the output is sent to</param>
		public abstract void Draw(XmlWriter pen);

		/// <summary>
		/// Checks if this DrawingElement is in-line or anchored. Depending on this it's Bounding Box will be modified to either use a
		/// hard coded position or take the position from the current document's flow.
		/// </summary>
		/// <remarks>For DocX document, In-line drawings refer to Images or DrawingML drawings that have inline support for heigh flow.</remarks>
		public bool IsInline
        {
            get
            {
                return m_isInline;
            }
            set
            {
                m_isInline = value;
            }
        }
        
        /// <summary>
        /// Extracts the grouping information structures of a group into the m_grpPrLst.
        /// </summary>
        /// <param name="drawingElement">The drawingElement containing the grouped structure.</param>
        protected void InitializeGroupProperties(OpenXmlElement drawingElement)
        {
			// Reset on every call. Note that m_grpPrLst itself is not cleared, so repeated calls
			// append more entries.
			m_rotAdjust = 0;
            if(drawingElement == null)
                return;

            // The list is reversed before the loop, so entries are built in the opposite order
            // from GetTransformGroupList.
            List<TransformGroup> transGroupList = GetTransformGroupList(drawingElement);
            transGroupList.Reverse();

            if (transGroupList == null)
                return;
            
            GroupProperties gp;

            foreach (TransformGroup transGroup in transGroupList)
            {
                // A null group stops processing of all the groups after it, not just this one.
                if(transGroup == null)   
                    break;
                // Each missing part falls back to identity values: offset 0 and extent 1. This
                // keeps the division below from hitting zero when an extent is absent.
                PointF off = new PointF(0, 0);
                PointF ext = new PointF(1, 1);
                PointF chOff = new PointF(0, 0);
                PointF chExt = new PointF(1, 1);

                if(transGroup.Offset != null)
                    off = new PointF(DrawingUtil.EMUToPixel(transGroup.Offset.X), DrawingUtil.EMUToPixel(transGroup.Offset.Y));

                if(transGroup.Extents != null)
                    ext = new PointF(DrawingUtil.EMUToPixel(transGroup.Extents.Cx), DrawingUtil.EMUToPixel(transGroup.Extents.Cy));

                if(transGroup.ChildOffset != null)
                    chOff = new PointF(DrawingUtil.EMUToPixel(transGroup.ChildOffset.X), DrawingUtil.EMUToPixel(transGroup.ChildOffset.Y));

                if(transGroup.ChildExtents != null)
                    chExt = new PointF(DrawingUtil.EMUToPixel(transGroup.ChildExtents.Cx), DrawingUtil.EMUToPixel(transGroup.ChildExtents.Cy));

				// Example: ext 200, chExt 100 and chOff 10 give Scale = 2 and Translation = -20, so child
				// coordinate 10 maps to 0. The group's own offset does not enter Translation.
				gp.Scale = new PointF(ext.X/chExt.X, ext.Y/chExt.Y);
				gp.Translation = new PointF(-gp.Scale.X*chOff.X, -gp.Scale.Y*chOff.Y);
				
                m_grpPrLst.Add(gp);  
               
			}
			
			// With the new logic, every entry except the last loses its translation and keeps only
			// its scale. The list is then reversed back.
			if(m_foreignDocumentHandler.UseNewGroupingLogic)
			{
				for (int i = 0; i < m_grpPrLst.Count-1 ; i++)
				{
					m_grpPrLst[i] = new GroupProperties { Scale = m_grpPrLst[i].Scale, Translation = new PointF() };
				}
				m_grpPrLst.Reverse();
			}
        }        

        /// <summary>
        /// Abstract method to return the TransformGroup of a grouped DrawingML element
        /// </summary>
        /// <param name="groupShapeElement">The element that holds the grouping element</param>
        /// <returns>The TransformGroup element of the group</returns>
        protected virtual TransformGroup GetTransformGroup(OpenXmlElement groupShapeElement)
        {
            // A group keeps its transform in a:xfrm under its group shape properties (grpSpPr).
            foreach (OpenXmlElement child in groupShapeElement.ChildElements)
            {
                if (child.LocalName == "grpSpPr")
                    return child.GetFirstChild<TransformGroup>();
            }
            return null;
        }

        /// <summary>
        /// Obtains a List of TransformGroups for the input drawing element.
        /// </summary>
        /// <param name="drawing">The DrawingElement that MIGHT hold a grouping element (two levels deep).</param>
        /// <returns>All TransformGroups preceded by their OpenXmlElements.</returns>
        protected virtual List<TransformGroup> GetTransformGroupList(OpenXmlElement drawing)
        {
            List<TransformGroup> transformGroupList = new List<TransformGroup>();
            for (OpenXmlElement parent = drawing.Parent; parent != null; parent = parent.Parent)
            {
                TransformGroup transformGroup = GetTransformGroup(parent);
                if (transformGroup == null)
                    break;
                transformGroupList.Add(transformGroup);
            }
            return transformGroupList;
        }
	}
}
