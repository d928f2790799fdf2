/*
 * Turns one presentation slide into a "page" XML element. The constructor resolves alternate
 * content, checks that the element is a Slide, and builds a PptXContentHandler from the master's
 * theme and colour map. Convert registers each top-level shape-tree element as a child converter.
 * Write emits, in this order, the page attributes, the background, the master and layout shapes,
 * and then the slide's own children. The background is searched on the slide, then the layout,
 * then the master, with a theme image as the last resort. After writing, the slide's element tree
 * is emptied, so each instance produces a full page only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Presentation;
using DrawingML = DocumentFormat.OpenXml.Drawing;

namespace RallaRen
{
    internal class SlideConverter : PptXObjectConverter
    {
        /// <summary>
        /// Set only when the element passes the Slide type check; it stays null on invalid
        /// instances.
        /// </summary>
        private Slide m_slide;

        /// <summary>
        /// Attaches any object to the slide element through the Open XML SDK annotation list, so it
        /// can be read back from that element later.
        /// </summary>
        public void AnnotateObjectToSlide(Object obj)
        {
            m_slide.AddAnnotation(obj);
        }

        public SlideConverter(OpenXmlElement element, PptXObjectConverter parent) : base(element, parent)
        {
            //Before validating the element to be directly under PresentationConverter do the following
            OOXmlUtil.PropagateAttributesFromAlternateContentChoiceToFallback(element);
            OOXmlUtil.RemoveAlternateContentChoiceAndUseFallback(element);

            if (element.GetType() != typeof(Slide))
            {
                m_valid = false;
                return;
            }

            m_slide = (Slide)element;
            // Seeds the drawing-object id counter. Convert adds one for each top-level shape-tree
            // element, so the first element is counted as 10001.
            this.m_drawingObjectIdCounter = 10000;
            // Without a parent no content handler is built, and m_pptxContentHandler stays unset.
            if (m_slide != null && parent != null)
            {
                // The theme is reached through the chain slide, layout, master.
                ThemePart themePart = m_slide.SlidePart.SlideLayoutPart.SlideMasterPart.ThemePart;

                if (parent.ContentHandler != null)
                {
                    PptxResourceHandler pptxResHandler = (PptxResourceHandler)parent.ContentHandler.ResourcesHandler;
                    // The master's colour map is used first. The parent's theme resolver supplies
                    // one only when the master defines none.
                    ColorMap colorMap = m_slide.SlidePart.SlideLayoutPart.SlideMasterPart.SlideMaster.ColorMap;
                    if (colorMap is null)
                    {
                        colorMap = parent.ContentHandler.ThemeResolver.ColorMap as ColorMap;
                    }
                    this.m_pptxContentHandler = new PptXContentHandler(themePart, pptxResHandler, colorMap, this, pptxResHandler.SmartArtFallback);

                    /*
                     * In a scenario when node at top hirarchy level (section, pptx etc..) is not slide converter,
                     * and we also need to handle hyperlinks there in doctree, create hyperlink handler and connect to content handler.
                     */
                    if (parent is PresentationConverter)
                    {
                        DocumentFormat.OpenXml.Presentation.Presentation presentation = (parent as PresentationConverter).Presentation;
                        this.m_pptxContentHandler.HyperlinkHandler = new PptxHyperlinkHandler(presentation, m_slide);
                    }
                }
            }
        }

        public Slide Slide
        {
            get
            {
                return m_slide;
            }
        }

        public override void Convert()
        {
            if (!m_valid)
            {
                return;
            }

            // Every ShapeTree under the slide is scanned, but only its direct children are
            // registered, so a group is registered as one element.
            foreach (var shapeTree in m_slide.Descendants<ShapeTree>())
            {
                foreach (var element in shapeTree.Elements())
                {
                    // The counter rises before each registration. Starting from 10000, the third
                    // element is counted as 10003.
                    m_drawingObjectIdCounter++;
                    AddChildren(element);
                }
            }

            // base.Convert runs only after all children have been registered.
            base.Convert();
        }

        public override void Write(XmlWriter xmlWriter)
        {
            if (!m_valid)
            {
                return;
            }

            // XmlWriter needs attributes before any child content. WriteBackground, whose image
            // branches add attributes to this element, therefore runs before any shape is written.
            xmlWriter.WriteStartElement("page");
            xmlWriter.WriteAttributeString("file-type", "pptx");
            // Converts the presentation-wide slide size from EMUs by dividing by EMU_TO_PX, so
            // every page gets the same width and height.
            xmlWriter.WriteAttributeString("page-width", (GetParent<PresentationConverter>().SlideSize.Cx / PptXConverterImpl.EMU_TO_PX).ToString());
            xmlWriter.WriteAttributeString("page-height", (GetParent<PresentationConverter>().SlideSize.Cy / PptXConverterImpl.EMU_TO_PX).ToString());
            xmlWriter.WriteAttributeString("text-retrieval-strategy", "fast");
            WriteBackground(xmlWriter);
			// Master and layout shapes are written before base.Write emits the slide's own
			// children, so they come first in the page output.
			WriteVisibleLayout(xmlWriter);

			base.Write(xmlWriter);
            
            xmlWriter.WriteEndElement(); // page element
            // Empties the slide once its page is written. A later Convert or Write on this
            // instance would find no shapes and no slide-level background.
            DiscardSlide();
        }

        public void DiscardSlide()
        {
            // RemoveAllChildren removes everything under the slide element, including its shape
            // tree and background.
            m_slide.RemoveAllChildren();
        }

        /*
         * Writes background image as attribute of the passed xml writer
         * If background is defined at slide level, use it
         * Else if background is defined at layout level, use it
         * Else use the background defined at master level
         * Whichever background is used, it is decided by the presence of
         * background properties element under it
         */
        private void WriteBackground(XmlWriter xmlWriter)
        {
            // The search moves on to the layout, and then the master, only when the current level
            // holds no Background element at all.
            List<Background> backgrounds = m_slide.Descendants<Background>().ToList();
            SlideLayoutPart layoutPart = m_slide.SlidePart.SlideLayoutPart;
            if (backgrounds.Count == 0)
            {
                backgrounds = layoutPart.SlideLayout.Descendants<Background>().ToList();
            }

            SlideMasterPart masterPart = layoutPart.SlideMasterPart;
            if (backgrounds.Count == 0)
            {
                backgrounds = masterPart.SlideMaster.Descendants<Background>().ToList();
            }

            BackgroundProperties bgProperties = null;
            // The first Background with explicit properties wins and ends the loop. A style
            // reference is resolved from the theme instead, and the loop continues after it, so a
            // later entry can replace that result.
            foreach(Background background in backgrounds)
            {
                if(background.BackgroundProperties != null)
                {
                    bgProperties = background.BackgroundProperties;
                    break;
                }
                else if(background.BackgroundStyleReference != null)
                {
                    // An index of 0 or 1000 stops the search and leaves bgProperties as it already
                    // stands.
                    int fillStyleIndex = int.Parse(background.BackgroundStyleReference.Index);
                    if (fillStyleIndex == 0 || fillStyleIndex == 1000)
                    {
                        break;
                    }
                    // Create a new BgPr
                    bgProperties = new BackgroundProperties();
                    // Populate BgPr using fillstylevalue;
                    OpenXmlElement fillStyleElement = m_pptxContentHandler.ThemeResolver.GetFillStyle(fillStyleIndex);
                    // If the theme has no fill at that index, bgProperties stays an empty element,
                    // and WriteBackgroundImage writes nothing for it.
                    if (fillStyleElement != null)
                    {
                        // Override schemacolor in fillstylevalue based on value passed through bgRef
                        IEnumerable<DrawingML.SchemeColor> schemeColors = fillStyleElement.Descendants<DrawingML.SchemeColor>();
                        // Each scheme colour in the theme fill takes the attributes of the first
                        // scheme colour found under the Background, so the colour chosen by the
                        // reference replaces the theme's own.
                        foreach (var refSchemeColor in schemeColors)
                        {
                            IEnumerable<DrawingML.SchemeColor> bgRefSchemeColors = background.Descendants<DrawingML.SchemeColor>();
                            foreach (var bgRefSchemeColor in bgRefSchemeColors)
                            {
                                refSchemeColor.SetAttributes(bgRefSchemeColor.GetAttributes());
                                break;
                            }
                        }
                        bgProperties.AppendChild(fillStyleElement);

                        // If background properties has BlipFill, background info should be taken from layout
                        // This is because, bgRef from theme will not have picture info
                        foreach (var blipFill in bgProperties.Descendants<DrawingML.BlipFill>())
                        {
                            if(blipFill != null)
                            {
                                bgProperties = null;
                                break;
                            }
                        }
                    }
                }
            }
            
            //Set theme resolver based on the theme of the master part
            this.m_pptxContentHandler.ThemeResolver = new PptXThemeResolver(masterPart.ThemePart, m_pptxContentHandler.ThemeResolver.ColorMap);

            // Write background for the slide
            if(bgProperties != null)
            {
                WriteBackgroundImage(xmlWriter, bgProperties);
            }
            else if (m_pptxContentHandler.ThemeResolver.HasThemeBackgroundImage()) //If no background found in layout/master, check whether background image available in theme fill styles
            {
                // Reached when no usable background was found, including the case where a BlipFill
                // from a style reference was discarded above.
                WriteThemeBackgroundImage(xmlWriter);
            }
        }

        private void WriteThemeBackgroundImage(XmlWriter xmlWriter)
        {
            IPptxResourcesHandler pptxResHandler = (IPptxResourcesHandler)m_pptxContentHandler.ResourcesHandler;
            // Uses the theme resolver's first image. The caller checks HasThemeBackgroundImage
            // first, because a null part would fail at the Uri lookup.
            ImagePart imagePart = m_pptxContentHandler.ThemeResolver.GetImage(0);
            string imgRef = imagePart.Uri.OriginalString;
            string bgImagePath;
            bgImagePath = pptxResHandler.GetImgReference(imgRef);
            // An empty string from GetImgReference means the image has no recorded path yet. The
            // other branch embeds it as base64 and writes the path that AddPicture returns.
            if (bgImagePath != "")
            {
                xmlWriter.WriteAttributeString("background-image", bgImagePath);
            }
            else
            {
                using (Stream ImgStream = imagePart.GetStream(FileMode.Open, FileAccess.Read))
                {
                    byte[] data = new byte[ImgStream.Length];
                    // Reads repeat until the buffer is full; images over int.MaxValue bytes
                    // would not fit the buffer.
                    OOXmlUtil.ReadFully(ImgStream, data);
                    String imageData = System.Convert.ToBase64String(data);
                    string imagePath = pptxResHandler.AddPicture(imageData, imagePart.Uri.OriginalString);
                    xmlWriter.WriteAttributeString("background-image", imagePath);
                }
            }
        }

        private void WriteBackgroundImage(XmlWriter xmlWriter, BackgroundProperties bgPr)
        {
            // Only the first SolidFill, GradientFill or BlipFill child is used. Other child types
            // are skipped and the search goes on, so a properties element without any of these
            // writes no background.
            foreach (OpenXmlElement element in bgPr.ChildElements)
            {
                if (element is DrawingML.SolidFill)
                {
                    // Colour fills go through the presentation's property translator, with
                    // "background" passed as the name to write under.
                    this.GetParent<PresentationConverter>().PropertiesTranslator.TranslateProperty(this.ContentHandler.SchemeColorHandler, (DrawingML.SolidFill)element, xmlWriter, "background");
                    break;
                }
                else if (element is DrawingML.GradientFill)
                {
                    this.GetParent<PresentationConverter>().PropertiesTranslator.TranslateProperty(this.ContentHandler.SchemeColorHandler, (DrawingML.GradientFill)element, xmlWriter, "background");
                    break;
                }
                else if (element is DrawingML.BlipFill)
                {
                    WriteImageResource(xmlWriter, element);
                    break;
                }
            }
        }

        private void WriteImageResource(XmlWriter pen, OpenXmlElement backgroundElement)
        {
            IPptxResourcesHandler pptxResHandler = (IPptxResourcesHandler)m_pptxContentHandler.ResourcesHandler;
            // Relationship ids are local to a part, so the slide, layout or master that owns the
            // fill must be found before the blip's embed id can be resolved.
            OpenXmlElement parentPart = OOXmlUtil.GetBaseElement(backgroundElement);


            DrawingML.Blip blip = backgroundElement.GetFirstChild<DrawingML.Blip>();
            DocumentFormat.OpenXml.StringValue imageRid = null;

            if (blip != null)
            {
                imageRid = blip.Embed;
            }
            ImagePart imagePart = null;
            if (imageRid != null)
            {
                // Any failure here, such as an unknown id or a part that is not an ImagePart, is
                // swallowed and treated as no image.
                try
                {
                    if (parentPart is Slide)
                    {
                        imagePart = (ImagePart)(((Slide)parentPart).SlidePart.GetPartById(((DrawingML.BlipFill)backgroundElement).GetFirstChild<DrawingML.Blip>().Embed.Value));
                    }
                    else if (parentPart is SlideLayout)
                    {
                        imagePart = (ImagePart)(((SlideLayout)parentPart).SlideLayoutPart.GetPartById(((DrawingML.BlipFill)backgroundElement).GetFirstChild<DrawingML.Blip>().Embed.Value));
                    }
                    else if (parentPart is SlideMaster)
                    {
                        imagePart = (ImagePart)(((SlideMaster)parentPart).SlideMasterPart.GetPartById(((DrawingML.BlipFill)backgroundElement).GetFirstChild<DrawingML.Blip>().Embed.Value));
                    }
                }
                catch
                {
                    imagePart = null;
                }
            }

            // When the fill's owner is none of the three part types, or the id did not resolve, no
            // background attribute is written.
            if (imagePart == null)
            {
                return;
            }

            string bgImagePath;
            String imgRef = imagePart.Uri.OriginalString;
            bgImagePath = pptxResHandler.GetImgReference(imgRef);
            if (bgImagePath != "")
            {
                pen.WriteAttributeString("background-image", bgImagePath);
            }
            else
            {
                // The image bytes come from the fill element itself as a base64 string, not from a
                // read of imagePart.
                String imageData = OpenXmlUtil.GetImageBytes((DrawingML.BlipFill)backgroundElement);

                string imagePath = pptxResHandler.AddPicture(imageData, imagePart.Uri.OriginalString);
                pen.WriteAttributeString("background-image", imagePath);
            }
        }

        private void WriteElementsFromShapeTree(XmlWriter xmlWriter, OpenXmlElement spTree)
        {
            // Each shape tree starts its z-index count at 0, so master shapes and layout shapes
            // are numbered independently of each other.
            WriteElementsFromShapeTree_RecursiveImpl(xmlWriter, spTree, 0);
        }


        /**
		 * <summary>
		 *      Recursive implementation of WriteElement. This implementation is needed to handle grouping, as 
		 *      OpenXml SDK surfaces them as child elements, but XML requires them as nested elements.
		 * </summary>
		 */
		void WriteElementsFromShapeTree_RecursiveImpl(XmlWriter xmlWriter, OpenXmlElement spTree, long zIndex)
        {
            if (spTree != null)
            {
                // A group reached through recursion is handed whole to GroupShapeConverter at the
                // current z-index, and nothing more is done for it here.
                if(spTree is GroupShape)
				{
					GroupShapeConverter gConverter = new GroupShapeConverter(spTree, zIndex, this);
					gConverter.Convert();
					gConverter.Write(xmlWriter);
                    return;
                }

                foreach (OpenXmlElement element in spTree.ChildElements)
                {
                    bool isGroupLikeElement;
					// Anything other than a picture, shape or connection shape comes back as
					// group-like, including non-shape children of the tree, and is recursed into
					// instead of drawn.
					OpenXmlElement nonViElement = GetNonVisualElementProperties(element, out isGroupLikeElement);
                    NonVisualDrawingProperties nonVisDrawingElem = null;
                    if (nonViElement != null)
                    {
                        nonVisDrawingElem = nonViElement.GetFirstChild<NonVisualDrawingProperties>();
                    }

                    // A hidden element is skipped together with everything inside it.
                    if (nonVisDrawingElem != null && nonVisDrawingElem.Hidden != null && nonVisDrawingElem.Hidden.HasValue && nonVisDrawingElem.Hidden.Value == true)
                    {
                        continue;
                    }
                    else
                    {
                        if (isGroupLikeElement)
                        {
                            // The incremented z-index is local, so numbers used inside the
                            // recursion are not carried back. For example, with shapes at 1 and 2
                            // and a group at 3, the next sibling shape gets 4.
                            WriteElementsFromShapeTree_RecursiveImpl(xmlWriter, element, ++zIndex);
                        }
                        else
                        {
							// An element with no non-visual properties, or with no application
							// properties, is not written.
							if(nonViElement != null)
							{
								ApplicationNonVisualDrawingProperties appNonVisDrawingProps = nonViElement.GetFirstChild<ApplicationNonVisualDrawingProperties>();
                                if(appNonVisDrawingProps != null)
                                {
                                    bool isUserDrawn = false;
                                    if (appNonVisDrawingProps.UserDrawn != null)
                                    {
                                        isUserDrawn = appNonVisDrawingProps.UserDrawn.Value;
                                    }

                                    PlaceholderShape phShape = appNonVisDrawingProps.GetFirstChild<PlaceholderShape>();
                                    bool isPHShape = (phShape != null);
                                    // Type and index are compared as strings, so two absent values
                                    // count as equal.
                                    bool PHShapeAvailable = isPHShape && m_slide.Descendants<PlaceholderShape>().Any(x =>
                                                            (String)x.Type == (String)phShape.Type && (String)x.Index == (String)phShape.Index);

                                    // A user-drawn placeholder is drawn only when the slide has no
                                    // placeholder of the same type and index to fill that slot.
                                    // Shapes that are not placeholders are drawn whenever they get
                                    // this far.
                                    if ((isPHShape && isUserDrawn && !PHShapeAvailable ) /*Drawings on top of places where content to be filled*/
                                        || !isPHShape /*Other drawings*/)
                                    {
                                        WriteDrawings(element, xmlWriter, ++zIndex);
                                    }
                                }
							}
                        }
                    }
                }
            }
        }

		/**
		 * <summary>
		 *      Given a slide element, this will give the non visual drawing element from it. This will also indicate
		 *      whether the element given will have its child elements. This is to address the grouping scenario, where
		 *      rather than an element we have a set of elements representing it.
		 * </summary>
		 */
		private OpenXmlElement GetNonVisualElementProperties(OpenXmlElement obj, out bool isGroupLikeElement)
		{
			isGroupLikeElement = false;

			if (obj is Picture)
			{
				return ((Picture)obj).GetFirstChild<NonVisualPictureProperties>();
			}
			else if (obj is Shape)
			{
				return ((Shape)obj).GetFirstChild<NonVisualShapeProperties>();
			}
			else if (obj is ConnectionShape)
			{
				return ((ConnectionShape)obj).GetFirstChild<NonVisualConnectionShapeProperties>();
			}
			else
			{
				// Group shapes and graphic frames return their own non-visual properties. Any
				// other type returns null but is still flagged group-like.
				isGroupLikeElement = true;

				if (obj is GroupShape)
				{
					return ((GroupShape)obj).GetFirstChild<NonVisualGroupShapeProperties>();
				}
				else if (obj is GraphicFrame)
				{
					return ((GraphicFrame)obj).GetFirstChild<NonVisualGraphicFrameProperties>();
				}
			}

			return null;
		}

        /*
         * Writes the shapes of the master (when the slide and layout allow it), then the shapes of the layout.
         */
        private void WriteVisibleLayout(XmlWriter xmlWriter)
        {
            // A showMasterSp value of false on the slide suppresses layout shapes as well as
            // master shapes, because the method returns before writing either.
            if ( (m_slide.ShowMasterShapes != null) && (!m_slide.ShowMasterShapes.Value) )
            {
                return;
            }
            SlideLayout layout = m_slide.SlidePart.SlideLayoutPart.SlideLayout;
            SlideMaster master = null;
            // The master is the first SlideMasterPart among the layout part's related parts.
            foreach (IdPartPair part in layout.SlideLayoutPart.Parts)
            {
                if (part.OpenXmlPart is SlideMasterPart)
                {
                    master = (SlideMaster)part.OpenXmlPart.RootElement;
                    break;
                }
            }

            // Master shapes are written first and layout shapes after them, so the layout's
            // drawings follow the master's in the output.
            if( (layout.ShowMasterShapes == null) || ( (layout.ShowMasterShapes != null) && (layout.ShowMasterShapes.Value) ) ) //If layout doesn't define, or asks to use master shapes
            {
                WriteElementsFromShapeTree(xmlWriter, master.CommonSlideData.ShapeTree);
            }

            WriteElementsFromShapeTree(xmlWriter, layout.CommonSlideData.ShapeTree);
        }

        /**
         * <summary>
         * This Writemethod handles the scenarios where we have create custom shapes, paths or simple drawing lines. This method
         * helps to extract the part which is a drawing from either the Shape, ConnectionShape or GroupShape.
         * </summary>
         */
        private void WriteDrawings(OpenXmlElement drawing, XmlWriter xmlWriter, long zIndex)
        {
            // Each drawing gets a new converter built with this slide's content handler.
            // Conversion and drawing happen at once, and no child converter is kept.
            DrawingConverter drawingConverter = DrawingConverter.Create(drawing, this.m_pptxContentHandler);
            DrawingData drawingData = drawingConverter.Convert(zIndex);
            drawingConverter.Draw(xmlWriter, drawingData);
        }
    }
}
