/*
 * Reads a WordArt shape's anchor, text and font name from its property records and writes the text
 * as a laid-out block positioned at its placeholder. Parse decodes the two complex string
 * properties into strings. Write splits the text into lines, turns each line into a paragraph in
 * an in-memory section fragment, and lets the flow document processor lay it out on a page the
 * size of the placeholder. The result is then embedded raw.
 */
using System.Xml;
using System.IO;
using System;
using System.Collections.Generic;
using RallaRen.DocumentConversion;
using RallaRen.LayoutEngine;

namespace RallaRen
{
    internal class PptWordArtObject : DrawingObject
    {
        private PptObjectAnchor m_anchor;
        private ShapeContainer m_shapeContainer;
        private string m_text = string.Empty;
        private string m_fontName = string.Empty;

        public PptWordArtObject(ShapeContainer shapeContainer)
        {
            m_shapeContainer = shapeContainer;
        }

        public override void Parse()
        {
            ClientAnchorRecord clientAnchor = m_shapeContainer.GetChild<ClientAnchorRecord>();
            ChildAnchorRecord childAnchor = m_shapeContainer.GetChild<ChildAnchorRecord>();

            // Without an anchor record, Parse stops early, so the text and font name stay empty.
            if (clientAnchor == null && childAnchor == null)
            {
                return;
            }

            if (clientAnchor != null)
            {
                m_anchor = new PptObjectAnchor(clientAnchor);
            }

            // A child anchor overrides a client anchor.
            if (childAnchor != null)
            {
                m_anchor = new PptObjectAnchor(childAnchor);
            }

            foreach (ShapeProperties shapeProperties in m_shapeContainer.GetChildren<ShapeProperties>())
            {
                foreach (ShapeProperty property in shapeProperties.Properties)
                {
                    switch (property.pid)
                    {
                        case ShapePropertyId.gtextUNICODE:
                            {
                                // Each pair of bytes becomes one UTF-16 character through
                                // BitConverter, in the machine's byte order. The loop stops two
                                // bytes short of the declared length op and never reads past the
                                // array. For example, op 8 with enough bytes reads offsets 0, 2
                                // and 4, giving three characters.
                                if (property.fBid && property.fComplex)
                                {
                                    for (int i = 0; i < property.op - 2 && property.opComplex != null && i + 1 < property.opComplex.Length; i += 2)
                                    {
                                        byte[] values = new byte[2];
                                        values[0] = property.opComplex[i];
                                        values[1] = property.opComplex[i + 1];
                                        m_text += System.BitConverter.ToChar(values, 0).ToString();
                                    }
                                }
                            }
                            break;
                        case ShapePropertyId.gtextFont:
                            {
                                // The font name is decoded the same way as the text.
                                if (property.fBid && property.fComplex)
                                {
                                    for (int i = 0; i < property.op - 2 && property.opComplex != null && i + 1 < property.opComplex.Length; i += 2)
                                    {
                                        byte[] values = new byte[2];
                                        values[0] = property.opComplex[i];
                                        values[1] = property.opComplex[i + 1];
                                        m_fontName += System.BitConverter.ToChar(values, 0).ToString();
                                    }
                                }
                            }
                            break;
                    }
                }
            }
        }

        public override void Write(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("para");
            xmlWriter.WriteStartElement("canvas");
            xmlWriter.WriteStartElement("container");

            PlaceHolder placeHolder = PlaceHolder.GetPlaceHolder(this);
            // The coordinates come from the placeholder and are converted with the current
            // culture.
            xmlWriter.WriteAttributeString("x", Convert.ToString(placeHolder.X));
            xmlWriter.WriteAttributeString("y", Convert.ToString(placeHolder.Y));

            // Vertical tab characters become carriage returns, so ReadLine below treats them as
            // line breaks.
            m_text = m_text.Replace((char)0xb, '\r');

            System.IO.Stream fragmentStream = new System.IO.MemoryStream();
            System.IO.Stream fixedStream = new System.IO.MemoryStream();
            XmlWriter fragmentWriter = XmlWriter.Create(fragmentStream);
            StringReader stringReader = new StringReader(m_text);
            fragmentWriter.WriteStartElement("section");
            // Each line becomes its own para element. The text element is written raw so that
            // xml:space preserve keeps spaces, while the line itself is escaped by WriteString.
            while (stringReader.Peek() != -1)
            {
                string line = stringReader.ReadLine();
                fragmentWriter.WriteStartElement("para");
                fragmentWriter.WriteRaw("<text xml:space=\"preserve\">");
                fragmentWriter.WriteString(line);
                fragmentWriter.WriteRaw("</text>");
                fragmentWriter.WriteEndElement();
            }
          
            fragmentWriter.WriteEndElement();
            fragmentWriter.Flush();
            fragmentStream.Seek(0, SeekOrigin.Begin);
            FlowDocumentProcessor flowDocumentProcessor = new FlowDocumentProcessor();
            // Unlike the text box, no settings scope is given to the processor.
            flowDocumentProcessor.SettingsScope = null;
            List<string> fontFaceNameList;
            flowDocumentProcessor.ConvertFragment2FixedDocument(fragmentStream, fixedStream, new PageDefinition(placeHolder.Width, placeHolder.Height, 0), FlowDocumentProcessor.PredefinedProcessingOptions.Fixed, out fontFaceNameList, true);
            PptDocument pptDocument = GetParent<PptDocument>();
            foreach (string fontFaceName in fontFaceNameList)
            {
                pptDocument.PptResources.AddFontResource(new FontResource(fontFaceName));
            }
            fixedStream.Seek(0, SeekOrigin.Begin);
            StreamReader streamReader = new StreamReader(fixedStream);
            string text = streamReader.ReadToEnd();
            // The laid-out markup is written raw even when it is empty.
            xmlWriter.WriteRaw(text);
           
            // Closes container, canvas and para in that order.
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }

        public override PptObjectAnchor Anchor
        {
            get { return m_anchor; }
            set { m_anchor = value; }
        }

        private string ExtractTextFromWordArt()
        {
            return string.Empty;
        }

        public string Text
        {
            get { return m_text; }
        }
    }
}
