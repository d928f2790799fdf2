/*
 * Converts one text-bearing shape container into parsed paragraphs and writes them either as a
 * positioned, laid-out text box or as bare paragraphs inside a table cell. Parse runs four steps
 * in a fixed order: shape styles, anchor, text lookup, and splitting the text into paragraph
 * objects by the style runs. It then numbers and parses each paragraph. The text comes from the
 * shape's own text atoms or, through an outline reference, from the slide list text of the owning
 * slide. Writing a free-standing box wraps the paragraphs in drawing, para, canvas and container
 * elements, lays them out through the flow document processor into a fixed page of the box size,
 * and embeds the result raw.
 */
using System;
using System.IO;
using System.Xml;
using System.Globalization;
using RallaRen.DocumentConversion;
using RallaRen.LayoutEngine;
using RallaRen.PreviewGen.Common;
using System.Collections.Generic;
using System.Drawing;

namespace RallaRen
{
    internal class PptTextBoxObject : DrawingObject
    {
        private PlaceHolderEnum m_placeholderType;
        private PptObjectAnchor m_anchor;
        private StyleTextPropAtom m_styleText;
        private TextRulerAtom m_textRuler;
        private ShapeContainer m_shapeContainer;
        /// <summary>
        /// Must be filled before HandleAnchor, which reads ShapeRotation from it.
        /// </summary>
        private ShapeStyles m_shapeStyles = new ShapeStyles(DocType.Ppt, ShapeType.TextBox);
        private string m_text = string.Empty;
        /// <summary>
        /// Collected from programmable tags in the client data during HandleText and exposed
        /// through StyleTextProp9AtomList.
        /// </summary>
        private List<StyleTextProp9Atom> m_styleTextProp9AtomList = new List<StyleTextProp9Atom>(10);
        /// <summary>
        /// Replaced wholesale by the splitting handler's result; stays empty when Parse exits
        /// early.
        /// </summary>
        private List<PptParagraphObject> m_paragraphs = new List<PptParagraphObject>(2);
        private TextType m_textType = TextType.TextTypeOther;
        private bool m_isInCell;
        private int m_paragraphCount;
        /// <summary>
        /// Created only while writing a free-standing box, to emit the shape body and report its
        /// text rectangle.
        /// </summary>
        private PptShapeObject m_shapeHost;

        /// <summary>
        /// Holds text only; no shape container is set.
        /// </summary>
        public PptTextBoxObject(string text)
        {
            m_text = text;
        }

        public PptTextBoxObject(ShapeContainer shapeContainer, bool isInCell)
        {
            m_shapeContainer = shapeContainer;
            m_isInCell = isInCell;
        }

        public override void Parse()
        {
            // When the owning slide drawing converter has text boxes switched off, nothing is
            // parsed, so the paragraph list stays empty and ParagraphCount stays zero.
            if (!GetParent<SlideDrawingConverter>().WriteTextBoxes)
            {
                return;
            }

            Handle();
            // ParagraphCount is recorded before the paragraphs parse; numbering is one-based, so
            // paragraphs run from 1 to the count.
            m_paragraphCount = m_paragraphs.Count;
            for (int i = 0; i < m_paragraphs.Count; i++)
            {
                m_paragraphs[i].OrderNumber = i + 1;
                m_paragraphs[i].Parse();
            }
        }

        public override void Write(XmlWriter xmlWriter)
        {
            if (m_isInCell)
            {
                WriteTextInCell(xmlWriter);
            }
            else
            {
                WriteTextBox(xmlWriter);
            }
        }

        public override PptObjectAnchor Anchor
        {
            get { return m_anchor; }
            set { m_anchor = value; }
        }

        /// <summary>
        /// Order matters: the anchor needs the rotation from the shape styles, and the mapping
        /// needs the text and style atom chosen by HandleText.
        /// </summary>
        private void Handle()
        {
            HandleTextShape();
            HandleAnchor();
            HandleText();
            HandleTextMapping();
        }

        private void HandleAnchor()
        {
            ClientAnchorRecord clientAnchor = m_shapeContainer.GetChild<ClientAnchorRecord>();
            ChildAnchorRecord childAnchor = m_shapeContainer.GetChild<ChildAnchorRecord>();

            // Without either anchor record, m_anchor keeps its previous value, which is null for a
            // new object.
            if (clientAnchor == null && childAnchor == null)
            {
                return;
            }

            if (clientAnchor != null)
            {
                m_anchor = new PptObjectAnchor(clientAnchor, m_shapeStyles.ShapeRotation);
            }

            // A child anchor overrides a client anchor when both exist.
            if (childAnchor != null)
            {
                m_anchor = new PptObjectAnchor(childAnchor, m_shapeStyles.ShapeRotation);
            }
        }

        private void HandleText()
        {
            ClientTextBoxRecord clientTextBoxRecord = m_shapeContainer.GetChild<ClientTextBoxRecord>();
            if (clientTextBoxRecord == null)
            {
                return; //no text.
            }

            TextBytesAtomRecord textBytesAtom = clientTextBoxRecord.GetChild<TextBytesAtomRecord>();
            TextCharsAtomRecord textCharsAtom = clientTextBoxRecord.GetChild<TextCharsAtomRecord>();
            TextHeaderAtom textHeaderAtom = clientTextBoxRecord.GetChild<TextHeaderAtom>();
            OutlineTextRefAtomRecord outlineTextRefAtom = clientTextBoxRecord.GetChild<OutlineTextRefAtomRecord>();
            TextAtomRecord textAtom = null;

            // textAtom is always null at this point, so a byte atom is preferred over a char atom
            // whenever both exist.
            if (textAtom == null)
            {
                textAtom = textBytesAtom;
            }
            if (textAtom == null)
            {
                textAtom = textCharsAtom;
            }

            m_styleText = clientTextBoxRecord.GetChild<StyleTextPropAtom>();
            m_textRuler = clientTextBoxRecord.GetChild<TextRulerAtom>();

            // An outline reference redirects to the slide list's text, header and style for the
            // owning slide, picked by index; an out-of-range index leaves the shape's own atoms in
            // place.
            if (outlineTextRefAtom != null && GetParent<PptDocument>().SlideListWithText != null)
            {
                int index = outlineTextRefAtom.Index;

                List<OutlineTextContainer> outlineTextContainerList = GetParent<PptDocument>().SlideListWithText.GetOutlineTextContainers(GetParent<PptSlide>().SlideReference.GetPersistAtomRecord());
                if (outlineTextContainerList != null)
                {
                    if (outlineTextContainerList.Count > index)
                    {
                        textAtom = outlineTextContainerList[index].TextAtom;
                        textHeaderAtom = outlineTextContainerList[index].TextHeader;
                        m_styleText = outlineTextContainerList[index].TextStyle;
                    }
                }
            }

            // The header's text type is kept even when the text itself turns out empty.
            if (textHeaderAtom != null)
            {
                m_textType = textHeaderAtom.TextType;
            }

            // Empty text stops here, before style extraction and the client data, so the
            // placeholder type and StyleTextProp9 atoms are not read for shapes without text.
            if (textAtom == null || String.IsNullOrEmpty(textAtom.Text))
            {
                return; //no text.
            }

            m_text = textAtom.Text;
            
            // Styles are extracted against the final text, so the style runs line up with
            // whichever source won.
            if (m_styleText != null)
            {
                m_styleText.ExtractStyles(m_text);
            }

            ClientDataRecord clientDataRecord = m_shapeContainer.GetChild<ClientDataRecord>();
            if (clientDataRecord != null)
            {
                // Called before the child lookups below, which read the client data's nested
                // records.
                clientDataRecord.ExtractChildren();
                foreach (ProgTags progTags in clientDataRecord.GetChildren<ProgTags>())
                {
                    foreach (ProgBinaryTag progBinaryTag in progTags.GetChildren<ProgBinaryTag>())
                    {
                        foreach (ProgBinaryTagData progBinaryTagData in progBinaryTag.GetChildren<ProgBinaryTagData>())
                        {
                            foreach (StyleTextProp9Atom styleTextProp9Atom in progBinaryTagData.GetChildren<StyleTextProp9Atom>())
                            {
                                m_styleTextProp9AtomList.Add(styleTextProp9Atom);
                            }
                        }
                    }
                }

                PlaceHolderAtom placeHolder = clientDataRecord.GetChild<PlaceHolderAtom>();
                if (placeHolder != null)
                {
                    m_placeholderType = placeHolder.PlaceHolderType;
                }
            }
        }

        private void HandleTextMapping()
        {
            SplitingHandler splitingHandler = new SplitingHandler(this);

            // Without a style atom, empty run lists are passed, so the splitter works from the
            // text alone.
            List<CharacterRun> characterRunList = m_styleText == null ? new List<CharacterRun>(1) : m_styleText.CharacterRunList;
            splitingHandler.SetCharacterRunList(characterRunList);

            List<ParagraphRun> paragraphRunList = m_styleText == null ? new List<ParagraphRun>(1) : m_styleText.ParagraphRunList;
            splitingHandler.SetParagraphRunList(paragraphRunList);
            splitingHandler.SetText(m_text);
            // The handler receives this box as its owner and returns the paragraph objects that
            // Parse then numbers.
            m_paragraphs = splitingHandler.Handle();
        }

        private void HandleTextShape()
        {
            m_shapeStyles.ExtractStyles(m_shapeContainer.GetChildren<ShapeProperties>());
        }

        private void WriteTextBox(XmlWriter xmlWriter)
        {
            // The placeholder supplies the default box size, used when the shape reports no usable
            // text rectangle.
            PlaceHolder placeHolder = PlaceHolder.GetPlaceHolder(this);

            xmlWriter.WriteStartElement("drawing");
            // The placeholder type attribute is written only when the enum maps to a non-empty
            // name.
            string placeHolderType = PlaceHolderAtom.PlaceholderTypeToString(m_placeholderType);

            if (!string.IsNullOrEmpty(placeHolderType))
            {
                xmlWriter.WriteAttributeString("shape-phType", placeHolderType);
            }

            IShapeInfo shapeInfo = null;
            if (!m_isInCell)
            {
                // The host shape is constructed with this box's parent, then reparented to this
                // box and parsed here at write time. It writes the shape's body inside the drawing
                // element and returns geometry information such as the text rectangle.
                m_shapeHost = new PptShapeObject(m_shapeContainer, Parent);
                m_shapeHost.Parent = this;
                m_shapeHost.Parse();

                shapeInfo = m_shapeHost.WriteWithoutDrawingTag(xmlWriter);
            }

            // The elements nest as drawing, para, canvas, container; the four WriteEndElement
            // calls at the end close them in reverse order.
            xmlWriter.WriteStartElement("para");
            xmlWriter.WriteStartElement("canvas");
            xmlWriter.WriteStartElement("container");
            xmlWriter.WriteAttributeString("align", m_shapeStyles.VerticalTextAlign.ToString().ToLower());
            xmlWriter.WriteAttributeString("preventClipping", "true");
            
            //writing the text part
            #region
            System.Drawing.RectangleF textBoxRect = new System.Drawing.RectangleF(0, 0,
            placeHolder.Width, placeHolder.Height);
            // The shape's text rectangle replaces the default only when it is present and has
            // non-zero width and height.
            if (shapeInfo != null)
            {
                if (shapeInfo.TextBoxRect != null)
                {
                    if (shapeInfo.TextBoxRect.HasValue)
                    {
                        if (shapeInfo.TextBoxRect.Value.Width != 0)
                        {
                            if (shapeInfo.TextBoxRect.Value.Height != 0)
                            {
                                textBoxRect = shapeInfo.TextBoxRect.Value;
                            }
                        }
                    }
                }
            }

            double rotAngle = 0;
            float x = textBoxRect.X, y = textBoxRect.Y, width = textBoxRect.Width, height = textBoxRect.Height;
            Shape shape = m_shapeContainer.GetChild<Shape>();
            if (shape != null)
            {
                // Mirrors x within the placeholder width. For example, placeholder width 100, x 10
                // and width 30 give x = 100 - 40 = 60. A rectangle as wide as the placeholder is
                // left unchanged.
                if (shape.FlipH)
                {
                    if (width != placeHolder.Width)
                    {
                        x = placeHolder.Width - (x + width);
                    }

                }
                // Mirrors y within the placeholder height in the same way; a rectangle as tall as
                // the placeholder is left unchanged.
                if (shape.FlipV)
                {
                    if (height != placeHolder.Height)
                    {
                        y = placeHolder.Height - (y + height);
                    }
                }
            }
            // Vertical text swaps width and height and rotates by 90 degrees. For example, a 200
            // by 50 rectangle becomes width 50, height 200; since the height is at least the
            // width, center-x and center-y are x + 100 and y + 100. Otherwise x is shifted by the
            // new height and that corner becomes the centre.
            if (m_shapeStyles.TextFlow == TextFlowEnum.TopToBottom)
            {
                float f = height;
                height = width;
                width = f;
                rotAngle = 90;
                if (height >= width)
                {
                    xmlWriter.WriteAttributeString("center-x", (x + height / 2).ToString(CultureInfo.InvariantCulture));
                    xmlWriter.WriteAttributeString("center-y", (y + height / 2).ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    x += height;

                    xmlWriter.WriteAttributeString("center-x", x.ToString(CultureInfo.InvariantCulture));
                    xmlWriter.WriteAttributeString("center-y", y.ToString(CultureInfo.InvariantCulture));
                }
            }
            else if (m_shapeStyles.TextFlow == TextFlowEnum.BottomToTop)
            {
                // Bottom-to-top text also swaps the sides but rotates by 270 degrees; here a tall
                // result shifts y by the new width instead of using the midpoint.
                float f = height;
                height = width;
                width = f;
                rotAngle = 270;
                if (height >= width)
                {
                    y += width;
                    xmlWriter.WriteAttributeString("center-x", x.ToString(CultureInfo.InvariantCulture));
                    xmlWriter.WriteAttributeString("center-y", y.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    xmlWriter.WriteAttributeString("center-x", (x + width / 2).ToString(CultureInfo.InvariantCulture));
                    xmlWriter.WriteAttributeString("center-y", (y + width / 2).ToString(CultureInfo.InvariantCulture));
                }
            }

            if (shape != null)
            {
                if (shape.FlipV)
                {
                    xmlWriter.WriteAttributeString("flip-v", "true");
                }
            }

            // Text rotation applies only when the text flow set no angle, and is folded once into
            // the range 0 to 360. For example, -90 becomes 270 and 450 becomes 90.
            if (m_shapeStyles.TextRotation != 0 && rotAngle == 0)
            {
                rotAngle += m_shapeStyles.TextRotation;
                if (rotAngle < 0)
                {
                    rotAngle += 360;
                }
                if (rotAngle >= 360)
                {
                    rotAngle -= 360;
                }
            }

            // The numbers are written with the invariant culture, so the decimal separator does
            // not follow the thread culture.
            xmlWriter.WriteAttributeString("x", x.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("y", y.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("width", width.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("height", height.ToString(CultureInfo.InvariantCulture));
            // A zero angle is left out of the output.
            if (rotAngle != 0)
            {
                xmlWriter.WriteAttributeString("rot", rotAngle.ToString(CultureInfo.InvariantCulture));
            }
            
            // The paragraphs are first written as a standalone section fragment in memory, then
            // laid out into a fixed page of the final width and height.
            System.IO.Stream fragmentStream = new MemoryStream();
            System.IO.Stream fixedStream = new MemoryStream();
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.ConformanceLevel = ConformanceLevel.Fragment;
            XmlWriter fragmentWriter = XmlWriter.Create(fragmentStream, xmlWriterSettings);
            fragmentWriter.WriteStartElement("section");
            foreach (PptParagraphObject paragraph in m_paragraphs)
            {
                paragraph.Write(fragmentWriter);
            }
            fragmentWriter.WriteEndElement();
            fragmentWriter.Flush();
            fragmentStream.Seek(0, SeekOrigin.Begin);

            FlowDocumentProcessor flowDocumentProcessor = new FlowDocumentProcessor();
            // This processor instance gets a shallow clone of the global settings.
            flowDocumentProcessor.SettingsScope = SettingsScope.Manager.GlobalSettings.ShallowClone();

            List<string> fontFaceNameList;
            flowDocumentProcessor.ConvertFragment2FixedDocument(fragmentStream, fixedStream, new PageDefinition(width, height, 0), FlowDocumentProcessor.PredefinedProcessingOptions.Fixed, out fontFaceNameList, true);
            PptDocument pptDocument = GetParent<PptDocument>();
            // Each font the layout used is registered with the document's resources.
            foreach (string fontFaceName in fontFaceNameList)
            {
                pptDocument.PptResources.AddFontResource(new FontResource(fontFaceName));
            }
            fixedStream.Seek(0, SeekOrigin.Begin);
            StreamReader streamReader = new StreamReader(fixedStream);
            string text = streamReader.ReadToEnd();
            // The fixed markup is inserted raw, without escaping; an empty result adds nothing
            // inside the container.
            if (!string.IsNullOrEmpty(text))
            {
                xmlWriter.WriteRaw(text);
            }
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();

            #endregion
        }

        private void WriteTextInCell(XmlWriter xmlWriter)
        {
            // In a cell, the paragraphs go straight into the caller's writer, with no drawing
            // wrapper, canvas or layout pass.
            foreach (PptParagraphObject paragraph in m_paragraphs)
            {
                paragraph.Write(xmlWriter);
            }
            xmlWriter.Flush();
        }

        #region Public Get

        public string Text
        {
            get { return m_text; }
            set { m_text = value; }
        }

        public ShapeStyles ShapeStyle
        {
            get { return m_shapeStyles; }
            set { m_shapeStyles = value; }
        }

        public TextType TextType
        {
            get { return m_textType; }
        }

        public TextRulerAtom TextRuler
        {
            get { return m_textRuler; }
        }

        public MasterSlideHandler MasterSlideHandler
        {
            get
            {
                // Null when the box has no slide ancestor.
                PptSlide pptSlide = GetParent<PptSlide>();
                if (pptSlide != null)
                {
                    return pptSlide.MasterSlideHandler;
                }
                return null;
            }
        }

        public int ParagraphCount
        {
            // Set only by Parse; zero when text boxes are switched off or Parse has not run.
            get { return m_paragraphCount; }
        }

        public bool IsInCell
        {
            get { return m_isInCell; }
        }

        public List<StyleTextProp9Atom> StyleTextProp9AtomList
        {
            get { return m_styleTextProp9AtomList; }
        }

        #endregion

    }
}
