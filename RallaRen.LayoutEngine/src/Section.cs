/*
 * Lays out a document section. It first updates the page definition and builds the section's
 * headers and footers, then processes each child element in order. Each header or footer is laid
 * out in advance on a separate builder writing to memory. The resulting XML fragment is stored
 * with its height, and any font it used is added to the main document's resources. Drawings in
 * that fragment get their z-index moved into a very negative range. A second entry point lays out
 * spreadsheet sections using margins taken from the sheet.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using RallaRen.DocumentConversion;
using RallaRen.LayoutEngine.Algorithms;
using RallaRen.LayoutEngine.Objects;
using RallaRen.PreviewGen.Common;

namespace RallaRen.LayoutEngine
{
    class Section : XmlObject
    {
        /// <summary>
        /// The six property names scanned for header and footer resource keys.
        /// </summary>
        static readonly string[] m_PropertyNames =
        {
            "header-first",
            "header-default",
            "header-even",
            "footer-first",
            "footer-default",
            "footer-even"
        };

        public override void Process(XmlObjectIterator iter, FixedDocumentBuilder builder)
        {
            // create header resources
            builder.UpdatePageDefinition(Properties);
            // Runs before BeginElement, so the header and footer content is ready before the
            // section starts.
            UpdateHeaderAndFooterHandlers(builder);

            builder.BeginElement(this);
            // Records where the section begins so page numbering in headers and footers can count
            // from this page.
            builder.HeaderHandler.SectionStartPageNumber = builder.FooterHandler.SectionStartPageNumber = builder.CurrentPageNumber;
            if (iter != null && iter.MoveToFirstChild())
            {
                XmlObject child = iter.GetCurrent(false);
                child.Parent = this;
                child.Process(iter, builder);

                while (iter.MoveToNextElement())
                {
                    XmlObject step = iter.GetCurrent(false);
                    step.Parent = this;
                    step.Process(iter, builder);
                }
            }
            builder.EndElement(this, false);
        }


        /// <summary>
        /// Spreadsheet entry point; a missing sheet or FirstRowUsed of -1 produces no output at
        /// all.
        /// </summary>
        public override void Process(XmlObjectIterator iter, FixedDocumentBuilder builder, SpreadSheetInfo spreadSheetInfo)
        {
            if (spreadSheetInfo == null)
                return;

            if (spreadSheetInfo.FirstRowUsed == -1)
                return;
            // The sheet's margins overwrite the builder's current page definition before the
            // section starts.
            builder.PageDefintion.MarginLeft = spreadSheetInfo.MarginLeft;
            builder.PageDefintion.MarginRight = spreadSheetInfo.MarginRight;
            builder.PageDefintion.MarginTop = spreadSheetInfo.MarginTop;
            builder.PageDefintion.MarginBottom = spreadSheetInfo.MarginBottom;
            builder.BeginElement(this);
            if (iter != null && iter.MoveToFirstChild())
            {
                XmlObject child = iter.GetCurrent(false);
                child.Parent = this;
                // Only the first table gets the sheet's own first row and column; each later table
                // starts from row 0 and column 0.
                if (child.GetType() == typeof(Table))
                    child.Process(iter, builder, spreadSheetInfo);
                else                
                    child.Process(iter, builder);
                while (iter.MoveToNextElement())
                {
                    
                    XmlObject step = iter.GetCurrent(false);
                    step.Parent = this;
                    if (step.GetType() == typeof(Table))
                    {
                        spreadSheetInfo.FirstRowUsed = 0;
                        spreadSheetInfo.FirstColUsed = 0;
                        step.Process(iter, builder, spreadSheetInfo);
                    }
                    else
                    {
                        step.Process(iter, builder);
                    }
                    
                }
            }
            builder.EndElement(this, false);
        }

        /**
         * Reads the header/footer keys from the section properties and adds them to the document builder.
         * **/
        void UpdateHeaderAndFooterHandlers(FixedDocumentBuilder builder)
        {
            // Names with empty or missing keys are skipped, leaving any handler set by an earlier
            // section in place.
            foreach (var propName in m_PropertyNames)
            {
                var key = this.Properties.GetProperty(propName);
                if (string.IsNullOrEmpty(key))
                    continue;

                // Headers use "margin-header-top" and footers use "margin-footer-bottom"; a
                // missing margin reads as 0.
                switch (propName)
                {
                    case "header-first":
                        builder.HeaderHandler.First = CreateHeaderOrFooterData(HeaderFooterType.First, key, this.Properties.GetPropertyAsSingle("margin-header-top"), builder);
                        break;
                    case "header-default":
                        builder.HeaderHandler.Default = CreateHeaderOrFooterData(HeaderFooterType.Default, key, this.Properties.GetPropertyAsSingle("margin-header-top"), builder);
                        break;
                    case "header-even":
                        builder.HeaderHandler.Even = CreateHeaderOrFooterData(HeaderFooterType.Even, key, this.Properties.GetPropertyAsSingle("margin-header-top"), builder);
                        break;
                    case "footer-first":
                        builder.FooterHandler.First = CreateHeaderOrFooterData(HeaderFooterType.First, key, this.Properties.GetPropertyAsSingle("margin-footer-bottom"), builder);
                        break;
                    case "footer-default":
                        builder.FooterHandler.Default = CreateHeaderOrFooterData(HeaderFooterType.Default, key, this.Properties.GetPropertyAsSingle("margin-footer-bottom"), builder);
                        break;
                    case "footer-even":
                        builder.FooterHandler.Even = CreateHeaderOrFooterData(HeaderFooterType.Even, key, this.Properties.GetPropertyAsSingle("margin-footer-bottom"), builder);
                        break;
                }
            }

            // Both flags are read on every section, so a section without them turns the behaviour
            // off again.
            builder.HeaderHandler.EnableTitlePageBehavior = builder.FooterHandler.EnableTitlePageBehavior =
                this.Properties.GetPropertyAsBoolean("title-page-behavior");

            builder.HeaderHandler.EnableEvenOddPagesBehavior = builder.FooterHandler.EnableEvenOddPagesBehavior =
                this.Properties.GetPropertyAsBoolean("even-odd-pages-behavior");
        }

        /// <summary>
        /// First throws InvalidOperationException when no resource has the key. A result taller
        /// than the page is replaced by null, so that header or footer slot is cleared.
        /// </summary>
        private HeaderFooterData CreateHeaderOrFooterData(HeaderFooterType type, string key, float margin, FixedDocumentBuilder builder)
        {
            var headerFooterResource = builder.Resources.Children.Where(x => x is HeaderFooterResource).Cast<HeaderFooterResource>().First(x => x.Key == key);
            var result = new HeaderFooterData();
            result.Type = type;
            result.Margin = margin;
            ProcessHeaderOrFooter(headerFooterResource, result, builder);

            if (result.ProcessedContentHeight > builder.PageHeight)
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Lays out the resource on its own builder with table positioning on and the XML
        /// declaration off, so the output is a fragment. The builder starts from the current page
        /// definition and a shallow copy of the global settings.
        /// </summary>
        private void ProcessHeaderOrFooter(HeaderFooterResource headerFooterResource, HeaderFooterData result, FixedDocumentBuilder builder)
        {
            using (var ms = new MemoryStream())
            {
                var writerSettings = new XmlWriterSettings();
                writerSettings.OmitXmlDeclaration = true;
                writerSettings.ConformanceLevel = ConformanceLevel.Fragment;
                var processingOptions = builder.ProcessingOptions;
                processingOptions.EnableTablePositioning = true;
                using (var hfBuilder = new FixedDocumentBuilder(ms, builder.GetCurrentPageDefinition(), true, processingOptions, writerSettings, false, new ListNumberingAlgorithm(), OutputType.Stream, SettingsScope.Manager.GlobalSettings.ShallowClone()))
                {
                    hfBuilder.Resources = new Resources();
                    /**
                     * Don't add headers or footers to the iterating list. 
                     * Headers can have headers inside them, and this causes
                     * an infinite loop for the processor.
                     * */
                    foreach (var child in builder.Resources.Children.Where(x => !(x is HeaderFooterResource)))
                    {
                        hfBuilder.Resources.AddChild(child);
                    }

                    // The content is wrapped in one root element so several top-level elements
                    // parse as one document.
                    using (var headerContentXml = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("<header-footer-resource>" + headerFooterResource.Content + "</header-footer-resource>")))
                    {
                        var xmlIter = new XmlObjectIterator(headerContentXml);
                        XmlObject main = xmlIter.GetCurrent(false);
                        // Header and footer content is laid out with a very low default z-index.
                        processingOptions.DefaultZIndex = Int64.MinValue / 2;
                        if (xmlIter.MoveToFirstChild())
                        {
                            do
                            {
                                XmlObject child = xmlIter.GetCurrent(false);
                                child.Parent = main;
                                child.Process(xmlIter, hfBuilder);
                                // Stops at the first element that pushes the content past the page
                                // height. Only the height is recorded and ProcessedContent stays
                                // unset, which leads CreateHeaderOrFooterData to return null.
                                if (builder.PageHeight < hfBuilder.ContentHeight)
                                {
                                    result.ProcessedContentHeight = hfBuilder.ContentHeight;
                                    return;
                                }
                            } while (xmlIter.MoveToNextElement());
                        }
                    }

                    hfBuilder.Finish();
                    result.ProcessedContentHeight = hfBuilder.ContentHeight;
                    if (result.ProcessedContentHeight > builder.PageHeight)
                    {
                        return;
                    }

                    // Fonts used only in the header or footer are added to the main resources so
                    // the final output declares them.
                    var currentFontKeys = builder.GetFontKeys();
                    var processedHeadersFontKeys = hfBuilder.GetFontKeys();
                    foreach (var processedFontKey in processedHeadersFontKeys)
                    {
                        if (!currentFontKeys.Contains(processedFontKey))
                        {
                            FontResource element = new FontResource(processedFontKey);
                            element.Parent = builder.Resources;
                            builder.Resources.AddChild(element);
                        }
                    }
                };

                // Rewinds the memory stream so the whole written fragment is read back.
                ms.Seek(0, SeekOrigin.Begin);

                using (System.IO.StreamReader sr = new System.IO.StreamReader(ms))
                {
                    result.ProcessedContent = sr.ReadToEnd();
                    result.ProcessedContent = AddZIndexToDrawings(result.ProcessedContent);
                }
            }
        }

        /// <summary>
        /// Maps the z-index of each drawing into the low range reserved for header and footer content.
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        string AddZIndexToDrawings(string content)
        {
            // The fragment is wrapped so it parses as one document; a null XmlResolver stops
            // external entities from being fetched.
            var xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.InnerXml = "<header-footer-resource>" + content + "</header-footer-resource>";
            foreach (XmlElement obj in xmlDoc.DocumentElement.GetElementsByTagName("drawing"))
            {
                var zIndexStr = obj.GetAttribute("z-index");
                // A drawing with no z-index gets Int64.MinValue.
                if (zIndexStr == "")
                    obj.SetAttribute("z-index", (Int64.MinValue).ToString());
                else
                {
                    long zIndexValue;
                    // Unparseable text leaves 0 and so follows the zero branch.
                    long.TryParse(zIndexStr, out zIndexValue);
                    if (zIndexValue == 0)
                    {
                        obj.SetAttribute("z-index", (-2305843009213693952).ToString());
                    }
                    if (zIndexValue < 0)
                    {
                        // Example: z-index -16 gives -8070450532247928832 - (-2), which is
                        // -8070450532247928830.
                        Int64 zIndex = (-8070450532247928832 - (zIndexValue / 8));
                        obj.SetAttribute("z-index", (zIndex).ToString());
                    }
                    if (zIndexValue > 0)
                    {
                        // Example: z-index 10 gives (Int64.MinValue + 5) / 4, which truncates to
                        // -2305843009213693950.
                        Int64 zIndex = (Int64.MinValue + (zIndexValue / 2)) / 4;
                        obj.SetAttribute("z-index", (zIndex).ToString());
                    }
                }
            }
            // Removes the wrapper tags again so the caller gets back a fragment.
            return xmlDoc.InnerXml.Replace("</header-footer-resource>", "").Replace("<header-footer-resource>", "");
        }
    }
}
