using System.IO;
using RallaRen.LayoutEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RallaRen.DocumentConversion;
using System.Xml;
using System.Security.Cryptography;
#if ASPOSE_SLIDES // Aspose.Slides (paid) renders fallback frames; it is not in this build.
using Aspose.Slides;
#endif

namespace RallaRen
{

    internal class PptxResourceHandler : IPptxResourcesHandler, IDocumentResourceHandler
    {
        private Dictionary<string, string> m_pictures;
        private Dictionary<string, string> m_uriMap;
        private List<string> m_fontKeys = new List<string>();
        private List<string> m_hyperlinks;
        private SmartArtFallback m_SmartArtFallback;
        private Dictionary<int, List<string>> m_FallbackProcessingGraphics = new Dictionary<int, List<string>>();

        public PptxResourceHandler(SmartArtFallback smartArtFallback)
        {
            m_pictures = new Dictionary<string, string>(10);
            m_uriMap = new Dictionary<string, string>(10);
            m_hyperlinks = new List<string>();
            m_SmartArtFallback = smartArtFallback;
        }

        public string AddPicture(string xml)
        {
            // Pictures are keyed by the SHA-1 hash of their content in Base64, so identical
            // content is stored once.
            string hash = HashString(xml);
            if (!m_pictures.ContainsKey(hash))
            {
                m_pictures.Add(hash, xml);
            }
            return hash;
        }

        public static string HashString(string source)
        {
            SHA1CryptoServiceProvider sha = new SHA1CryptoServiceProvider();
            byte[] bytes = Encoding.UTF8.GetBytes(source);
            return Convert.ToBase64String(sha.ComputeHash(bytes));
        }

        public void Write(XmlWriter xmlWriter)
        {
            WriteImageResources(xmlWriter);
            WriteFontResources(xmlWriter);
            WriteHyprelinkResources(xmlWriter);
        }

        void WriteImageResources(XmlWriter xmlWriter)
        {
            foreach (var v in m_pictures)
            {
                xmlWriter.WriteStartElement("image-resource");
                xmlWriter.WriteAttributeString("key", v.Key);
                xmlWriter.WriteAttributeString("src", v.Value);
                xmlWriter.WriteEndElement();
            }
        }

        public void AddFallbackProcessingGraphics(Stream inStm, string fileName)
        {
            // The input stream is reopened from the start with Aspose.Slides only when at least
            // one frame was registered for fallback.
            if (m_FallbackProcessingGraphics.Count == 0)
            {
                return;
            }
#if ASPOSE_SLIDES
            inStm.Seek(0, SeekOrigin.Begin);
            
            using (Aspose.Slides.Presentation presentation = new Aspose.Slides.Presentation(inStm))
            {
                foreach (int slideNo in m_FallbackProcessingGraphics.Keys)
                {
                    List<string> graphicFrameNames = m_FallbackProcessingGraphics[slideNo];
                    // Slide numbers are 1-based, as counted by the presentation converter.
                    IBaseSlide slide = presentation.Slides[slideNo - 1];
                    foreach (IShape shape in slide.Shapes)
                    {
                        // Frames are matched by shape name, so every shape on the slide with a
                        // registered name is rendered.
                        if (graphicFrameNames.Contains(shape.Name))
                        {
                            IImage shapeImage = shape.GetImage();
                            using (MemoryStream stream = new MemoryStream())
                            {
                                shapeImage.Save(stream, Aspose.Slides.ImageFormat.Png);
                                stream.Flush();
                                // Dictionary.Add throws if two shapes on the slide share a name
                                // and both match, because they produce the same key.
                                m_pictures.Add(OOXmlUtil.MakeGraphicFrameKey(slideNo, shape.Name), Convert.ToBase64String(stream.ToArray()));
                            }
                        }
                    }
                }
            }
#endif

        }
        public void WriteFontResources(XmlWriter xmlWriter)
        {
            foreach (string fontKey in m_fontKeys)
            {
                ResourcesUtil.WriteFontReasourceFromKey(fontKey, xmlWriter);
            }
        }

        public void WriteHyprelinkResources(XmlWriter xmlWriter)
        {
            foreach (string hyperlinkKey in m_hyperlinks)
            {
                ResourcesUtil.WriteHyperlinkFromString(hyperlinkKey, xmlWriter);
            }
        }

        /// <summary>
        /// The first hash recorded for a URI wins; later pictures with the same URI do not replace
        /// it.
        /// </summary>
        public string AddPicture(string xml, string uri)
        {
            string hash = AddPicture(xml);
            if (!m_uriMap.ContainsKey(uri))
            {
                m_uriMap[uri] = hash;
            }
            return hash;
        }

        /// <summary>
        /// Returns an empty string for an unknown URI.
        /// </summary>
        public string GetImgReference(string uri)
        {
            if (m_uriMap.ContainsKey(uri))
            {
                return m_uriMap[uri];
            }
            return string.Empty;
        }

        /// <summary>
        /// Fonts and hyperlinks keep first-insertion order without duplicates, and are written in
        /// that order.
        /// </summary>
        public void AddFont(string key)
        {
            if (!m_fontKeys.Contains(key))
            {
                m_fontKeys.Add(key);
            }
        }

        public void AddHyperlink(string hyperlinkKey)
        {
            if (!m_hyperlinks.Contains(hyperlinkKey))
            {
                m_hyperlinks.Add(hyperlinkKey);
            }
        }

        public void AddFallbackProcessing(int slideNo, string graphicFrameName)
        {
            if (!m_FallbackProcessingGraphics.ContainsKey(slideNo))
            {
                m_FallbackProcessingGraphics.Add(slideNo, new List<string>());
            }
            m_FallbackProcessingGraphics[slideNo].Add(graphicFrameName);
        }

        public SmartArtFallback SmartArtFallback
        {
            get { return m_SmartArtFallback; }
        }
    }
}
