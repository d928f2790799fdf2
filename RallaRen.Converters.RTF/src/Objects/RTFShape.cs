/*
 * Models a floating shape read from RTF and writes it as a drawing element. Values arrive as
 * strings in the inherited attribute dictionary; ApplyProperties parses them into typed fields,
 * and Write turns those fields into size, z-order, rotation, link and placement attributes before
 * embedding the content. An image writes itself, while a paragraph is written as CDATA holding a
 * rectangle outline from PathWrite followed by the paragraph laid out at the shape's size. The
 * enums name the numeric placement codes so they can be written out by name.
 */
using System;
using System.Drawing;
using System.IO;
using System.Xml;
using System.Collections.Generic;

namespace RallaRen.Objects
{
    /// <summary>
    /// Vertical alignment of a shape's text; its member name becomes the align value passed to
    /// ParagraphObj.Write.
    /// </summary>
    public enum anchortext
    {
        top = 0,
        center = 1,
        bottom = 2
    }

    /// <summary>
    /// The enums here are filled by casting a parsed integer, so a number with no member still
    /// casts, and ToString then writes the number instead of a name.
    /// </summary>
    public enum hposition
    {
        absolute = 0,
        left = 1,
        center = 2,
        right = 3,
        inside = 4,
        outside = 5,
        none = 6
    }

    public enum hrelative
    {
        margin = 0,
        page = 1,
        column = 2,
        character = 3,
        left = 4,
        right = 5,
        inside = 6,
        outside = 7
    }

    public enum vposition
    {
        absolute = 0,
        top = 1,
        center = 2,
        bottom = 3,
        inside = 4,
        outside = 5,
        none = 6
    }

    public enum vrelative
    {
        margin = 0,
        page = 1,
        paragraph = 2,
        line = 3,
        top = 4,
        bottom = 5,
        inside = 6,
        outside = 7
    }
    /// <summary>
    /// Represents a shape in RTF document
    /// </summary>
    class RTFShape : BaseObj
    {
        /// <summary>
        /// Size in output units, derived in Write from the edges below rather than read from
        /// attributes.
        /// </summary>
        int width;
        int height;
        /// <summary>
        /// Shape edges as parsed from attributes; Write divides them by 15 for size and position.
        /// </summary>
        int shpleft;
        int shptop;
        int shpbottom;
        int shpright;
        /// <summary>
        /// Stacking order, held as long so shapes behind the document can be shifted far below
        /// zero.
        /// </summary>
        long shpz;
        int rotation;

        /// <summary>
        /// Legacy placement flags, set by the mere presence of their keys; Write uses them only
        /// when the matching ignore flag is set and no alignment is given.
        /// </summary>
        bool shpbxpage;
        bool shpbxignore;
        bool shpbyignore;
        bool shpbxmargin;
        bool shpbxcolumn;
        bool shpbypage;
        bool shpbymargin;
        bool shpbypara;

        bool behindDocument;
        bool fPseudoInline;

        anchortext verticalAlignment;
        //windows relative placement
        hrelative posrelh;
        vrelative posrelv;
        //MS Office placement alignment
        hposition posh;
        vposition posv;
        //shapes properties
        bool fLine;
        bool fFilled;
        /// <summary>
        /// Alpha 0..255 for the fill color, 255 (opaque) unless fillopacity is given.
        /// </summary>
        int fillOpacity;

        /// <summary>
        /// Fill color used by PathWrite; the constructor sets white.
        /// </summary>
        public Color BackgroundColor;
        /// <summary>
        /// Either an RTFImage or a ParagraphObj for Write to embed.
        /// </summary>
        public Object content;

        //link Candidate
        private string link;

        /// <summary>
        /// The constructor
        /// </summary>
        public RTFShape()
        {
            // Defaults kept when ApplyProperties finds no matching key: filled and outlined,
            // opaque, not pseudo-inline, relative to column and paragraph with no alignment, text
            // at top.
            BackgroundColor = Color.White;
            shpleft = 0;
            shptop = 0;
            shpbottom = 0;
            shpright = 0;
            shpz = 0;
            fillOpacity = 255;
            fLine = true;
            fPseudoInline = false;
            behindDocument = false;
            shpbxpage = false;
            shpbxmargin = false;
            shpbxcolumn = false;
            shpbypage = false;
            shpbymargin = false;
            shpbypara = false;
            rotation = 0;
            fFilled = true;

            shpbxignore = false;
            shpbyignore = false;
            posh = hposition.none;
            posv = vposition.none;
            posrelh = hrelative.column;
            posrelv = vrelative.paragraph;
            verticalAlignment = anchortext.top;
        }

        /// <summary>
        /// Store all the RTF shape properties in attributes
        /// </summary>
        public void ApplyProperties()
        {
            // Presence alone sets a flag and its value is ignored; nothing here sets a flag back
            // to false, so calling again with the same attributes gives the same fields.
            if (Attributes.ContainsKey("shpbxignore")) shpbxignore = true;
            if (Attributes.ContainsKey("shpbyignore")) shpbyignore = true;

            if (Attributes.ContainsKey("shpbxpage")) shpbxpage = true;
            if (Attributes.ContainsKey("shpbxmargin")) shpbxmargin = true;
            if (Attributes.ContainsKey("shpbxcolumn")) shpbxcolumn = true;
            if (Attributes.ContainsKey("shpbypage")) shpbypage = true;
            if (Attributes.ContainsKey("shpbymargin")) shpbymargin = true;
            if (Attributes.ContainsKey("shpbypara")) shpbypara = true;

            // A non-numeric value sets the field to 0, since TryParse writes 0 on failure; a
            // missing key leaves the current value.
            if (Attributes.ContainsKey("shptop")) int.TryParse(Attributes["shptop"], out shptop);
            if (Attributes.ContainsKey("shpbottom")) int.TryParse(Attributes["shpbottom"], out shpbottom);
            if (Attributes.ContainsKey("shpleft")) int.TryParse(Attributes["shpleft"], out shpleft);
            if (Attributes.ContainsKey("shpright")) int.TryParse(Attributes["shpright"], out shpright);
            if (Attributes.ContainsKey("shpz")) long.TryParse(Attributes["shpz"], out shpz);


            if (Attributes.ContainsKey("rotation"))
            {
                int.TryParse(Attributes["rotation"], out rotation);
                // Integer division truncates toward zero; for example 5898240 becomes 90 and
                // 100000 becomes 1.
                rotation = rotation / 65536;
            }

            // num is reused; each TryParse overwrites it, so no value carries over between keys.
            int num;
            if (Attributes.ContainsKey("posh"))
            {
                int.TryParse(Attributes["posh"], out num);
                // A failed parse gives 0, which is absolute for both posh and posv.
                posh = (hposition)num;
            }
            if (Attributes.ContainsKey("posv"))
            {
                int.TryParse(Attributes["posv"], out num);
                posv = (vposition)num;
            }

            if (Attributes.ContainsKey("fline"))
            {
                int.TryParse(Attributes["fline"], out num);
                // Any positive value turns the flag on; 0, a negative value or a failed parse
                // turns it off.
                fLine = (num > 0);
            }
            if (Attributes.ContainsKey("ffilled"))
            {
                int.TryParse(Attributes["ffilled"], out num);
                fFilled = (num > 0);
            }
            if (Attributes.ContainsKey("fillopacity"))
            {
                int.TryParse(Attributes["fillopacity"], out num);
                // Scales the 16.16 fixed-point opacity to 0..255; 65536 gives 255, and a negative input stays negative.
                fillOpacity = (int)((long)num * 255 / 65536);
            }
            if (Attributes.ContainsKey("fbehinddocument"))
            {
                int.TryParse(Attributes["fbehinddocument"], out num);
                behindDocument = (num > 0);
            }
            if (Attributes.ContainsKey("fpseudoinline"))
            {
                int.TryParse(Attributes["fpseudoinline"], out num);
                fPseudoInline = (num > 0);
            }
            if (Attributes.ContainsKey("posrelh"))
            {
                int.TryParse(Attributes["posrelh"], out num);
                // A failed parse gives 0, which is margin for both relative positions.
                posrelh = (hrelative)num;
            }
            if (Attributes.ContainsKey("posrelv"))
            {
                int.TryParse(Attributes["posrelv"], out num);
                posrelv = (vrelative)num;
            }
            if (Attributes.ContainsKey("anchortext"))
            {
                int.TryParse(Attributes["anchortext"], out num);
                verticalAlignment = (anchortext)num;
            }
            if (Attributes.ContainsKey("pihlshape"))
                link = Attributes["pihlshape"];

        }

        /// <summary>
        /// Write to a given stream the shape content as an XAML element
        /// </summary>
        /// <param name="writer"></param>
        public void Write(XmlWriter writer, List<string> fontResources)
        {
            // Size, z-index, rotation, link and the pseudo-inline choice are read before the
            // ApplyProperties call further down, so they reflect the attributes only if it has
            // already run.
            writer.WriteStartElement("drawing");

            // Integer division by 15 truncates; e.g. shptop 0 and shpbottom 1440 give height 96.
            height = (shpbottom - shptop) / 15;
            width = (shpright - shpleft) / 15;

            writer.WriteAttributeString("width", width.ToString());
            writer.WriteAttributeString("height", height.ToString());

            //change z-index of behind text shapes
            if (behindDocument && shpz > 0)
                shpz = long.MinValue + shpz;

            // A behind-document shape with positive shpz was shifted to long.MinValue + shpz, e.g.
            // 5 becomes -9223372036854775803, so it sorts below every non-negative z-index while
            // keeping relative order among such shapes.
            writer.WriteAttributeString("z-index", shpz.ToString());
            writer.WriteAttributeString("rot", rotation.ToString());

            if (!string.IsNullOrEmpty(link))
            {
                writer.WriteAttributeString("href", link);
            }

            //pseudo inline shape?
            if (fPseudoInline)
            {
                // Pseudo-inline shapes get no placement or coordinate attributes.
                writer.WriteAttributeString("pos", "inline");
            }
            else
            {
                // ApplyProperties runs here, so the placement below reflects the attributes;
                // values already written above are not refreshed.
                writer.WriteAttributeString("pos", "absolute");
                //Apply calculated properties
                this.ApplyProperties();
                //apply Horizontal Positioning
                if (shpbxignore && posh == hposition.none)
                {
                    // Reached only when shpbxignore is set and posh is none; each set flag writes
                    // h-relative-to, and with none set the attribute is omitted.
                    if (shpbxcolumn)
                        writer.WriteAttributeString("h-relative-to", "column");
                    if (shpbxmargin)
                        writer.WriteAttributeString("h-relative-to", "margin");
                    if (shpbxpage)
                        writer.WriteAttributeString("h-relative-to", "page");
                }
                else
                {
                    // Otherwise enum names are written, e.g. column and none with the constructor
                    // defaults.
                    writer.WriteAttributeString("h-relative-to", posrelh.ToString());
                    writer.WriteAttributeString("h-align", posh.ToString());
                }

                //apply Vertical Positioning
                if (shpbyignore && posv == vposition.none)
                {
                    // Same rule vertically: shpbyignore with no posv alignment uses the legacy
                    // flags, or writes nothing if none is set.
                    if (shpbypara)
                        writer.WriteAttributeString("v-relative-to", "paragraph");
                    if (shpbymargin)
                        writer.WriteAttributeString("v-relative-to", "margin");
                    if (shpbypage)
                        writer.WriteAttributeString("v-relative-to", "page");
                }
                else
                {
                    // Written by name, e.g. paragraph and none by default.
                    writer.WriteAttributeString("v-relative-to", posrelv.ToString());
                    writer.WriteAttributeString("v-align", posv.ToString());
                }
                //x and y coordinates
                writer.WriteAttributeString("x", (shpleft / 15).ToString());
                // x and y divide shpleft and shptop by 15, e.g. 720 gives 48.
                writer.WriteAttributeString("y", (shptop / 15).ToString());
            }
            //Shape Type Image or Paragraph
            if ((content != null) && (content.GetType() == typeof(RTFImage)))
            {
                ((RTFImage)content).Write(writer);
            }
            else if ((content != null) && (content.GetType() == typeof(ParagraphObj)))
            {
                // The outline and the laid-out paragraph share the width and height computed
                // above.
                string path = this.PathWrite(width, height);
                string paragraphContent = ((ParagraphObj)content).Write(width, height, verticalAlignment.ToString(), fontResources);
                // Both fragments go into one CDATA section, so the writer neither escapes nor
                // checks them.
                writer.WriteCData(path + paragraphContent);
            }

            // Null content, or content whose exact runtime type is neither RTFImage nor
            // ParagraphObj (a subclass included), leaves the drawing with attributes only.
            writer.WriteEndElement();

        }

        /// <summary>
        /// Write a XamlPath
        /// </summary>
        /// <param name="width">path width</param>
        /// <param name="height">path height</param>
        /// <returns></returns>
        public string PathWrite(int width, int height)
        {
            // Builds a standalone fragment; the parameters shadow the width and height fields.
            MemoryStream stream = new MemoryStream();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            XmlWriter writer = XmlWriter.Create(stream, settings);
            //Path
            writer.WriteStartElement("path");
            //sub-path
            writer.WriteStartElement("sub-path");
            // Flags are written as bool.ToString gives them, True or False.
            writer.WriteAttributeString("is-closed", "True");
            writer.WriteAttributeString("is-stroked", fLine.ToString());
            writer.WriteAttributeString("is-filled", fFilled.ToString());
            //move-to
            writer.WriteStartElement("move-to");
            // Traces the rectangle from (0,0) down to (0,height), across to (width,height), up to
            // (width,0) and back to the start.
            writer.WriteAttributeString("x", "0");
            writer.WriteAttributeString("y", "0");
            writer.WriteEndElement();
            //line-to
            writer.WriteStartElement("line-to");
            writer.WriteAttributeString("x2", "0");
            writer.WriteAttributeString("y2", height.ToString());
            writer.WriteEndElement();
            //line-to
            writer.WriteStartElement("line-to");
            writer.WriteAttributeString("x2", width.ToString());
            writer.WriteAttributeString("y2", height.ToString());
            writer.WriteEndElement();
            //line-to
            writer.WriteStartElement("line-to");
            writer.WriteAttributeString("x2", width.ToString());
            writer.WriteAttributeString("y2", "0");
            writer.WriteEndElement();
            //line-to
            writer.WriteStartElement("line-to");
            writer.WriteAttributeString("x2", "0");
            writer.WriteAttributeString("y2", "0");
            writer.WriteEndElement();
            // Closes sub-path; fill and stroke follow as siblings inside path.
            writer.WriteEndElement();
            //fill
            if (fFilled)
            {
                writer.WriteStartElement("fill");
                writer.WriteStartElement("color");
                // Alpha comes from fillOpacity and the color channels from BackgroundColor.
                writer.WriteAttributeString("a", fillOpacity.ToString());
                writer.WriteAttributeString("r", BackgroundColor.R.ToString());
                writer.WriteAttributeString("g", BackgroundColor.G.ToString());
                writer.WriteAttributeString("b", BackgroundColor.B.ToString());
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            //strok
            if (fLine)
            {
                writer.WriteStartElement("stroke");
                writer.WriteStartElement("color");
                // The outline is always opaque black with weight 1, whatever the fill.
                writer.WriteAttributeString("a", "255");
                writer.WriteAttributeString("r", "0");
                writer.WriteAttributeString("g", "0");
                writer.WriteAttributeString("b", "0");
                writer.WriteEndElement();
                writer.WriteStartElement("weight");
                writer.WriteAttributeString("val", "1");
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            //End of path structure
            writer.WriteEndElement();
            // Flushes before rewinding so the buffered fragment is in the stream when read.
            writer.Flush();

            //Return the Content of the stream for a CData element
            stream.Seek(0, SeekOrigin.Begin);

            StreamReader reader = new StreamReader(stream);

            return reader.ReadToEnd();
        }
    }
}
