/*
 * Converts a PresentationML or DrawingML text body into the layout engine's XML. Convert picks a
 * SlideLayoutHandler from the nearest slide, layout or master, or from the owning SlideConverter.
 * It merges the inherited and local body properties, then converts each child and numbers the
 * paragraphs. Write reads the externally set LayoutArea and wraps the output in container elements
 * unless the body sits in a table cell. It serializes the children into a temporary flow fragment,
 * lays that out into fixed pages with FlowDocumentProcessor, writes the result raw (one container
 * per column when there are several) and registers the fonts found with the presentation's
 * resource handler.
 */
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using RallaRen.LayoutEngine;
using System;
using System.Collections.Generic;
using DocumentFormat.OpenXml;
using RallaRen.OpenXmlDrawingShapes;
using System.Drawing;
using DocumentFormat.OpenXml.Drawing;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Xml;
using Ap = DocumentFormat.OpenXml.ExtendedProperties;
using System.Xml.Linq;

namespace RallaRen
{
    /// <summary>
    /// Wraps one text body element; Convert must run before Write, since Write reads the body
    /// properties that Convert creates and the LayoutArea that the caller assigns.
    /// </summary>
    internal class TextBodyConverter : PptXObjectConverter
    {
        /// <summary>
        /// Set in Convert from whichever slide, layout or master context is found first;
        /// ExtractProperties depends on it.
        /// </summary>
        SlideLayoutHandler m_slideLayoutHandler;
        /// <summary>
        /// Assigned from outside through LayoutArea; Write takes position, size and margin from it.
        /// </summary>
        LayoutArea m_layoutArea;
        /// <summary>
        /// Created in Convert and stays null if no layout context is found there.
        /// </summary>
        PptXTextBodyProperties m_bodyProperties;
        /// <summary>
        /// When true, Write emits no para/canvas/container wrapper, so only the laid-out text is
        /// written.
        /// </summary>
        readonly bool m_isInCell;
        /// <summary>
        /// Number of ParagraphConverter children counted in the last Convert call.
        /// </summary>
        int m_paragraphNumber;
        OpenXmlElementType m_textBodyType = OpenXmlElementType.PresentationTextBody;
        private Stream m_fixedDocument = new MemoryStream();

        public TextBodyConverter ( OpenXmlElement element, bool isInCell, IPptXObjectConverter parent )
            : base( element, parent )
        {
            // Only the two text body kinds are accepted; any other element leaves the converter
            // invalid, so Convert and Write return at once and FixBkColorIfNeed is not run.
            if ( OpenXmlUtil.GetElementType( element ) != OpenXmlElementType.PresentationTextBody
                && OpenXmlUtil.GetElementType( element ) != OpenXmlElementType.DrawingTextBody )
            {
                m_valid = false;
                return;
            }
            m_element = element;
            m_isInCell = isInCell;

            // Runs at construction, so any list style it adds to the element is in place before
            // Convert creates the child converters.
            FixBkColorIfNeed();
        }
        public override void Convert ()
        {
            if ( !m_valid )
                return;

            // Context is resolved in a fixed order: owning slide (through its layout part), then
            // layout, then master (passed as the third argument with no layout), then the
            // converter chain.
            if ( GetSlideParent() != null )
            {
                m_slideLayoutHandler = new SlideLayoutHandler( GetSlideParent().SlidePart.SlideLayoutPart.SlideLayout, GetPlaceholderShape(), null );
            }
            else if ( GetSlideLayout() != null )
            {
                m_slideLayoutHandler = new SlideLayoutHandler( GetSlideLayout(), GetPlaceholderShape(), null );
            }
            else if ( GetSlideMaster() != null )
            {
                m_slideLayoutHandler = new SlideLayoutHandler( null, GetPlaceholderShape(), GetSlideMaster() );
            }
            else if ( GetParentSlideFromSlideConvertor() != null )
            {
                //  This should occur only for placeholders included in a group within a layout or a slidemaster
                P.Slide slide = GetParentSlideFromSlideConvertor();
                // No placeholder is passed here, only the layout of the slide held by the
                // SlideConverter.
                m_slideLayoutHandler = new SlideLayoutHandler( slide.SlidePart.SlideLayoutPart.SlideLayout, null, null );
            }
            else
            {
                // With no context, body properties stay null and no child is created or converted.
                return;
            }

            // Built only after the handler exists, because ExtractProperties asks the handler for
            // the inherited values.
            m_bodyProperties = new PptXTextBodyProperties( this );

            ExtractProperties();

            foreach ( var child in m_element )
            {
                // Creates a child converter for each XML child; m_children is filled here and
                // walked below.
                AddChildren( child );
            }

            // Order numbers are 1-based and count only paragraphs, e.g. children [paragraph,
            // other, paragraph] get 1 and 2.
            int pNum = 0;
            foreach ( var child in m_children )
            {
                if ( child is ParagraphConverter )
                {
                    pNum++;
                    (child as ParagraphConverter).ContentHandler = ContentHandler;
                    (child as ParagraphConverter).OrderNumber = pNum;
                    
                    // Done before child.Convert so the paragraph has the shape's font reference
                    // while it converts.
                    TransferTextStyleFromShape( child );
                }

                // Every child is converted, paragraphs or not, in document order.
                child.Convert();
            }
            m_paragraphNumber = pNum;
        }

        /// <summary>
        /// Called only for ParagraphConverter children; the cast below relies on this.
        /// </summary>
        private void TransferTextStyleFromShape ( IPptXObjectConverter child )
        {
            // Only text bodies whose direct parent is a presentation shape or an Office drawing
            // shape take part.
            if (m_element.Parent is P.Shape || m_element.Parent is DocumentFormat.OpenXml.Office.Drawing.Shape )
            {
                OpenXmlElement element = m_element.Parent;
                if (element is P.Shape || m_element.Parent is DocumentFormat.OpenXml.Office.Drawing.Shape )
                {
                    // Descendants searches the whole shape, so the first FontReference in document
                    // order is used, wherever it sits under the shape.
                    var fontRefs = element.Descendants<FontReference>();
                    if (fontRefs != null && fontRefs.Count() > 0)
                    {
                        var fontRef = fontRefs.First();
                        if (fontRef != null)
                        {
                            (child as ParagraphConverter).SendTextStyle(fontRef);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens para, canvas and container; each call must be matched by
        /// WriteContainerEndElements. Every attribute is written here, before any content goes into
        /// the container.
        /// </summary>
        private void WriteContainerStartElements ( XmlWriter xmlWriter, float containerWidth, float containerHeight, bool isTopLevel, float offsetX = 0 )
        {
            xmlWriter.WriteStartElement( "para" );

            xmlWriter.WriteStartElement( "canvas" );

            xmlWriter.WriteStartElement( "container" );
            xmlWriter.WriteAttributeString( "align", GetBodyVerticalAlignment( m_bodyProperties ) );
            xmlWriter.WriteAttributeString( "preventClipping", "true" );

            // Column count goes only on the outer container; the per-column containers written
            // from WriteTextContent pass isTopLevel false.
            if ( isTopLevel && m_bodyProperties.ColumnCount > 1 )
            {
                xmlWriter.WriteAttributeString( "numCol", m_bodyProperties.ColumnCount.ToString( CultureInfo.InvariantCulture ) );
            }

            // Walks up to the nearest P.Shape ancestor, or to the root if there is none; a missing
            // ShapeProperties or Transform2D ends in null and no flip is written.
            OpenXmlElement element = this.OpenXmlElement;
            while ( element.Parent != null && element.GetType () != typeof(P.Shape) ) 
            {
                element = element.Parent;
            }
            element = element.GetFirstChild<P.ShapeProperties>();
            element = element?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Transform2D> ();
            if (element != null)
            {
                Transform2D xfrm = (Transform2D)element;

                // Flip attributes are written only when set and true; an absent or false flag
                // writes nothing.
                if (xfrm.VerticalFlip != null && xfrm.VerticalFlip.HasValue && xfrm.VerticalFlip.Value )
                {
                    xmlWriter.WriteAttributeString ("flip-v", "true");
                }
                if (xfrm.HorizontalFlip != null && xfrm.HorizontalFlip.HasValue && xfrm.HorizontalFlip.Value)
                {
                    xmlWriter.WriteAttributeString ("flip-h", "true");
                }
            }

            // Stays 0 unless a vertical text mode below sets 90 or 270.
            float rotation = 0;

            float x = m_layoutArea.X;
            float y = m_layoutArea.Y;
            // These three vertical modes swap width and height and rotate 90. E.g. width 200,
            // height 50 become width 50, height 200; as height >= width, the centre is (x+100,
            // y+100).
            if ( m_bodyProperties.Vertical == TextVerticalValues.EastAsianVetical || 
                m_bodyProperties.Vertical == TextVerticalValues.MongolianVertical || 
                m_bodyProperties.Vertical == TextVerticalValues.Vertical )
            {
                float temp = containerHeight;
                containerHeight = containerWidth;
                containerWidth = temp;
                rotation = 90;
                if ( containerHeight >= containerWidth )
                {
                    xmlWriter.WriteAttributeString( "center-x", ( x + containerHeight / 2 ).ToString( CultureInfo.InvariantCulture ) );
                    xmlWriter.WriteAttributeString( "center-y", ( y + containerHeight / 2 ).ToString( CultureInfo.InvariantCulture ) );
                }
                else
                {
                    // When the swapped width is the larger, x is moved right by the new height and
                    // that point is the centre.
                    x = x + containerHeight;
                    xmlWriter.WriteAttributeString( "center-x", ( x ).ToString( CultureInfo.InvariantCulture ) );
                    xmlWriter.WriteAttributeString( "center-y", y.ToString( CultureInfo.InvariantCulture ) );
                }
            }
            else if ( m_bodyProperties.Vertical == TextVerticalValues.Vertical270 )
            {
                // Vertical270 swaps the same way but rotates 270. If the new height is not
                // smaller, y moves down by the new width and the centre is (x, y).
                float temp = containerHeight;
                containerHeight = containerWidth;
                containerWidth = temp;
                rotation = 270;
                if ( containerHeight >= containerWidth )
                {
                    y = y + containerWidth;
                    xmlWriter.WriteAttributeString( "center-x", ( x ).ToString( CultureInfo.InvariantCulture ) );
                    xmlWriter.WriteAttributeString( "center-y", y.ToString( CultureInfo.InvariantCulture ) );
                }
                else
                {
                    // Otherwise the centre is offset by half the new width on both axes.
                    xmlWriter.WriteAttributeString( "center-x", ( x + containerWidth / 2 ).ToString( CultureInfo.InvariantCulture ) );
                    xmlWriter.WriteAttributeString( "center-y", ( y + containerWidth / 2 ).ToString( CultureInfo.InvariantCulture ) );
                }
            } 

            // For Vertical270 the x and y attributes are swapped, and the column offset goes into
            // y.
            if ( m_bodyProperties.Vertical == TextVerticalValues.Vertical270 )
            {
                xmlWriter.WriteAttributeString( "x", y.ToString( CultureInfo.InvariantCulture ) );
                xmlWriter.WriteAttributeString( "y", ( x + offsetX ).ToString( CultureInfo.InvariantCulture ) );
            }
            else
            {
                xmlWriter.WriteAttributeString( "x", ( x + offsetX ).ToString( CultureInfo.InvariantCulture ) );
                xmlWriter.WriteAttributeString( "y", y.ToString( CultureInfo.InvariantCulture ) );
            }
            // These are the dimensions after any swap above.
            xmlWriter.WriteAttributeString( "width", containerWidth.ToString( CultureInfo.InvariantCulture ) );
            xmlWriter.WriteAttributeString( "height", containerHeight.ToString( CultureInfo.InvariantCulture ) );
            // A 90 or 270 rotation from vertical text takes precedence; otherwise any body
            // rotation is converted to degrees by dividing by OOST_ANGLE_TO_DEGREES.
            if (rotation != 0)
            {
                xmlWriter.WriteAttributeString("rot", rotation.ToString(CultureInfo.InvariantCulture));
            }
            else if (m_bodyProperties.Rotation != 0)
            {
                xmlWriter.WriteAttributeString("rot", (m_bodyProperties.Rotation / PptXConverterImpl.OOST_ANGLE_TO_DEGREES).ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Closes the three elements opened by WriteContainerStartElements, in reverse order.
        /// </summary>
        private void WriteContainerEndElements ( XmlWriter xmlWriter )
        {
            xmlWriter.WriteEndElement(); // text "container"
            xmlWriter.WriteEndElement(); // text "canvas"
            xmlWriter.WriteEndElement(); // text "para"
        }

        public override void Write ( XmlWriter xmlWriter )
        {
            if ( !m_valid )
                return;

            // Layout area size is taken as is; WriteTextContent swaps it again for vertical modes.
            float containerWidth = m_layoutArea.Width;
            float containerHeight = m_layoutArea.Height;
            
            // The warp path is written before the container and outside it, drawn at the full
            // layout area size.
            if ( m_bodyProperties.HasTextWarp )
            {
                xmlWriter.WriteStartElement( "text-path" );
                {
                    PresetTextWarpShape shape = new PresetTextWarpShape( m_bodyProperties.PresetTextWarp, new SizeF( containerWidth, containerHeight ) );
                    shape.Convert();
                    shape.Draw( xmlWriter );
                }
                xmlWriter.WriteEndElement();
            }
                  
            // In a cell the text content is written bare; outside one it goes inside the container
            // opened here.
            if ( !m_isInCell ) 
            {
                WriteContainerStartElements( xmlWriter, containerWidth, containerHeight, true );
            }

            WriteTextContent( xmlWriter, containerWidth, containerHeight );

            if ( !m_isInCell )
            {
                WriteContainerEndElements( xmlWriter );
            }
        }        

        public LayoutArea LayoutArea
        {
            get
            {
                return m_layoutArea;
            }
            set
            {
                m_layoutArea = value;
            }
        }

        public PptXTextBodyProperties TextBodyProperties
        {
            get { return m_bodyProperties; }
        }

        /// <summary>
        /// Returns the first placeholder anywhere under the nearest P.Shape ancestor, or null when
        /// the body has no shape ancestor.
        /// </summary>
        public P.PlaceholderShape GetPlaceholderShape ()
        {
            P.Shape slideShape = ( P.Shape ) OpenXmlUtil.GetParentByType( typeof( P.Shape ), m_element );

            if ( slideShape == null )
            {
                return null;
            }

            P.PlaceholderShape phs = OpenXmlUtil.GetFirstElementFromEnum<P.PlaceholderShape>( slideShape.Descendants<P.PlaceholderShape>() );

            // A placeholder with no type is set to Body on the document element itself, so the
            // change stays in the tree for later readers.
            if ( phs != null && phs.Type == null )
            {
                phs.Type = P.PlaceholderValues.Body;
            }
            return phs;
        }

        public SlideLayoutHandler SlideLayoutHandler
        {
            get
            {
                return m_slideLayoutHandler;
            }
        }

        /// <summary>
        /// Looks up the XML ancestors of the text body, not the converter chain.
        /// </summary>
        public P.Slide GetSlideParent ()
        {
            return ( P.Slide ) OpenXmlUtil.GetParentByType( typeof( P.Slide ), m_element );
        }

        public P.SlideLayout GetSlideLayout ()
        {
            return ( P.SlideLayout ) OpenXmlUtil.GetParentByType( typeof( P.SlideLayout ), m_element );
        }

        public P.SlideMaster GetSlideMaster ()
        {
            return ( P.SlideMaster ) OpenXmlUtil.GetParentByType( typeof( P.SlideMaster ), m_element );
        }

        /// <summary>
        /// Walks the converter parents (not the XML tree) up to the first SlideConverter; null if
        /// there is none or it holds no slide.
        /// </summary>
        public P.Slide GetParentSlideFromSlideConvertor ()
        {
            IPptXObjectConverter cvtParent = this;
            while ( cvtParent != null && !( cvtParent is SlideConverter ) )
            {
                cvtParent = cvtParent.Parent;
            }
            if ( cvtParent != null && ( cvtParent as SlideConverter ).Slide != null )
            {
                return ( cvtParent as SlideConverter ).Slide;
            }
            return null;
        }

        /// <summary>
        /// Maps the anchor to a container align value; null properties or any anchor other than
        /// Center and Bottom give "top".
        /// </summary>
        public string GetBodyVerticalAlignment ( PptXTextBodyProperties bodyProperties )
        {
            if ( bodyProperties == null )
            {
                return "top";
            }

            if ( bodyProperties.Anchor == TextAnchoringTypeValues.Center )
            {
                return "center";
            }
            if ( bodyProperties.Anchor == TextAnchoringTypeValues.Bottom )
            {
                return "bottom";
            }
            return "top";
        }

        /// <summary>
        /// Picks the FixedCenter processing options in WriteTextContent; false when no properties
        /// exist.
        /// </summary>
        private static bool IsBodyAnchorCenter( PptXTextBodyProperties bodyProperties )
        {
            if ( bodyProperties == null )
            {
                return false;
            }
            return bodyProperties.AnchorCenter;
        }
        /// <summary>
        /// Needs the handler and m_bodyProperties that Convert sets. Inherited values are extracted
        /// first and the local bodyPr is applied after them; a missing bodyPr is passed as null.
        /// </summary>
        public void ExtractProperties ()
        {
            m_slideLayoutHandler.ExtractProperties( m_bodyProperties );
            m_bodyProperties.UpdateProperties( m_element.GetFirstChild<BodyProperties>() );
        }

        public bool IsInCell
        {
            get
            {
                return m_isInCell;
            }
        }

        public int ParagraphNumber
        {
            get
            {
                return m_paragraphNumber;
            }
        }

        /// <summary>
        /// Builds a section fragment of hyperlink resources followed by the children's output, lays
        /// it out as fixed pages and writes them raw to xmlWriter.
        /// </summary>
        private void WriteTextContent ( XmlWriter xmlWriter, float textBoxWidth, float textBoxHeight )
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            // Fragment conformance lets the temporary writer produce XML without an XML
            // declaration or one required root.
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            MemoryStream textStream = new MemoryStream();
            XmlWriter tempXmlWriter = XmlWriter.Create( textStream, settings );
            tempXmlWriter.WriteStartElement( "section" );
            tempXmlWriter.WriteStartElement( "resources" );
            if ( ContentHandler is PptXContentHandler )
            {
                ( ContentHandler.ResourcesHandler as PptxResourceHandler ).WriteHyprelinkResources( tempXmlWriter );
            }
            tempXmlWriter.WriteEndElement();
            // Children are written inside the section, after the resources element.
            base.Write( tempXmlWriter );
            tempXmlWriter.WriteEndElement();
            // The flush is needed so the stream holds all output before it is rewound and read.
            tempXmlWriter.Flush();
            textStream.Seek( 0, SeekOrigin.Begin );

            string fragment = string.Empty;
            // Disposing the reader also closes textStream, which is not used after this.
            using ( StreamReader reader = new StreamReader( textStream ) )
            {
                fragment = reader.ReadToEnd();
            }

            FlowDocumentProcessor processor = new FlowDocumentProcessor();

            FlowDocumentProcessingOptions options = IsBodyAnchorCenter( m_bodyProperties ) ? FlowDocumentProcessor.PredefinedProcessingOptions.FixedCenter : FlowDocumentProcessor.PredefinedProcessingOptions.Fixed;
            float containerWidth = textBoxWidth;
            bool nonWrapWidening = false;
            // Without wrapping, a body that is not anchor-centred is laid out at float.MaxValue
            // width so no line breaks. The options are rebuilt with the same first six values and
            // the last two flags set to true and false.
            if ( !m_bodyProperties.Wrap )
            {
                if ( !options.AnchorCenter )
                {
                    nonWrapWidening = true;
                    containerWidth = float.MaxValue; // mandatory so that the text does not get wrapped
                }
                options = new FlowDocumentProcessingOptions( options.UseMinWidth, options.UseMinHeight, options.CollapseAdjacentSpaces, options.LoadTablesInMemory, options.OverrideMetrics, options.AnchorCenter, true, false );
            }
            float containerHeight = textBoxHeight;
            // These modes lay text out on swapped axes; unlike WriteContainerStartElements,
            // WordArtVertical is included. With unwrapped text the float.MaxValue width moves into
            // the height here.
            if ( m_bodyProperties.Vertical == TextVerticalValues.EastAsianVetical || 
                 m_bodyProperties.Vertical == TextVerticalValues.MongolianVertical || 
                 m_bodyProperties.Vertical == TextVerticalValues.Vertical ||
                 m_bodyProperties.Vertical == TextVerticalValues.Vertical270 ||
                 m_bodyProperties.Vertical == TextVerticalValues.WordArtVertical )
                
            {
                float temp = containerWidth;
                containerWidth = containerHeight;
                containerHeight = temp;
            }

            // Each column gets an equal share of the width, e.g. 300 wide with 3 columns gives
            // 100-wide pages, all with the layout area margin.
            PageDefinition columnPage = new PageDefinition( containerWidth / m_bodyProperties.ColumnCount, containerHeight, m_layoutArea.Margin );
            // The last argument is true only for a single column; fontNames collects the fonts met
            // while laying out.
            List<string> pageFragments = processor.ConvertFragment2FixedDocument( fragment, columnPage, options, out List<string> fontNames, m_bodyProperties.ColumnCount == 1 );

            if ( m_bodyProperties.ColumnCount == 1 )
            {
                // A single column uses only the first page fragment.
                string pageFragment = pageFragments[ 0 ];
                if ( nonWrapWidening )
                {
                    // Measured width is raised to at least the box width, e.g. 150 in a 200 box
                    // becomes 200. The second layout then runs at that width, and
                    // RecomputePositionMatrix returns the fragment unchanged, since 200 >= 200.
                    float textWidth = ComputeDimensions( pageFragment );
                    if ( textWidth < textBoxWidth )
                    {
                        textWidth = textBoxWidth;
                    }
                    columnPage = new PageDefinition( textWidth, containerHeight, m_layoutArea.Margin );
                    pageFragments = processor.ConvertFragment2FixedDocument( fragment, columnPage, options, out fontNames, true );
                    // When the text is wider than the box, e.g. 350 in 200, aligned lines are
                    // moved so they sit against or around the narrower box.
                    pageFragment = RecomputePositionMatrix( pageFragments[ 0 ], textBoxWidth, textWidth );
                }
                xmlWriter.WriteRaw( pageFragment );
            }
            else
            {
                // Each column fragment gets its own container, moved right by one column width
                // each time, e.g. 300 wide with 3 columns gives offsets 0, 100, 200. These use the
                // unswapped textBoxWidth.
                float currentX = 0;
                foreach( string pageFragment in pageFragments )
                {
                    WriteContainerStartElements( xmlWriter, textBoxWidth / m_bodyProperties.ColumnCount, textBoxHeight, false, currentX );
                    xmlWriter.WriteRaw( pageFragment );
                    WriteContainerEndElements( xmlWriter );
                    currentX += textBoxWidth / m_bodyProperties.ColumnCount;
                }
            }

            // fonts encountered in that fragment
            PptxResourceHandler resourceHandler = ( PptxResourceHandler )GetParent<PresentationConverter>().IHostDocumentContentHandler.ResourcesHandler;
            // Each font name found is passed to the presentation's resource handler, one AddFont
            // call per name.
            foreach ( string fontName in fontNames )
            {
                resourceHandler.AddFont( fontName );
            }
        }

        /// <summary>
        /// Recomputes the position matrix (transform) for texts for a given fixed XML fragment and a container width.
        /// This method is used for recomputing the correct position matrix even when the supplied container width is different than the computed text width.
        /// </summary>
        /// <param name="pageFragment">A fixed XML fragment</param>
        /// <param name="containerWidth">A given contianer width</param>
        /// <param name="textWidth">A given text width</param>
        /// <returns>New fragment containing the recomputed position matrixes.</returns>
        private string RecomputePositionMatrix( string pageFragment, float containerWidth, float textWidth )
        {
            // If the text fits the container nothing moves; left-aligned and justified paragraphs
            // also keep their transforms below, because their offset stays 0.
            if ( containerWidth >= textWidth )
            {
                return pageFragment;
            }
            // A pseudo root lets several top-level elements parse as one document.
            string fixedXmlFragment = $"<root>{pageFragment}</root>";
            XDocument doc = XDocument.Parse( fixedXmlFragment );
            var paraNodes = doc.Descendants( "para" );
            if ( paraNodes != null )
            {
                foreach( var paraNode in paraNodes.ToList() )
                {
                    var textNodes   = paraNode.Descendants( "text" );
                    var sizeNodes   = paraNode.Descendants( "size" );
                    XElement sizeNode= sizeNodes.FirstOrDefault();//Only 1size node per paragraph.
                    string widthValue = string.Empty;
                    string marginValue = string.Empty;
                    float marginWidth = 0.0f;
                    float marginRight = 0.0f;

                    // Paragraphs without a parsable width on their first size node are left
                    // unchanged.
                    if ( !TryGetAttribute( sizeNode, "width", out widthValue ) || !float.TryParse( widthValue, out marginRight ) )
                    {
                        continue;
                    }

                    // The needed width is size width plus both margins, e.g. 300 + 10 + 10 = 320.
                    if ( TryGetAttribute( paraNode, "margin-left", out marginValue ) && float.TryParse( marginValue, out marginWidth ) )
                    {
                        marginRight += marginWidth;
                    }

                    if ( TryGetAttribute( paraNode, "margin-right", out marginValue ) && float.TryParse( marginValue, out marginWidth ) )
                    {
                        marginRight += marginWidth;
                    }

                    float offset  = 0.0f;
                    string alignmentValue = string.Empty;
                    if ( TryGetAttribute( paraNode, "text-align", out alignmentValue ) )
                    {
                        if ( alignmentValue.Equals( "right", StringComparison.OrdinalIgnoreCase ) )
                        {
                            // Right alignment in a 200 container with width 320 gives offset -120;
                            // centre gives -60.
                            offset = containerWidth - marginRight;
                        }

                        if ( alignmentValue.Equals( "center", StringComparison.OrdinalIgnoreCase ) )
                        {
                            offset = ( containerWidth - marginRight ) / 2;
                        }
                        
                        if ( offset != 0.0f )
                        {
                            var textTrasform = string.Empty;
                            foreach( var textNode in textNodes.ToList() )
                            {
                                if ( TryGetAttribute( textNode, "transform", out textTrasform ) )
                                {
                                    // Only six-part transforms are changed: the fifth value, the x
                                    // translation, is replaced by the offset for every text node
                                    // in the paragraph.
                                    var matrix = textTrasform.Split( ',' );
                                    if ( matrix.Length == 6 )
                                    {
                                        // substitute the value of x position of the left edge of the fixed element
                                        textNode.SetAttributeValue( "transform", string.Join( ",", matrix[0], matrix[1], matrix[2], matrix[3], offset.ToString( CultureInfo.InvariantCulture ), matrix[5] ) );
                                    }                                    
                                }
                            }
                        }                     
                    }
                }
            }

            // ReadInnerXml returns the root's children as a string, dropping the pseudo root.
            var reader = doc.Root.CreateReader();
            reader.MoveToContent();
            
            return reader.ReadInnerXml();
        }

        //returns true if the XML attribute with the specified name exists in the given XML node, sets its value as string.
        internal bool TryGetAttribute ( XElement node, string attribute, out string value )
        {
            // Value is empty whenever false is returned, including for a null node.
            value = string.Empty;
            if ( node == null )
            {
                return false;
            }
            XAttribute textNodeAlignment = node.Attribute ( attribute );
            if ( textNodeAlignment == null )
            {
                return false;
            }
            value = textNodeAlignment.Value;

            return true;
        } 

        /// <summary>
        /// Returns the required width for given fixed XML fragment: for each paragraph, the sum of its
        /// margins and its text sizes, and returns the max value computed. 
        /// </summary>
        /// <returns>A float value that represents the widest paragraph width.</returns>
        internal float ComputeDimensions( string fixedXmlFragment )
        {
            // Each paragraph's width is its margin-left plus margin-right plus the width of every
            // size node under it, e.g. 5 + 5 + 40 + 60 = 110. The result is the largest of these,
            // or 0 when there are no paragraphs.
            float maxPageWidth = 0.0f;

            var fixedXmlDocument = System.Xml.Linq.XDocument.Parse( string.Concat( "<root>", fixedXmlFragment, "</root>" ) ); // create pseudo root element
            
            var paragraphNodes = fixedXmlDocument.Descendants( "para" );
            
            var maxAlignment = TextAlignmentTypeValues.Left;
            
            if ( paragraphNodes != null )
            {
                foreach ( var textNode in paragraphNodes )
                {
                    float containerWidth = 0.0f;
                    float margin = 0.0f;
                    // Attributes that are missing or do not parse add nothing.
                    if ( textNode.Attribute( "margin-left" ) != null && float.TryParse( textNode.Attribute ( "margin-left" ).Value, out margin ) )
                    {
                        containerWidth += margin;
                    }

                    if ( textNode.Attribute ( "margin-right" ) != null && float.TryParse ( textNode.Attribute ( "margin-right" ).Value, out margin ) )
                    {
                        containerWidth += margin;
                    }
                    TextAlignmentTypeValues currentContainerAlign = TextAlignmentTypeValues.Left;
                    if ( textNode.Attribute ( "text-align" ) != null && Enum.TryParse( textNode.Attribute ( "text-align" ).Value, true, out currentContainerAlign ) && ( int ) currentContainerAlign > ( int )maxAlignment )
                    {
                        maxAlignment = currentContainerAlign;
                    }
                    
                    var textSizeNodes = textNode.Descendants( "size" );
                    if( textSizeNodes != null )
                    {
                        foreach ( var textSizeNode in textSizeNodes )
                        {
                            float textSizeWidth = 0.0f;
                            if ( textSizeNode.Attribute( "width" ) != null && float.TryParse( textSizeNode.Attribute ( "width" ).Value, out textSizeWidth ) )
                            {
                                containerWidth += textSizeWidth;
                            }
                        }
                    }

                    if ( containerWidth > maxPageWidth )
                    {
                        maxPageWidth = containerWidth;
                    }
                }
            }
            
            return maxPageWidth;
        }

        /// <summary>
        /// Forces the TextBox container to an specific set of Anchor rules and anchorCenter value.
        /// </summary>
        /// <param name="verticalAnchor">The desired TextAnchoringTypeValues</param>
        /// <param name="anchorCenter">A boolean value indicating the AnchorCecnter value.</param>
        internal void ForceCellAlignmentAnchors( TextAnchoringTypeValues verticalAnchor, bool anchorCenter )
        {
            // Only anchor and anchorCenter are set on the new bodyPr, so only those two values are
            // applied over the current properties. Needs m_bodyProperties, so call it after
            // Convert.
            BodyProperties newBodyProperties = new BodyProperties();
            newBodyProperties.Anchor = verticalAnchor;
            newBodyProperties.AnchorCenter = anchorCenter;

            m_bodyProperties.UpdateProperties( newBodyProperties );
        }


        /// <summary>
        /// When the slide background is a pattern fill with a scheme background colour and the text
        /// body has no level-1 list properties, copies the presentation's default level-1 paragraph
        /// properties into the body's list style. A scheme colour found three levels down in that
        /// copy is then replaced by the background colour.
        /// </summary>
        private void FixBkColorIfNeed()
        {
            var pptPart = Find<P.Presentation> ()?.DefaultTextStyle;

            // Only P.TextBody elements in a presentation that has a default text style are
            // affected.
            if (pptPart == null || !(m_element is P.TextBody textBody)) return;

            // SingleOrDefault throws if the background properties hold more than one PatternFill.
            OpenXmlElement pptFill = Find<P.Slide>()?.CommonSlideData.Background?.BackgroundProperties?.SingleOrDefault(x => x.GetType() == typeof(A.PatternFill));
            var newsch = (pptFill as A.PatternFill)?.BackgroundColor?.SchemeColor?.Val;
            if (newsch != null && textBody.ListStyle?.Level1ParagraphProperties == null)
            {
                textBody.ListStyle = textBody.ListStyle ?? new A.ListStyle();
                // Deep clone, so the change below alters only the text body's copy and not the
                // presentation default.
                textBody.ListStyle.Level1ParagraphProperties = (A.Level1ParagraphProperties)pptPart.Level1ParagraphProperties?.CloneNode(true);
                var oldsch = textBody.ListStyle.Level1ParagraphProperties?.FirstChild?.FirstChild?.FirstChild;
                if ((oldsch as SchemeColor) != null)
                {
                    (oldsch as SchemeColor).Val.Value = (SchemeColorValues)newsch;
                }
            }
        }
    }
}
