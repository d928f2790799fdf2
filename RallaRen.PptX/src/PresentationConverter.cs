/*
 * Drives conversion of a whole presentation, taking the first colour map found on a slide master
 * for its content handler. Convert does nothing; all work happens in Write. Write emits the
 * document root, then builds, converts and writes one slide converter at a time. It then appends
 * default fonts, any SmartArt fallback images and the collected pictures, fonts and hyperlinks.
 * The slide number advances for each slide, so fields can read it while their slide is written.
 */
using System;
using System.Linq;
using System.Text;

using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using Ap = DocumentFormat.OpenXml.ExtendedProperties;
using DocumentFormat.OpenXml;
using System.Xml;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Packaging;

namespace RallaRen
{
    using DocumentConversion;
    using RallaRen.DocumentConversion;
    using LayoutEngine;
    using System.IO;

    internal class PresentationConverter : PptXObjectConverter
    {
        private DocumentFormat.OpenXml.Presentation.Presentation m_presentation;
        private PropertiesTranslator m_propertiesTranslator;
        private SlideSize m_slideSize;
        public TableStylesPart TableStylePart;
        private int m_crtSlideNumber = 0;
        private Stream m_InputStream;
        private string m_FileName;
        
        public PresentationConverter(DocumentFormat.OpenXml.Presentation.Presentation element, Stream inputStream, string fileName, SmartArtFallback smartArtFallback)
            : base(element, null)
        {
            // The stream and file name are kept for the fallback renderer, which re-reads the
            // input after the slides are written.
            m_InputStream = inputStream;
            m_FileName = fileName;
            if (element.GetType() != typeof(DocumentFormat.OpenXml.Presentation.Presentation))
            {
                m_valid = false;
                return;
            }

            m_presentation = element;
            ColorMap m_pptxColorMap = null;
            // Slide masters are searched in order and the first one with a colour map supplies it;
            // when none has one, the handler gets a null colour map.
            foreach (SlideMasterPart slideMasterPart in m_presentation.PresentationPart.SlideMasterParts)
            {
                m_pptxColorMap = OpenXmlUtil.GetFirstElementFromEnum<ColorMap>(slideMasterPart.SlideMaster.Descendants<ColorMap>());
                if (m_pptxColorMap != null)
                {
                    break;
                }
            }

            m_pptxContentHandler = new PptXContentHandler(m_presentation.PresentationPart.ThemePart, null, m_pptxColorMap, this, smartArtFallback);
            m_propertiesTranslator = new PropertiesTranslator(this);
          }

        public override void Convert()
        {
        }

        public override void Write(XmlWriter xmlWriter)
        {
            if (!m_valid)
            {
                return;
            }

            xmlWriter.WriteStartDocument(true);
            xmlWriter.WriteStartElement("document", GlobalConstants.FixedDocumentNamespace);

            WriteSlides(xmlWriter);

            xmlWriter.WriteStartElement("resources");
            xmlWriter.WriteRaw(ResourcesUtil.DEFAULT_FONT_RESOURCES);
            PptxResourceHandler resources = (PptxResourceHandler)this.m_pptxContentHandler.ResourcesHandler;
            // Fallback images are added before resources.Write so that they are emitted with the
            // other pictures. Any exception here is reported and the document is still completed.
            if (resources.SmartArtFallback != SmartArtFallback.Never)
            {
                try
                {
                    resources.AddFallbackProcessingGraphics(m_InputStream, m_FileName);
                }
                catch (Exception ex)
                {
                    ErrorHandler.ReportError(new UnexpectedErrorException("SmartArt fallback rendering", ex));
                }
            }
            resources.Write(xmlWriter);
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndDocument();
            xmlWriter.Flush();
        }

        private void WriteSlides(XmlWriter xmlWriter)
        {
            m_slideSize = m_presentation.SlideSize;
            // Each slide id is resolved to its slide part by comparing relationship ids against
            // every part of the presentation part.
            foreach (OpenXmlElement slideId in m_presentation.SlideIdList)
            {
                DocumentFormat.OpenXml.Presentation.SlideId slideIdDataType = (DocumentFormat.OpenXml.Presentation.SlideId)slideId;
                foreach (IdPartPair part in m_presentation.PresentationPart.Parts)
                {
                    if (part.RelationshipId.Equals(slideIdDataType.RelationshipId))
                    {
                        OpenXmlPart slidePart = part.OpenXmlPart;
                        SlideConverter slideCvt = new SlideConverter(((SlidePart)slidePart).Slide, this);
                        slideCvt.Parent = this;
                        AddChildren(slideCvt);
                    }
                }

                // m_children holds only the current slide's converter here, because the list is
                // emptied after each pass. Slides are therefore converted, written and discarded
                // one at a time rather than all held at once.
                foreach (PptXObjectConverter convertor in m_children)
                {
                    // The number is raised before converting, so the first slide sees 1 and
                    // SlideNumber reads 0 only before any slide starts.
                    NextPage();
                    SlideConverter slideConvertor = convertor as SlideConverter;
                    
                    // When the slide's layout overrides the colour map, the presentation handler
                    // is rebuilt with the override, and its colour map is copied onto the slide's
                    // own scheme-colour handler.
                    if (SetLayoutColorMapping(slideConvertor))
                    {
                        SchemeColorHandler presentationContentHandler = (SchemeColorHandler)this.m_pptxContentHandler.SchemeColorHandler;
                        SchemeColorHandler slidePartContentHandler = (SchemeColorHandler)slideConvertor.ContentHandler.SchemeColorHandler;
                        slidePartContentHandler.ColorMap = presentationContentHandler.ColorMap;
                    }
                    
                    if (TableStylePart != null)
                    {
                        slideConvertor.AnnotateObjectToSlide(TableStylePart);
                    }

                    convertor.Convert();
                    convertor.Write(xmlWriter);
                    slideConvertor.DiscardSlide();
                }
                m_children.RemoveRange(0, m_children.Count);
            }
        }

        private void NextPage()
        {
            ++m_crtSlideNumber;
        }

        public int SlideNumber
        {
            get { return m_crtSlideNumber; }
        }
        private bool SetLayoutColorMapping(SlideConverter slideConverter)
        {
            // A layout without a colour-map override yields null through the null-conditional
            // chain, and the handler is left unchanged.
            DocumentFormat.OpenXml.Drawing.OverrideColorMapping overrideColorMapping = slideConverter.Slide.SlidePart.SlideLayoutPart.SlideLayout.ColorMapOverride?.OverrideColorMapping;
            if (overrideColorMapping != null)
            {
                PptxResourceHandler presentationResourcesHandler = (PptxResourceHandler)this.m_pptxContentHandler.ResourcesHandler;
                // The rebuilt handler reuses the existing resources handler, so the pictures,
                // fonts and hyperlinks gathered so far carry over.
                m_pptxContentHandler = new PptXContentHandler(m_presentation.PresentationPart.ThemePart, presentationResourcesHandler, overrideColorMapping, this, presentationResourcesHandler.SmartArtFallback);
                return true;
            }
            return false;
        }
        
        public IHostDocumentContentHandler IHostDocumentContentHandler
        {
            get { return m_pptxContentHandler; }
        }

        public PropertiesTranslator PropertiesTranslator
        {
            get { return m_propertiesTranslator; }
        }

        public SlideSize SlideSize
        {
            get { return m_slideSize; }
        }

        public DocumentFormat.OpenXml.Presentation.Presentation Presentation
        {
            get { return m_presentation; }
        }
    }
}
