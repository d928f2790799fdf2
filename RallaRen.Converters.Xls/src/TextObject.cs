/*
 * A text box drawn on a sheet. Write first lets BinaryDrawingConverter build the box shape inside
 * the place-holder rectangle shifted by the delays, then takes the builder's shape properties. It
 * lays out the text of the attached TXO as a flow fragment and converts it to a fixed document
 * sized to the place holder. The result is one drawing element whose CDATA is the shape's fixed
 * part followed by a canvas holding the text. Parse only reads the anchor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using RallaRen.DocumentConversion;
using RallaRen.LayoutEngine;

namespace RallaRen
{
    internal class TextObject : DrawingObject
    {
        TXO m_txo;
        BinaryShapeProperties m_properties;

        public TextObject(OBJ obj)
            :
            base(obj)
        {
        }

        public override void Parse(XlsDocument xlsDocument, XlsSheet xlsSheet)
        {
            ShapeContainer shapeContainer = m_drawingRecord as ShapeContainer;
            if (shapeContainer == null) return;

            ClientTextBoxRecord child = shapeContainer.GetChild<ClientTextBoxRecord>();

            ExtractAnchor(xlsSheet, shapeContainer);
        }

        public override void Write(XmlWriter xmlWriter, XlsDocument xlsDocument, XlsSheet xlsSheet, double xDelay, double yDelay)
        {
            ShapeContainer shapeContainer = m_drawingRecord as ShapeContainer;

            //try to use anchors of drawing object
            if (m_anchor == null) return;

            PlaceHolder placeHolder = PlaceHolder.GetPlaceHolder(this);

            BinaryDrawingConverter builder = new BinaryDrawingConverter(GuestType.Excel);

            IShapeColor shapeColor = new XlsShapeColor();
            // All edges are shifted by the delays, so the anchor keeps the size of the place holder.
            IHostInfo hostInfo = new XlsHostInfo(new XlsShapeAnchor(placeHolder.X - (float)xDelay, placeHolder.Y - (float)yDelay,
                                                                    placeHolder.X - (float)xDelay + placeHolder.Width,
                                                                    placeHolder.Y - (float)yDelay + placeHolder.Height),
                                                                    shapeColor);

            // The shape is built here and converted by the next call, which receives no container
            // of its own.
            builder.BuildShape(shapeContainer, hostInfo);
            IShapeInfo shapeInfo;
            string fixedPart = builder.ConvertBinaryShapeToFixedPart(out shapeInfo);

            // TextAlign below, and the margins and stroke width in ConvertTextToFixedDocument,
            // come from these properties, so this assignment has to precede both.
            m_properties = builder.BinaryShapeProperties;

            MemoryStream textToFlowDocument = new MemoryStream();
            XmlWriterSettings sett = new XmlWriterSettings();
            sett.ConformanceLevel = ConformanceLevel.Fragment;
            XmlWriter tdWriter = XmlWriter.Create(textToFlowDocument, sett);
            tdWriter.WriteStartElement("para");
            tdWriter.WriteStartElement("canvas");
            tdWriter.WriteStartElement("container");
            // The alignment value's name is written in lower case, so a value named Center becomes
            // center.
            tdWriter.WriteAttributeString("align", m_properties.TextAlign.ToString().ToLower());
            tdWriter.WriteAttributeString("preventClipping", "true");
            tdWriter.WriteAttributeString("width", placeHolder.Width.ToString());
            tdWriter.WriteAttributeString("height", placeHolder.Height.ToString());

            // The fixed text is inserted raw inside the container, laid out on a page the size of
            // the place holder with a margin of 0.
            tdWriter.WriteRaw(ConvertTextToFixedDocument(xlsDocument, placeHolder.Width, placeHolder.Height, 0));                        

            tdWriter.WriteEndElement();
            tdWriter.WriteEndElement();
            tdWriter.WriteEndElement();
            tdWriter.Flush();
            textToFlowDocument.Seek(0, SeekOrigin.Begin);
            string canvasForText = new StreamReader(textToFlowDocument).ReadToEnd();

            xmlWriter.WriteStartElement("drawing");
            xmlWriter.WriteAttributeString("pos", "absolute");
            xmlWriter.WriteAttributeString("x", (placeHolder.X - xDelay).ToString());
            xmlWriter.WriteAttributeString("y", (placeHolder.Y - yDelay).ToString());
            // The centre is relative to the drawing: half its width and half its height.
            xmlWriter.WriteAttributeString("center-x", (placeHolder.Width / 2).ToString());
            xmlWriter.WriteAttributeString("center-y", (placeHolder.Height / 2).ToString());
            xmlWriter.WriteAttributeString("z-index", "1");
            // The shape output comes first, and the text canvas follows it in the same CDATA
            // block.
            xmlWriter.WriteCData(fixedPart + canvasForText);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Builds a section with one paragraph of runs from the TXO, then lays it out with
        /// FlowDocumentProcessor on a page of the given width, height and margin. The resulting
        /// fixed document is returned as a string, and fonts the processor reports as missing are
        /// added to the document.
        /// </summary>
        string ConvertTextToFixedDocument(XlsDocument xlsDocument, float width, float height, float margin)
        {
            Stream stm = new MemoryStream();
            Stream xpsStream = new MemoryStream();
            XmlWriterSettings sett = new XmlWriterSettings();
            sett.ConformanceLevel = ConformanceLevel.Fragment;

            XmlWriter xmlWriter = XmlWriter.Create(stm, sett);

            xmlWriter.WriteStartElement("section");
            xmlWriter.WriteStartElement("para");

            // Left and top margins add half the stroke width, so a margin of 5 with a stroke 2
            // wide gives 6; right and bottom use the plain margin.
            xmlWriter.WriteAttributeString("margin-left", (this.m_properties.TextMargin.Left + this.m_properties.StrokeInfo.Width / 2.0).ToString());
            xmlWriter.WriteAttributeString("margin-right", this.m_properties.TextMargin.Right.ToString());
            xmlWriter.WriteAttributeString("margin-top", (this.m_properties.TextMargin.Top + this.m_properties.StrokeInfo.Width / 2.0).ToString());
            xmlWriter.WriteAttributeString("margin-bottom", this.m_properties.TextMargin.Bottom.ToString());

            // Without a TXO the paragraph stays empty but is still laid out.
            if (this.m_txo != null)
            {
                Dictionary<string, ushort> textFontPair = this.m_txo.GetTextFontPair();

                // Runs come from dictionary keys, so two runs with identical text cannot both
                // appear; each key's value is its font index.
                foreach (string textRun in this.m_txo.GetTextFontPair().Keys)
                {
                    int fontIndex = textFontPair[textRun];

                    // Font index 4 is never used, so only indexes above 4 are shifted down by one.
                    if (fontIndex > 4)
                    {
                        // For example, index 5 becomes 4 while index 3 stays 3.
                        fontIndex--;
                    }

                    FONT textFont = xlsDocument.DocumentFontList[fontIndex];

                    xmlWriter.WriteStartElement("run");

                    // A run with a newline between a and b becomes text a, a line break, then text
                    // b, and each text element carries the run's font.
                    string[] textRunArray = textRun.Split(new char[] { '\n' });

                    for (int i = 0; i < textRunArray.Length; ++i)
                    {
                        if (i != 0)
                        {
                            xmlWriter.WriteStartElement("break");
                            xmlWriter.WriteAttributeString("type", "line");
                            xmlWriter.WriteEndElement();
                        }

                        xmlWriter.WriteStartElement("text");
                        // xml:space preserve keeps the leading and trailing spaces of each piece.
                        xmlWriter.WriteAttributeString("xml", "space", "", "preserve");
                        FontConverter.WriteFont(textFont, xmlWriter, xlsDocument);
                        xmlWriter.WriteString(textRunArray[i]);
                        xmlWriter.WriteEndElement();
                    }

                    xmlWriter.WriteEndElement();
                }
            }

            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.Flush();

            stm.Seek(0, SeekOrigin.Begin);

            string strFlowDocument = new StreamReader(stm).ReadToEnd();

            // ReadToEnd moved the position to the end, so the stream is rewound again before the
            // processor reads it.
            stm.Seek(0, SeekOrigin.Begin);

            List<string> missingFonts;

            FlowDocumentProcessor processor = new FlowDocumentProcessor() { SettingsScope = null };
            processor.ConvertFragment2FixedDocument(stm, xpsStream,
            new RallaRen.LayoutEngine.PageDefinition(width, height, margin), FlowDocumentProcessor.PredefinedProcessingOptions.SpreadSheet, out missingFonts,true);

            foreach (string fontStr in missingFonts)
            {
                xlsDocument.AddFont(fontStr);
            }

            // The output stream is rewound so its full content is returned.
            xpsStream.Seek(0, SeekOrigin.Begin);

            string strFixedDoc = new StreamReader(xpsStream).ReadToEnd();

            return strFixedDoc;
        }

        public TXO SetTxo
        {
            set { m_txo = value; }
        }
    }
}
