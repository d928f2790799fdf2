/*
 * Renders a paragraph into fixed-layout markup of a given size for use as a shape's content. The
 * paragraph's attributes and text runs are first written as a flow fragment, which a
 * FlowDocumentProcessor lays out on a page of the shape's width and height. The resulting fixed
 * markup is then wrapped in para, canvas and container elements and returned as a string, while
 * font resource keys from the runs and from the layout are merged into the caller's list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RallaRen.DocumentConversion;
using RallaRen.LayoutEngine;
using RallaRen.PreviewGen.Common;
using System.Xml;

namespace RallaRen.Objects
{
    class ParagraphObj : BaseObj
    {
        /// <summary>
        /// Runs written in list order inside the flow paragraph by Write.
        /// </summary>
        public List<TextObj> TextList { get; set; }

        public ParagraphObj()
            : base()
        {
            TextList = new List<TextObj>();
        }

        public bool PageBreakBefore { get; set; }

        /// <summary>
        /// Two writers work side by side: writer builds the returned wrapper, flowSideWriter builds
        /// the input to the layout step; the wrapper stays open until the laid-out content is ready
        /// to insert.
        /// </summary>
        public string Write(int width, int height, string verticalAlignment, List<string> fontResources)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            Stream replacement = new MemoryStream();
            XmlWriter writer = XmlWriter.Create(replacement, settings);

            Stream flowSideStream = new MemoryStream();
            XmlWriterSettings flowSettings = new XmlWriterSettings();
            flowSettings.ConformanceLevel = ConformanceLevel.Fragment;
            XmlWriter flowSideWriter = XmlWriter.Create(flowSideStream, flowSettings);

            flowSideWriter.WriteStartElement("section");

            writer.WriteStartElement("para");

            writer.WriteStartElement("canvas");
            writer.WriteStartElement("container");

            // The container carries the alignment string and size unchanged; the same width and
            // height also set the page used for layout below.
            writer.WriteAttributeString("align", verticalAlignment);
            writer.WriteAttributeString("height", height.ToString());
            writer.WriteAttributeString("width", width.ToString());
            
            flowSideWriter.WriteStartElement("para");
            // Only the listed keys are copied, each only when present, in this fixed order; other
            // paragraph attributes are dropped.
            if (Attributes.ContainsKey("bidi"))
            {
                flowSideWriter.WriteAttributeString("bidi", Attributes["bidi"]);
            }
            if (Attributes.ContainsKey("color"))
            {
                flowSideWriter.WriteAttributeString("color", Attributes["color"]);
            }
            if (Attributes.ContainsKey("text-align"))
            {
                flowSideWriter.WriteAttributeString("text-align", Attributes["text-align"]);
            }
            if (Attributes.ContainsKey("list-type"))
            {
                flowSideWriter.WriteAttributeString("list-type", Attributes["list-type"]);
            }
            if (Attributes.ContainsKey("line-spacing"))
            {
                flowSideWriter.WriteAttributeString("line-spacing", Attributes["line-spacing"]);
            }
            if (Attributes.ContainsKey("line-spacing-rule"))
            {
                flowSideWriter.WriteAttributeString("line-spacing-rule", Attributes["line-spacing-rule"]);
            }
            if (Attributes.ContainsKey("first-line-indent"))
            {
                flowSideWriter.WriteAttributeString("first-line-indent", Attributes["first-line-indent"]);
            }
            if (Attributes.ContainsKey("margin-left"))
            {
                flowSideWriter.WriteAttributeString("margin-left", Attributes["margin-left"]);
            }
            if (Attributes.ContainsKey("margin-right"))
            {
                flowSideWriter.WriteAttributeString("margin-right", Attributes["margin-right"]);
            }
            if (Attributes.ContainsKey("background"))
            {
                flowSideWriter.WriteAttributeString("background", Attributes["background"]);
            }

            // Any key starting with border- is copied with its stored name and value, in
            // dictionary enumeration order.
            foreach (var key in Attributes.Keys)
            {
                if (key.StartsWith("border-"))
                {
                    flowSideWriter.WriteAttributeString(key, Attributes[key]);
                }
            }

            foreach (TextObj textObj in TextList)
            {
                // Each run may append font resource keys to fontResources before the layout step
                // adds its own.
                textObj.Write(flowSideWriter, fontResources);
            }
            // Closes para, then the section opened first.
            flowSideWriter.WriteEndElement();

            flowSideWriter.WriteEndElement();
            flowSideWriter.Flush();

            //Convert the Shape Paragraph to FlowDocument
            Stream stream = new MemoryStream();
            // Rewinds after writing so the reader sees the whole fragment, and again afterwards so
            // the converter reads it from the start.
            flowSideStream.Seek(0, SeekOrigin.Begin);

            StreamReader reader = new StreamReader(flowSideStream);
            string output = reader.ReadToEnd();//only for easier debugging
            flowSideStream.Seek(0, SeekOrigin.Begin);

            bool isGridLike = true;

            var scope = SettingsScope.Manager.GlobalSettings.ShallowClone();

            var converter = new FlowDocumentProcessor { SettingsScope = scope };
            List<string> shapeFontResources;
            // Lays out the fragment on a page of exactly the shape's size, with isGridLike set to
            // true, writing fixed markup into stream.
            converter.ConvertFragment2FixedDocument(flowSideStream,
                                                   stream,
                                                   new PageDefinition(width, height, 0),
                                                   FlowDocumentProcessor.PredefinedProcessingOptions.WordProcessing,
                                                   out shapeFontResources, isGridLike);
            // Adds only layout font keys not already in the caller's list; a null list from the
            // converter adds nothing.
            if (shapeFontResources != null)
            {
                foreach (string sKey in shapeFontResources)
                {
                    if (!fontResources.Contains(sKey))
                    {
                        fontResources.Add(sKey);
                    }
                }
            }

            stream.Seek(0, SeekOrigin.Begin);
            StreamReader fixedDocumentStreamReader = new StreamReader(stream);
            string shapeParagraphContent = fixedDocumentStreamReader.ReadToEnd();

            // Inserted raw, without escaping, so the laid-out markup becomes child content of
            // container.
            writer.WriteRaw(shapeParagraphContent);
            // These three calls close container, canvas and para in that order.
            writer.WriteEndElement();

            writer.WriteEndElement();

            writer.WriteEndElement();

            writer.Flush();
            fixedDocumentStreamReader.Close();

            // Rewinds the wrapper stream so its whole contents are read back as the return value.
            replacement.Seek(0, SeekOrigin.Begin);
            shapeParagraphContent = new StreamReader(replacement).ReadToEnd();

            return shapeParagraphContent;
        }

    }
}
