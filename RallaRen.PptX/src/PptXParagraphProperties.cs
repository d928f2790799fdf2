using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using Text = DocumentFormat.OpenXml.Drawing.Text;

namespace RallaRen
{
    /// <summary>
    /// Saves the properties of a paragraph in a ParagraphConverter and prints them.
    /// </summary>
    internal class PptXParagraphProperties : PptXProperties
    {
        /// <summary>
        /// Paragraph alignment.
        /// </summary>
        private TextAlignmentTypeValues m_alignment;

        /// <summary>
        /// Distance between default tab stops.
        /// </summary>
        private int m_defaultTabSize;

        /// <summary>
        /// Vertical alignment of long-form text in font.
        /// </summary>
        private TextFontAlignmentValues m_fontAlignment;

        /// <summary>
        /// Offset to first line.
        /// </summary>
        private int m_indent;

        /// <summary>
        /// Left margin
        /// </summary>
        private int m_leftMargin;

        /// <summary>
        /// Right margin
        /// </summary>
        private int m_rightMargin;

        /// <summary>
        /// Specifying whether the text shall be a right to left text or not.
        /// </summary>
        private bool m_rightToLeft;

        /// <summary>
        /// Computed left margin value.
        /// </summary>
        private float m_computedLeftMargin;

        #region Constructor

        /// <summary>
        /// Initializes the paragraph properties.
        /// </summary>
        /// <param name="parent">The ParagraphConverter that contains this object</param>
        public PptXParagraphProperties(PptXObjectConverter parent) : base(parent)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Paragraph alignment.
        /// </summary>
        public TextAlignmentTypeValues Alignment => m_alignment;

        #endregion

        #region Methods

        /// <summary>
        /// Updates the properties with ones defined in the Drawing ML object.
        /// </summary>
        /// <param name="properties">Paragraph properties</param>
        public void UpdateProperties(TextParagraphPropertiesType properties)
        {
            // A null element leaves every stored value unchanged. Each attribute below is only
            // overwritten when present, so repeated calls layer later values over earlier ones,
            // attribute by attribute.
            if (properties == null)
                return;

            if (properties.Alignment != null)
                m_alignment = properties.Alignment;

            if (properties.DefaultTabSize != null && properties.DefaultTabSize.HasValue)
                m_defaultTabSize = properties.DefaultTabSize.Value;

            if (properties.FontAlignment != null)
                m_fontAlignment = properties.FontAlignment;

            if (properties.Indent != null)
                m_indent = properties.Indent;

            if (properties.LeftMargin != null && properties.LeftMargin.HasValue)
                m_leftMargin = properties.LeftMargin.Value;

            if (properties.RightMargin != null && properties.RightMargin.HasValue)
                m_rightMargin = properties.RightMargin.Value;

            if (properties.RightToLeft != null && properties.RightToLeft.HasValue)
                m_rightToLeft = properties.RightToLeft;

            NoBullet noBullet = properties.GetFirstChild<NoBullet>();
            CharacterBullet characterBullet = properties.GetFirstChild<CharacterBullet>();
            AutoNumberedBullet autoNumberedBullet = properties.GetFirstChild<AutoNumberedBullet>();

            // The three bullet kinds exclude each other. Once any of them appears here, all stored
            // ones are dropped so an earlier kind cannot remain beside the new one. AddChild alone
            // would only replace an element of the same type.
            if (noBullet != null || characterBullet != null || autoNumberedBullet != null)
            {
                Children.RemoveAll(x => x is NoBullet);
                Children.RemoveAll(x => x is CharacterBullet);
                Children.RemoveAll(x => x is AutoNumberedBullet);
            }

            // AddChild keeps at most one element per exact type, and the newest one wins.
            foreach (OpenXmlElement child in properties.ChildElements)
            {
                AddChild(child);
            }
        }

        /// <summary>
        /// Writes the properties of this object.
        /// </summary>
        /// <param name="xmlWriter">The XmlWriter where to write the properties</param>
        public void WriteProperties(XmlWriter xmlWriter)
        {
            // The indent clamp must run before the margins and first-line indent are written
            // below.
            PreprocessProperties();
            PptXTextBodyProperties textBodyProperties = Parent.GetParent<TextBodyConverter>().TextBodyProperties;
            bool isInCell = Parent.GetParent<TextBodyConverter>().IsInCell;

            if (m_rightToLeft)
            {
                xmlWriter.WriteAttributeString("bidi", "true");
            }

            if (!textBodyProperties.Wrap)
            {
                xmlWriter.WriteAttributeString("wrap", "false");
            }

            string textAlign = PropertiesTranslator.GetTextAlign(m_alignment);
            if (textAlign != string.Empty)
            {
                xmlWriter.WriteAttributeString("text-align", textAlign);
            }

            // The paragraph margin and the body inset are both in EMU. They are summed before
            // dividing by EMU_TO_PX, and the result is kept in m_computedLeftMargin.
            if (m_leftMargin != 0 || textBodyProperties.LeftInset != 0)
            {
                m_computedLeftMargin = (m_leftMargin + textBodyProperties.LeftInset) /
                                            PptXConverterImpl.EMU_TO_PX;
                xmlWriter.WriteAttributeString("margin-left", m_computedLeftMargin.ToString());
            }

            if (m_rightMargin != 0 || textBodyProperties.RightInset != 0)
            {
                xmlWriter.WriteAttributeString("margin-right", ((m_rightMargin + textBodyProperties.RightInset) /
                                                PptXConverterImpl.EMU_TO_PX).ToString());
            }

            if (m_indent != 0)
            {
                xmlWriter.WriteAttributeString("first-line-indent",
                    (m_indent / PptXConverterImpl.EMU_TO_PX).ToString());
            }

            SpaceBefore spaceBefore = GetChild<SpaceBefore>();
            SpaceAfter spaceAfter = GetChild<SpaceAfter>();

            // The space-before attribute is written for every paragraph. Only the margin-top sum
            // below leaves it out for the first paragraph of its container.
            if (spaceBefore != null && spaceBefore.SpacingPoints != null &&
                spaceBefore.SpacingPoints.Val != null && spaceBefore.SpacingPoints.Val.HasValue)
            {
                xmlWriter.WriteAttributeString("space-before",
                    DrawingUtil.PointsToPixels(spaceBefore.SpacingPoints.Val.Value / 100).ToString());
            }

            double computedMarginTop = 0;
            double computedMarginBottom = 0;

            // The first paragraph in its container gets no top spacing added to margin-top. Points
            // take precedence over a percentage when both are set.
            if (spaceBefore != null && !IsParentTheFirstParagraphInContainer())
            {
                if (spaceBefore.SpacingPoints != null && spaceBefore.SpacingPoints.Val != null &&
                    spaceBefore.SpacingPoints.Val.HasValue)
                {
                    computedMarginTop += DrawingUtil.PointsToPixels(
                        spaceBefore.SpacingPoints.Val.Value / 100);
                }
                else if (spaceBefore.SpacingPercent != null && spaceBefore.SpacingPercent.Val !=
                         null && spaceBefore.SpacingPercent.Val.HasValue)
                {
                    // The percentage is in thousandths of a percent and font sizes are in
                    // hundredths of a point, with 1.33 used as the pixels-per-point factor. For
                    // example, 50000 with a maximum font of 2400 gives 0.5 * 24 * 1.33 = 15.96 px.
                    computedMarginTop += (double) spaceBefore.SpacingPercent.Val.Value / 100000 *
                        (GetMaxFontSize() / 100F * 1.33);
                }
            }

            if (spaceAfter != null && spaceAfter.SpacingPoints != null &&
                spaceAfter.SpacingPoints.Val != null && spaceAfter.SpacingPoints.Val.HasValue)
            {
                xmlWriter.WriteAttributeString("space-after",
                    DrawingUtil.PointsToPixels(spaceAfter.SpacingPoints.Val.Value / 100).ToString());
            }

            // Inside a table cell the space after is not added to margin-bottom.
            if (!isInCell && spaceAfter != null)
            {
                if (spaceAfter.SpacingPoints != null && spaceAfter.SpacingPoints.Val != null &&
                    spaceAfter.SpacingPoints.Val.HasValue)
                {
                    computedMarginBottom += DrawingUtil.PointsToPixels(
                        spaceAfter.SpacingPoints.Val.Value / 100);
                }
                else if (spaceAfter.SpacingPercent != null && spaceAfter.SpacingPercent.Val != null &&
                         spaceAfter.SpacingPercent.Val.HasValue)
                {
                    computedMarginBottom += (double)spaceAfter.SpacingPercent.Val.Value / 100000 *
                        (GetMaxFontSize() / 100F * 1.33);
                }
            }

            // The body insets are spent only once. The top inset goes to the paragraph with
            // OrderNumber 1 and the bottom inset to the one whose OrderNumber equals
            // ParagraphNumber. Both are then zeroed on the shared text body properties so no other
            // paragraph adds them again.
            if (isInCell)
            {
                if (((ParagraphConverter) Parent).OrderNumber == 1 && textBodyProperties.TopInset != 0)
                {
                    computedMarginTop += textBodyProperties.TopInset / PptXConverterImpl.EMU_TO_PX;
                    textBodyProperties.TopInset = 0;
                }

                if (((ParagraphConverter) Parent).OrderNumber ==
                         Parent.GetParent<TextBodyConverter>().ParagraphNumber)
                {
                    if (textBodyProperties.BottomInset != 0)
                    {
                        computedMarginBottom += computedMarginBottom + textBodyProperties.BottomInset /
                                                PptXConverterImpl.EMU_TO_PX;
                        textBodyProperties.BottomInset = 0;
                    }
                }
            }
            else
            {
                if (((ParagraphConverter) Parent).OrderNumber == 1 && textBodyProperties.TopInset != 0)
                {
                    computedMarginTop += textBodyProperties.TopInset / PptXConverterImpl.EMU_TO_PX;
                    textBodyProperties.TopInset = 0;
                }

                if (((ParagraphConverter) Parent).OrderNumber ==
                         Parent.GetParent<TextBodyConverter>().ParagraphNumber)
                {
                    if (textBodyProperties.BottomInset != 0)
                    {
                        computedMarginBottom += textBodyProperties.BottomInset / PptXConverterImpl.EMU_TO_PX;
                        textBodyProperties.BottomInset = 0;
                    }
                }
            }

            // Both margins are always written, even when they are 0.
            xmlWriter.WriteAttributeString("margin-top", computedMarginTop.ToString());
            xmlWriter.WriteAttributeString("margin-bottom", computedMarginBottom.ToString());

            LineSpacing lineSpacing = GetChild<LineSpacing>();
            // Stays at 1 when no percentage is given.
            double spacingLineMultiple = 1F;

            if (lineSpacing != null)
            {
                // Integer division of hundredths of a point, so 1850 becomes 18.
                if (lineSpacing.SpacingPoints != null)
                    xmlWriter.WriteAttributeString("spacing-line",
                        (lineSpacing.SpacingPoints.Val.Value / 100).ToString());

                if (lineSpacing.SpacingPercent != null && lineSpacing.SpacingPercent.Val != null &&
                    lineSpacing.SpacingPercent.Val.HasValue)
                {
                    spacingLineMultiple = (double)lineSpacing.SpacingPercent.Val.Value / 100000;
                }
            }

            // The rule is always "multiply", even when spacing-line was written above.
            xmlWriter.WriteAttributeString("line-spacing-rule", "multiply");
            xmlWriter.WriteAttributeString("line-spacing", spacingLineMultiple.ToString());
        }

        /// <summary>
        /// Determines whether the parent paragraph is the first paragraph in a container.
        /// </summary>
        /// <returns></returns>
        private bool IsParentTheFirstParagraphInContainer()
        {
            PptXObjectConverter parentParagraph = Parent;
            // The paragraph counts as first only when it sits at index 0 of its own parent's
            // children. Without a parent this returns false, so its spacing is still applied.
            List<IPptXObjectConverter> parent = parentParagraph?.Parent?.Children;

            if (parent == null)
                return false;

            int index = parent.IndexOf(parentParagraph);
            return index == 0;
        }

        /// <summary>
        /// Preprocesses property of the object.
        /// </summary>
        private void PreprocessProperties()
        {
            // In case of negative first-line indent
            m_indent = Math.Max(m_indent, -m_leftMargin);
        }

        /// <summary>
        /// Writes the parent paragraph bullet properties and content.
        /// </summary>
        /// <param name="xmlWriter">The XmlWriter where to write the paragraph bullet properties and content</param>
        public void WriteBullet(XmlWriter xmlWriter)
        {
            // Don't write a bullet when the paragraph contains a "no bullet" element
            if (GetChild<NoBullet>() != null)
                return;

            // In PowerPoint, the character of the bullet is stored
            // in a field called "CharacterBullet", with one character.
            CharacterBullet characterBullet = GetChild<CharacterBullet>();
            // A numbered bullet takes precedence over a character bullet when both are stored.
            AutoNumberedBullet autoNumberedBullet = GetChild<AutoNumberedBullet>();

            if (autoNumberedBullet != null)
            {
                xmlWriter.WriteAttributeString("list-type", "numbered");

                if (autoNumberedBullet.Type != null && autoNumberedBullet.Type.HasValue)
                {
                    xmlWriter.WriteAttributeString("list-format", autoNumberedBullet.Type.Value.ToString());
                }

                if (autoNumberedBullet.StartAt != null && autoNumberedBullet.StartAt.HasValue)
                {
                    xmlWriter.WriteAttributeString("list-start-number",
                        autoNumberedBullet.StartAt.Value.ToString());
                }
            }
            else if (characterBullet != null)
            {
                xmlWriter.WriteAttributeString("list-type", "bulleted");
            }

            // Compute the bullet size.
            double pointSize = GetBulletSize();

            // Picture
            bool hasPicture = TryGetBulletImage(out ImagePart imagePart);

            // An auto-numbered bullet without a picture or a character only produces the list
            // attributes and no bullet element.
            if (!hasPicture && characterBullet == null)
            {
                // No image part or character bullet found.
                return;
            }

            // Write the XML
            xmlWriter.WriteStartElement("bullet");

            // A picture bullet takes precedence over a character bullet.
            if (hasPicture == true)
            {
                WriteBulletImage(xmlWriter, imagePart, pointSize);
            }
            else
            {
                WriteBulletCharacter(xmlWriter, autoNumberedBullet, characterBullet, pointSize);
            }

            xmlWriter.WriteEndElement();
        }

        // The paragraph can also use a "picture bullet", which defines an image to be used as the bullet.
        // In the <drawing> tag, the image data will be base 64 encoded, with the instruction <![CDATA[...]]>
        // to prevent the underlying parser from handling it as XML nodes.
        private bool TryGetBulletImage(out ImagePart imagePart)
        {
            PictureBullet pictureBullet = GetChild<PictureBullet>();
            imagePart = null;

            if (pictureBullet != null)
            {
                // The relationship id is looked up in the slide part first, then in the slide
                // master.
                var rid = pictureBullet.Blip.Embed;

                // First, search the image in the slide's parts if we have it
                Slide slide = Parent.GetParent<SlideConverter>().Slide;

                foreach (var kv in slide.SlidePart.Parts)
                {
                    if (kv.RelationshipId == rid && kv.OpenXmlPart is ImagePart)
                    {
                        imagePart = kv.OpenXmlPart as ImagePart;
                        break;
                    }
                }

                // Otherwise inspect the parent `SlideLayoutPart`, and then go down the tree until we find it
                if (imagePart == null)
                {
                    SlideMaster slideMaster = null;
                    // The slide master is found among the layout part's related parts by the type
                    // of its root element.
                    foreach (var kv in slide.SlidePart.SlideLayoutPart.Parts)
                    {
                        if (kv.OpenXmlPart != null && kv.OpenXmlPart.RootElement != null
                            && kv.OpenXmlPart.RootElement.GetType() == typeof(SlideMaster))
                        {
                            slideMaster = (SlideMaster)kv.OpenXmlPart.RootElement;
                            break;
                        }
                    }

                    // There is no break here, so the last matching part wins.
                    foreach (var kv in slideMaster.SlideMasterPart.Parts)
                    {
                        if (kv.RelationshipId == rid && kv.OpenXmlPart is ImagePart)
                        {
                            imagePart = kv.OpenXmlPart as ImagePart;
                        }
                    }
                }
            }

            return imagePart != null;
        }

        /// <summary>
        /// Compute the size of the bullet from the different items
        /// </summary>
        /// <returns>Bullet size, in pixels</returns>
        private double GetBulletSize() {
            BulletSizePercentage bulletSize = GetChild<BulletSizePercentage>();
            // 13 is used when the paragraph has no children.
            double pointSize = 13;

            // Only the first child's font size counts, and a child of any other type throws.
            if (((ParagraphConverter) Parent).Children.Count > 0)
            {
                IPptXObjectConverter firstChild = ((ParagraphConverter) Parent).Children[0];
                int fontSize;

                switch (firstChild)
                {
                    case RunConverter converter:
                        fontSize = converter.RunProperties.FontSize;
                        break;
                    case FieldConverter converter:
                        fontSize = converter.RunProperties.FontSize;
                        break;
                    case LineBreakConverter converter:
                        fontSize = converter.RunProperties.FontSize;
                        break;
                    default:
                        throw new System.Exception(string.Format("[WriteBullet] Unexpected child type {0}",
                            firstChild.GetType()));
                }

                // The font size is in hundredths of a point, so 2400 gives 24 * 1.33 = 31.92 px.
                pointSize = fontSize * 1.33 / 100;
            }

            // Correct the bullet size from a custom percentage, if set.
            if (bulletSize != null && bulletSize.Val != null && bulletSize.Val.HasValue)
            {
                // The percentage is in thousandths of a percent. For example, 31.92 px with 75000
                // gives 23.94 px.
                pointSize = pointSize * bulletSize.Val.Value / 100000;
            }

            return pointSize;
        }

        /// <summary>
        /// Write a bullet character inside a paragraph
        /// </summary>
        /// <param name="xmlWriter">XML writer, inside a paragraph</param>
        /// <param name="autoNumberedBullet">Auto numbered bullet item</param>
        /// <param name="characterBullet">Character bullet item</param>
        /// <param name="charSize">Character bullet, in pixels</param>
        private void WriteBulletCharacter(XmlWriter xmlWriter, AutoNumberedBullet autoNumberedBullet,
            CharacterBullet characterBullet, double charSize)
        {
            BulletColor bulletColor = GetChild<BulletColor>();
            BulletFont bulletFont = GetChild<BulletFont>();

            // Prepare the text element, with the bullet as a character
            xmlWriter.WriteStartElement("text");
            // xml:space="preserve" keeps a whitespace bullet character from being dropped.
            xmlWriter.WriteAttributeString("xml", "space", "", "preserve");

            // Bullet color, always print it first if present
            if (bulletColor != null)
            {
                Parent.GetParent<PresentationConverter>().PropertiesTranslator.TranslateProperty(
                    Parent.ContentHandler.SchemeColorHandler, bulletColor, xmlWriter, "color");
            }

            // Bullet font, for ie Wingdings
            if (bulletFont != null)
            {
                Parent.GetParent<PresentationConverter>().PropertiesTranslator.TranslateProperty(bulletFont, xmlWriter);
            }

            // Bullet size, must always be present once we know the exact text character
            if (((ParagraphConverter) Parent).Children.Count > 0)
            {
                // This is written only when the paragraph has children. Otherwise charSize would
                // be the 13 default.
                xmlWriter.WriteAttributeString("font-size", charSize.ToString());
            }

            if (autoNumberedBullet == null && characterBullet != null && characterBullet.Char != null)
            {
                // No figure, simply output the character, might be empty
                xmlWriter.WriteString(characterBullet.Char.ToString());
            }

            // Finish the text element
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes a bullet image, as inline image data.
        /// </summary>
        /// <param name="xmlWriter">XML writer, inside a paragraph</param>
        /// <param name="imagePart">Provided image part, to be translated in OOXML data</param>
        /// <param name="charSize">Bullet size</param>
        private void WriteBulletImage(XmlWriter xmlWriter, ImagePart imagePart, double charSize)
        {
            // Converts pixels back to whole points, so 31.92 becomes 24.
            charSize = Math.Floor(charSize / 1.33);

            using (MemoryStream memoryStream = new MemoryStream())
            {
                MemoryStream innerMemoryStream = memoryStream;
                XmlWriterSettings settings = new XmlWriterSettings();
                // CloseOutput set to false keeps memoryStream open after the writer is disposed,
                // so it can be read back below.
                settings.CloseOutput = false;
                settings.OmitXmlDeclaration = true;

                using (XmlWriter imageWriter = XmlWriter.Create(innerMemoryStream, settings))
                {
                    imageWriter.WriteStartElement("img");
                    WriteImageData(imagePart, imageWriter, charSize);
                    imageWriter.WriteEndElement();
                }

                // Rewinds so the reader starts at the written img element.
                memoryStream.Position = 0;

                using (StreamReader sr = new StreamReader(memoryStream))
                {
                    // We are actually printing the raw image content from this node,
                    // as we are going to find it inside a `drawing` node
                    // (which is what we are writing).
                    string imageContent = sr.ReadToEnd();

                    xmlWriter.WriteStartElement("drawing");

                    xmlWriter.WriteAttributeString("is-bullet", "true");
                    xmlWriter.WriteAttributeString("use-transform", "true");
                    xmlWriter.WriteAttributeString("height", charSize.ToString());
                    xmlWriter.WriteAttributeString("width", charSize.ToString());

                    // CDATA carries the img markup as text instead of child nodes of drawing.
                    xmlWriter.WriteCData(imageContent);

                    xmlWriter.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Write full image data, as `base64` content.
        /// </summary>
        /// <param name="imagePart"></param>
        /// <param name="writer"></param>
        /// <param name="charSize"></param>
        private void WriteImageData(ImagePart imagePart, XmlWriter writer, double charSize)
        {
            Stream imageStream = imagePart.GetStream();
            byte[] rawData = new byte[imageStream.Length];
            // The image is read into a buffer sized to the stream length, repeating Read until full.
            OOXmlUtil.ReadFully(imageStream, rawData);

            // Read the signature bytes of the image
            string chars = "%";
            // Bytes 1 to 3 of the header are checked, with the "%" standing in for byte 0. Data
            // without "PNG" but containing "M" is re-encoded as PNG; anything else is passed
            // through unchanged.
            chars += (char)rawData[1];
            chars += (char)rawData[2];
            chars += (char)rawData[3];

            // Convert bitmap images to PNG
            if (!chars.Contains("PNG") && chars.Contains("M"))
            {
                // We need this stream to create the PNG file
                Stream pngStream = new MemoryStream();
                Image image = null;

                try
                {
                    // Rewinds because the stream was read to its end above.
                    imageStream.Seek(0, SeekOrigin.Begin);
                    image = Image.FromStream(imageStream);
                    image.Save(pngStream, ImageFormat.Png);

                    // Read back again to create the rawData
                    pngStream.Seek(0, SeekOrigin.Begin);
                    rawData = new byte[pngStream.Length];
                    pngStream.Read(rawData, 0, (int)pngStream.Length);
                    pngStream.Close();
                }
                finally
                {
                    if (image != null)
                    {
                        image.Dispose();
                    }
                }
            }

            writer.WriteAttributeString("height", charSize.ToString());
            // A data URI with no media type, followed by the base64 bytes.
            writer.WriteAttributeString("src", "data:," + Convert.ToBase64String(rawData));
        }

        /// <summary>
        /// Retrieve the font size of the biggest element.
        /// </summary>
        /// <returns></returns>
        private double GetMaxFontSize()
        {
            ParagraphConverter parent = (ParagraphConverter) Parent;
            double fontSize = 0;

            if (parent != null)
            {
                foreach (var child in parent.Children)
                {
                    // Only runs count; fields and line breaks are ignored here.
                    if (child is RunConverter && ((RunConverter) child).RunProperties.FontSize > fontSize)
                    {
                        fontSize = ((RunConverter) child).RunProperties.FontSize;
                    }
                }
            }

            // Prevent undefined values.
            return fontSize == 0 ? 13D : fontSize;
        }
        
        #endregion
    }
}
