/*
 * Part of the DocXExport visitor that turns the document model's paragraphs, text runs, breaks and
 * page ends into WordprocessingML elements. The paragraph writer builds a new paragraph and gives
 * it properties taken from string attributes: heading style, list numbering, borders, shading and
 * alignment. The text writer appends a run with properties from WriteProperties and may first wrap
 * it in a hyperlink via HandleHyperlink. Hyperlink and font details are read as XML from the
 * shared m_Resources table by key. The page callbacks create no page element; instead EndPage
 * inserts section breaks, skipping them between consecutive snippet pages. CloseParagraph stores a
 * text object's position in a static field shared through DocumentExportContext.
 */
using RallaRen.DocumentAssembly.Engine.Objects;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Xml;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;


namespace RallaRen.DocumentAssembly.Engine
{
    /// <summary>
    /// Exports the DOM to docx or docm format.
    /// </summary>
    internal partial class DocXExport : DocumentExportContext
    {
        #region Visitor pattern overrides

        /// <summary>
        /// Creates objects necessary to emit a <see cref="ParagraphObject">paragraph</see>.
        /// </summary>
        /// <param name="paraObj">The para obj.</param>
        /// <param name="parent">The parent.</param>
        /// <returns>An <see cref="OpenXmlElement">open xml element</see>.</returns>
        internal override OpenXmlElement Write(ParagraphObject paraObj, OpenXmlElement parent)
        {
            // Paragraphs cannot nest in WordprocessingML. When an open paragraph is passed as the
            // parent, the new paragraph is placed beside it, under the paragraph's own container.
            if (parent is Paragraph)
            {
                parent = parent.Parent;
            }

            Paragraph p = new Paragraph();
            parent.Append(p);

            ParagraphProperties paraProperties = null;
            // When recurring is true, properties found among p's children are edited in place and
            // not appended again at the end. When it is false, a fresh ParagraphProperties is
            // built and attached only after every attribute has been applied.
            bool recurring = false;
            foreach (var element in p.ChildElements)
            {
                if (element is ParagraphProperties)
                {
                    paraProperties = element as ParagraphProperties;
                    if (paraProperties.Shading != null)
                    {
                        // make sure all properties we have are there by default
                        // without this one option the text may come out to be white - seems to depend on the app you use for reading/printing
                        // meaning - if the paragraph shading value is missing - the text may appear invisible
                        if (paraProperties.Shading.Val == null)
                        {
                            paraProperties.Shading.Val = new EnumValue<ShadingPatternValues>();
                            paraProperties.Shading.Val.Value = ShadingPatternValues.Clear;
                        }
                    }
                    recurring = true;
                }
            }

            if (!recurring)
            {
                paraProperties = new ParagraphProperties();
            }

            if (paraObj.Attributes.ContainsKey("heading"))
            {
                // The attribute value is used verbatim, so heading "2" gives the style id
                // "Heading2".
                paraProperties.Append(new ParagraphStyleId { Val = "Heading" + paraObj.Attributes["heading"] });
            }

            if (paraObj.Attributes.ContainsKey("list-level"))
            {
                // Convert.ToInt32 turns "1" into level reference 1 and throws on a non-numeric
                // value. The numbering element is appended after any style id, which keeps the
                // schema's child order.
                NumberingProperties numProperties = new NumberingProperties();
                paraProperties.Append(numProperties);

                NumberingLevelReference numLevRef = new NumberingLevelReference();
                numLevRef.Val = Convert.ToInt32(paraObj.Attributes["list-level"]);
                numProperties.Append(numLevRef);

                NumberingId numId = new NumberingId();
                // The numbering id starts at 1. A bulleted list keeps 1, a numbered list switches
                // to 2, and any other or missing list-type stays at 1.
                numId.Val = 1;

                if (paraObj.Attributes.ContainsKey("list-type"))
                {
                    if (paraObj.Attributes["list-type"] == "bulleted")
                    {
                        numId.Val = 1;
                    }

                    if (paraObj.Attributes["list-type"] == "numbered")
                    {
                        numId.Val = 2;
                    }
                }

                numProperties.Append(numId);
            }

            // Every key starting with "border" runs this block. Because border-bottom-color and
            // border-bottom-width both contain "bottom", the same side is rebuilt once per such
            // key, with identical values each time.
            foreach (string attName in paraObj.Attributes.Keys)
            {
                if (attName.StartsWith("border"))
                {
                    ParagraphBorders paraBorder = new ParagraphBorders();

                    bool found = false;
                    // A ParagraphBorders already in the properties is reused, so all sides share
                    // one element. The new one is appended only when none is found.
                    foreach (OpenXmlElement element in paraProperties)
                    {
                        if (element is ParagraphBorders)
                        {
                            paraBorder = element as ParagraphBorders;
                            found = true;
                        }
                    }

                    if (!found)
                    {
                        paraProperties.Append(paraBorder);
                    }

                    if (attName.Contains("bottom"))
                    {
                        // A side's color and width come from the first keys ending in that side's
                        // -color and -width suffixes, so both must exist for any side named in a
                        // border key.
                        string color = paraObj.Attributes[paraObj.Attributes.Keys.FirstOrDefault(attKey => attKey.EndsWith("bottom-color"))];
                        string width = paraObj.Attributes[paraObj.Attributes.Keys.FirstOrDefault(attKey => attKey.EndsWith("bottom-width"))];
                        // Border sizes are in eighths of a point, so each rounded width unit
                        // becomes half a point. Math.Round rounds halves to even: "1.5" gives 2
                        // and then 8 (1 pt), and "2.5" also gives 8. double.Parse follows the
                        // current culture.
                        int size = (4 * (int)Math.Round(double.Parse(width)));
                        paraBorder.BottomBorder = new BottomBorder
                        {
                            Color = color,
                            Size = new UInt32Value((uint)size),
                            Val = new EnumValue<BorderValues>(BorderValues.Single),
                            Space = 1U
                        };
                    }

                    // The other sides follow the same pattern. Matching is by substring, so a key
                    // names a side only if it contains that side's word.
                    if (attName.Contains("top"))
                    {
                        string color = paraObj.Attributes[paraObj.Attributes.Keys.FirstOrDefault(attKey => attKey.EndsWith("top-color"))];
                        string width = paraObj.Attributes[paraObj.Attributes.Keys.FirstOrDefault(attKey => attKey.EndsWith("top-width"))];
                        int size = (4 * (int)Math.Round(double.Parse(width)));
                        paraBorder.TopBorder = new TopBorder
                        {
                            Color = color,
                            Size = new UInt32Value((uint)size),
                            Val = new EnumValue<BorderValues>(BorderValues.Single),
                            Space = 1U
                        };
                    }

                    if (attName.Contains("left"))
                    {
                        string color = paraObj.Attributes[paraObj.Attributes.Keys.FirstOrDefault(attKey => attKey.EndsWith("left-color"))];
                        string width = paraObj.Attributes[paraObj.Attributes.Keys.FirstOrDefault(attKey => attKey.EndsWith("left-width"))];
                        int size = (4 * (int)Math.Round(double.Parse(width)));
                        paraBorder.LeftBorder = new LeftBorder
                        {
                            Color = color,
                            Size = new UInt32Value((uint)size),
                            Val = new EnumValue<BorderValues>(BorderValues.Single),
                            Space = 1U
                        };
                    }

                    if (attName.Contains("right"))
                    {
                        string color = paraObj.Attributes[paraObj.Attributes.Keys.FirstOrDefault(attKey => attKey.EndsWith("right-color"))];
                        string width = paraObj.Attributes[paraObj.Attributes.Keys.FirstOrDefault(attKey => attKey.EndsWith("right-width"))];

                        int size = (4 * (int)Math.Round(double.Parse(width)));
                        paraBorder.RightBorder = new RightBorder
                        {
                            Color = color,
                            Size = new UInt32Value((uint)size),
                            Val = new EnumValue<BorderValues>(BorderValues.Single),
                            Space = 1U
                        };
                    }
                }
            }


            //////////////////////////////////////////////////////////////////////////////////////
            // Set background as shading pattern.
            // This will affect (consecutive?) paragraph(s) having exactly the same background color.
            //////////////////////////////////////////////////////////////////////////////////////
            if (paraObj.Attributes.ContainsKey("background"))
            {
                // Shading is created only when absent, so shading on reused properties keeps its
                // other attributes and only Fill is overwritten.
                if (paraProperties.Shading == null)
                {
                    paraProperties.Shading = new Shading();
                }

                System.Drawing.Color fillColor = ColorHelper.ParseColorString(paraObj.Attributes["background"]);
                // The parsed color is written as an uppercase RGB hex string in the Fill
                // attribute.
                paraProperties.Shading.Fill = ColorHelper.GetGuaranteedRGBHexColorString(fillColor).ToUpper();

                // make sure all properties we have are there by default
                // without this one option the text may come out to be white - seems to depend on the app you use for reading/printing
                // meaning - if the paragraph shading value is missing - the text may appear invisible
                if (paraProperties.Shading.Val == null)
                {
                    paraProperties.Shading.Val = new EnumValue<ShadingPatternValues>();
                    paraProperties.Shading.Val.Value = ShadingPatternValues.Clear;
                }
            }


            //////////////////////////////////////////////////////////////////////////////////////
            // Process paragraph alignment attributes and add child element if applicable.
            //////////////////////////////////////////////////////////////////////////////////////
            if (paraObj.Attributes.ContainsKey("text-align"))
            {
                string value = paraObj.Attributes["text-align"];
                // If no branch matches, Val stays null and the element is not appended. An unknown
                // value such as "start" therefore leaves the paragraph's default alignment.
                Justification justification = new Justification();
                if (value == "left")
                {
                    justification.Val = JustificationValues.Left;
                }
                else if (value == "right")
                {
                    justification.Val = JustificationValues.Right;
                }
                else if (value == "center")
                {
                    justification.Val = JustificationValues.Center;
                }
                else if ((value == "both") || (value.StartsWith("justif")))
                {
                    justification.Val = JustificationValues.Both;
                }

                if (justification.Val != null)
                {
                    paraProperties.Append(justification);
                }
            }

            // append the paragraph properties to the paragraph
            // but only if they are new and not recurring
            if (!recurring)
            {
                // p has no children yet, so the properties become its first child, which the
                // schema requires. Runs are appended later, after them.
                p.Append(paraProperties);
            }

            return p;
        }

        /// <summary>
        /// Writes the break.
        /// </summary>
        /// <param name="parentParagraph">The parent paragraph.</param>
        internal override OpenXmlElement WriteBreak(OpenXmlElement parentParagraph)
        {
            // A break must sit inside a run, so it gets a run of its own at the end of the
            // paragraph. The run is returned, not the break.
            OpenXmlElement run = new Run();
            run.AppendChild(new Break());
            parentParagraph.Append(run);

            return run;
        }

        internal override void CloseParagraph(TextObject textObj, OpenXmlElement parentParagraph)
        {
            // The index is stored in a static field of DocumentExportContext, so it is shared
            // across instances and each call overwrites the previous value.
            DocumentExportContext.m_LastIndexTextObject = textObj.Parent.Children.IndexOf(textObj);
        }

        /// <summary>
        /// Creates objects necessary to emit a <see cref="TextObject">text object</see>.
        /// </summary>
        internal override OpenXmlElement Write(TextObject textObj, OpenXmlElement parent)
        {
            // This runs before the list-bullet check, so it still takes effect for bullet text
            // objects that return null.
            HandleLineBreak(textObj, parent);

            var newRun = new Run();

            if (textObj.Attributes.ContainsKey("list-bullet"))
            {
                // A bullet text object produces no run and yields null, so callers must accept a
                // null result. The paragraph's numbering properties supply the list marker
                // instead.
                if (textObj.Attributes["list-bullet"] == "true") { return null; }
            }

            // parent may be replaced by a new Hyperlink element, so the run appended next ends up
            // inside the link.
            HandleHyperlink(textObj, ref parent);

            parent.Append(newRun);

            // The run properties are appended before the text so they are the run's first child.
            // WriteProperties fills them later through the same reference. Only "subscript" and
            // "superscript" are recognised as vertAlign values.
            RunProperties runProperties = new RunProperties();
            if (textObj.Attributes.ContainsKey("vertAlign"))
            {
                string value = textObj.Attributes["vertAlign"];

                if (value == "subscript")
                {
                    runProperties.VerticalTextAlignment = new VerticalTextAlignment { Val = VerticalPositionValues.Subscript };
                }
                else if (value == "superscript")
                {
                    runProperties.VerticalTextAlignment = new VerticalTextAlignment { Val = VerticalPositionValues.Superscript };
                }
            }

            newRun.Append(runProperties);

            WriteProperties(textObj, runProperties);

            var newText = new Text();
            newText.Text = textObj.Text;
            newRun.Append(newText);
            // The Text element is returned, not the run.
            return newText;
        }


        /// <summary>
        /// Turns an href attribute into a Hyperlink element. It reads the link XML from
        /// m_Resources, registers a relationship, and hands the hyperlink back through the ref
        /// parameter. It returns early, leaving parent unchanged, when there is no href, the target
        /// is not external, or there is no val.
        /// </summary>
        private void HandleHyperlink(TextObject textObj, ref OpenXmlElement parent)
        {
            if (!(textObj.Attributes.ContainsKey("href"))) { return; }

            string hrefId = textObj.Attributes["href"];
            var resourceInstance = m_Resources[hrefId]; // fetch the hyperlink XML
            byte[] resourceBytes = resourceInstance.Bytes;
            XmlDocument resourceXml = new XmlDocument();
            // The first three bytes are skipped, the length of a UTF-8 byte order mark, so these
            // resources are expected to begin with one. The font resources below are decoded
            // whole.
            resourceXml.LoadXml(Encoding.UTF8.GetString(resourceBytes, 3, resourceBytes.Length - 3));

            XmlAttribute externalAttr = resourceXml.DocumentElement.Attributes["target"];
            // A missing target attribute counts as external. Any other target value means no link
            // is made and the run is written as plain text.
            if (externalAttr != null && externalAttr.Value != "external") { return; }

            XmlAttribute valAttr = resourceXml.DocumentElement.Attributes["val"];
            if (valAttr == null) { return; }

            string linkUrl = valAttr.Value;
            // Resource key "r5" becomes relationship id "hlink_r5". The same id goes to
            // AddHyperlinkRel and to Hyperlink.Id, so the element and its relationship match.
            string rId = string.Format("hlink_{0}", hrefId);
            AddHyperlinkRel(linkUrl, rId);

            var newHyperlink = new Hyperlink();
            newHyperlink.Id = rId;

            parent.Append(newHyperlink);

            parent = newHyperlink; // re-parent our run under the hyperlink.
        }

        /// <summary>
        /// Fills the given run properties from the text object's attributes: size, color,
        /// underline, right-to-left, bold and italic from a font resource, and background shading.
        /// Each attribute is handled independently, and an attribute that is absent leaves its
        /// property unset.
        /// </summary>
        private void WriteProperties(TextObject textObj, RunProperties runProperties)
        {
            if (textObj.Attributes.ContainsKey("font-size"))
            {
                double fontSize = double.Parse(textObj.Attributes["font-size"]);
                // x 2 for half pts
                // inches to pts

                double scaleFactor = 1;
                if (textObj.Attributes.ContainsKey("transform"))
                {
                    // The scale is the first comma-separated component of transform. Its absolute
                    // value is used, so a negative scale still enlarges, and zero falls back to 1;
                    // "0.5, 0, 0, 0.5" gives 0.5.
                    scaleFactor = Math.Abs(double.Parse(textObj.Attributes["transform"].Split(',')[0].Trim()));
                    if (scaleFactor == 0)
                    {
                        scaleFactor = 1;
                    }
                }

                // Word sizes are in half-points. font-size 16 with scale 1 gives ceil(16 × 2 × 3 /
                // 4) = 24, which is 12 pt; with scale 0.5 it gives 12, which is 6 pt.
                UInt32Value actualFontSizeSize = (uint)Math.Ceiling(scaleFactor * fontSize * 2 * 3 / 4);
                // Rounding cannot go below 2 half-points, so even tiny or scaled-down text gets at
                // least 1 pt.
                if ((uint)actualFontSizeSize < 2)
                {
                    actualFontSizeSize = 2;
                }

                runProperties.FontSize = new FontSize { Val = actualFontSizeSize.ToString() };
            }

            if (textObj.Attributes.ContainsKey("color"))
            {
                string colorString = textObj.Attributes["color"];
                System.Drawing.Color fontColor = ColorHelper.ParseColorString(colorString);
                string colorHex = ColorHelper.GetGuaranteedRGBHexColorString(fontColor).ToUpper();
                runProperties.Color = new DocumentFormat.OpenXml.Wordprocessing.Color { Val = new StringValue(colorHex) };
            }

            if (textObj.Attributes.ContainsKey("underline"))
            {
                // A value of true is written as a single underline, since Word only understands
                // the named underline values.
                string underlineValue = textObj.Attributes["underline"];
                UnderlineValues enumValue = new UnderlineValues();
                try
                {
                    // "True" keeps the initial enum value. Other values have their first letter
                    // capitalised and are parsed, so "double" becomes "Double". Any failure,
                    // including an empty string, an unknown name or lowercase "true", is swallowed
                    // and leaves the initial value.
                    if (underlineValue != System.Boolean.TrueString)
                    {
                        underlineValue = Char.ToUpper(underlineValue[0]) + underlineValue.Substring(1);
                        enumValue = (UnderlineValues)System.Enum.Parse(typeof(UnderlineValues), underlineValue);
                    }
                }
                catch (Exception)
                {
                }
                runProperties.Underline = new Underline { Val = new EnumValue<UnderlineValues> { Value = enumValue } };
            }

            if (textObj.Attributes.ContainsKey("bidi-index"))
            {
                // Only the presence of bidi-index matters; its value is ignored.
                runProperties.RightToLeftText = new RightToLeftText() { Val = OnOffValue.FromBoolean(true) };
            }

            // font holds a resource key; if no resource with that key exists, bold and italic are
            // left unset.
            if (textObj.Attributes.ContainsKey("font") && m_Resources.ContainsKey(textObj.Attributes["font"]))
            {
                byte[] resourceBytes = m_Resources[textObj.Attributes["font"]].Bytes;
                string resourceXmlString = Encoding.UTF8.GetString(resourceBytes);
                XmlDocument resourceXml = new XmlDocument();

                // The resource XML could be rooted in the fixed or flow namespace, so just use a XPath that wildcards the namespace
                XmlElement newRoot = resourceXml.CreateElement("root");
                resourceXml.AppendChild(newRoot);
                // InnerXml parses the resource as a fragment under the synthetic root. The union
                // XPath can then find font-resource as a child whether it sits in the fixed
                // namespace or in none.
                newRoot.InnerXml = resourceXmlString;
                XmlNamespaceManager resourceManager = new XmlNamespaceManager(new NameTable());
                resourceManager.AddNamespace("fixed", GlobalConstants.FixedDocumentNamespace);
                XmlNode resource = newRoot.SelectSingleNode("fixed:font-resource | font-resource", resourceManager);

                // The resource must carry font-weight and font-style attributes. Only the exact
                // values "bold" and "italic" set a property; any other value leaves it unset.
                string bold = resource.Attributes["font-weight"].Value;
                if (bold == "bold")
                {
                    runProperties.Bold = new Bold { Val = OnOffValue.FromBoolean(true) };
                }

                string fontStyle = resource.Attributes["font-style"].Value;
                if (fontStyle == "italic")
                {
                    runProperties.Italic = new Italic { Val = OnOffValue.FromBoolean(true) };
                }
            }


            //////////////////////////////////////////////////////////////////////////////////////
            // Set background as shading pattern.
            // This will affect (consecutive?) run(s) having exactly the same background color and font/size.
            //////////////////////////////////////////////////////////////////////////////////////
            if (textObj.Attributes.ContainsKey("background"))
            {
                string colorString = textObj.Attributes["background"];
                System.Drawing.Color fillColor = ColorHelper.ParseColorString(colorString);
                string colorHex = ColorHelper.GetGuaranteedRGBHexColorString(fillColor).ToUpper();
                // A new Shading is created every time, so Val is always set to Clear here. The
                // paragraph path instead keeps any existing value.
                runProperties.Shading = new Shading { Fill = colorHex };

                // make sure all properties we have are there by default
                // without this one option the text may come out to be white - seems to depend on the app you use for reading/printing
                // meaning - if the paragraph shading value is missing - the text may appear invisible
                runProperties.Shading.Val = new EnumValue<ShadingPatternValues>();
                runProperties.Shading.Val.Value = ShadingPatternValues.Clear;
            }
        }

        internal override OpenXmlElement AddPage()
        {
            // No page element is created for docx; the null result means pages are separated only
            // by the section breaks EndPage adds.
            return null;
        }

        /// <summary>
        /// Adds a section break after each page except between consecutive snippet pages. For pages
        /// 0–2 where 0 and 1 are snippets, page 0 gets no break, page 1 does because page 2 is not
        /// a snippet, and page 2 does because it is last.
        /// </summary>
        internal override void EndPage(Dictionary<int, SnippetInfo> pages, int currentPageIndex)
        {
            bool currentPageIsSnippet = pages[currentPageIndex].IsSnippet;
            bool nextPageIsSnippet = (pages.ContainsKey(currentPageIndex + 1) &&
                                      pages[currentPageIndex + 1].IsSnippet);
            // The last page is found by index equal to Count − 1, so the keys must run 0 to Count
            // − 1 with no gaps. This flag is passed on to AddSectionBreak.
            bool currentPageIsLastPageOfDocument = (currentPageIndex == pages.Count - 1);
            if (!(currentPageIsSnippet && nextPageIsSnippet && !currentPageIsLastPageOfDocument))
            {
                AddSectionBreak(currentPageIsLastPageOfDocument);
            }
        }

        #endregion
    }
}
