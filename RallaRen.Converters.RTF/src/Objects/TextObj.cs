/*
 * Writes one run of text into the flow fragment and records the fonts it needs. Write turns a line
 * or page break marker into a break element and anything else into a text element whose attributes
 * come from the run's dictionary. It then calls LoadFontResource, which maps the font name through
 * the font mapping settings and adds a key built by MakeKey to the shared list unless an equal key
 * is already there.
 */
using System.Collections.Generic;
using System.Text;
using System.Xml;
using RallaRen.DocumentConversion;
using RallaRen.LayoutEngine;

namespace RallaRen.Objects
{
    class TextObj : BaseObj
    {
        /// <summary>
        /// Set by the constructor; only this class and subclasses can change it.
        /// </summary>
        public string Text { get; protected set; }
        public TextObj(string text)
            : base()
        {
            Text = text;
        }

        public void Write(System.Xml.XmlWriter writer, List<string> fontResources)
        {
            // Compared exactly: only a lone newline, or a backslash followed by page, becomes a
            // break, and neither writes any run attribute.
            if (Text == "\n")
            {
                writer.WriteStartElement("break");
                writer.WriteAttributeString("type", "line");
                writer.WriteEndElement();
            }
            else if (Text == "\\page")
            {
                writer.WriteStartElement("break");
                writer.WriteAttributeString("type", "page");
                writer.WriteEndElement();
            }
            else
            {
                // Requires font-name, font-color, highlight-color, underline, strike, bold, italic
                // and font-size to be present, since the dictionary indexer throws
                // KeyNotFoundException for a missing key; font-name itself may be null.
                writer.WriteStartElement("text");

                bool isBold = false;
                bool isItalic = false;
                if (Attributes["font-name"] != null)
                {
                    //found in test case 260_char_of_Field content move out of file into its own file so that it gets shown in the preview
                    if (Attributes["font-name"].Contains("fcharset0"))
                    {
                        // Keeps what follows the first fcharset0 (9 characters), e.g.
                        // xfcharset0Arial gives Arial; froman is handled the same with 6. The
                        // stored attribute changes, so later reads see the shortened name.
                        Attributes["font-name"] = Attributes["font-name"].Substring(Attributes["font-name"].IndexOf("fcharset0") + 9);
                    }
                    else if (Attributes["font-name"].Contains("froman"))
                    {
                        Attributes["font-name"] = Attributes["font-name"].Substring(Attributes["font-name"].IndexOf("froman") + 6);
                    }
                    writer.WriteAttributeString("font", Attributes["font-name"]);
                }
                else
                {
                    // A null name falls back to the layout default font.
                    writer.WriteAttributeString("font", LayoutInfo.DefaultFontName);
                }
                writer.WriteAttributeString("color", Attributes["font-color"]);

                // The value auto writes no background.
                if (Attributes["highlight-color"] != "auto")
                {
                    writer.WriteAttributeString("background", Attributes["highlight-color"]);
                }
                //tests: 960, 963, 966 960/963 used to be an error (not sure about 966, it used to be the default color). 
                //those are cases of coloring only part of a run, not the whole run, and having base color other than black
                if (Attributes["underline"] == "True" || Attributes["underline"] == "true")
                {
                    writer.WriteAttributeString("underline", "single");
                }
                if (Attributes["strike"] == "True" || Attributes["strike"] == "true")
                {
                    writer.WriteAttributeString("strike", "single");
                }
                // bold matches only True, while underline, strike and italic also accept true.
                if (Attributes["bold"] == "True")
                {
                    isBold = true;
                    writer.WriteAttributeString("font-weight", "bold");
                }
                if (Attributes["italic"] == "True" || Attributes["italic"] == "true")
                {
                    isItalic = true;
                    writer.WriteAttributeString("font-style", "italic");
                }
                writer.WriteAttributeString("font-size", Attributes["font-size"]);
                if (Attributes.Count != 0)
                {
                    // Attributes is never empty here, since font-name was already read; the
                    // possibly shortened name is what gets registered.
                    LoadFontResource(Attributes["font-name"], isBold, isItalic, fontResources);
                }

                if (Attributes.ContainsKey("list-type"))
                {
                    // Any list-type key on the run, whatever its value, marks it as a list bullet.
                    writer.WriteAttributeString("list-bullet", "true");
                }
                // Writes xml:space as preserve so whitespace in the run text is kept.
                writer.WriteAttributeString("xml", "space", "", "preserve");

                if (Attributes.ContainsKey("href"))
                {
                    writer.WriteAttributeString("href", Attributes["href"]);
                }

                //encoding special characters
                string sanitizedText = Utils.Sanitize(Text, InputFormat.Rtf, Utils.SanitizeType.FindAndReplaceOnly);
                // WriteString escapes markup characters, so the text cannot open elements.
                writer.WriteString(sanitizedText);

                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Does nothing for a null or empty name. Otherwise the name is normalized and looked up in
        /// the font mapping; a match supplies the replacement, scale, size adjustment and the bold
        /// and italic flags, replacing those passed in, while no match uses the layout defaults.
        /// </summary>
        public void LoadFontResource(string fontFamily, bool isBold, bool isItalic, List<string> fontResources)
        {
            string fontReplacement = fontFamily;
            float scaleX = 1.0f;
            float sizeAdjust = 1.0f;
            if (fontFamily != null && fontFamily != string.Empty)
            {
                // Spaces are removed before the lookup, so Times New Roman is looked up as
                // TimesNewRoman; the fcharset0 and froman prefixes are then stripped as in Write.
                fontFamily = fontFamily.Replace(" ", "");
                //found in test case 260_char_of_Field content no need to move file out of main directory since the preview still showing fonts correctly now.
                if (fontFamily.Contains("fcharset0"))
                {
                    fontFamily = fontFamily.Substring(fontFamily.IndexOf("fcharset0") + 9);
                }
                else if (fontFamily.Contains("froman"))
                {
                    fontFamily = fontFamily.Substring(fontFamily.IndexOf("froman") + 6);
                }

                Font tempFont = Settings.Default.FontMapping.Find(fontFamily, false, false);
                if (tempFont != null)
                {
                    fontReplacement = tempFont.Replacement;
                    scaleX = tempFont.ScaleX;
                    sizeAdjust = tempFont.SizeAdjust;
                    isItalic = tempFont.Style == FontStyle.italic;
                    isBold = tempFont.Weight == FontWeight.bold;

                }
                else
                {
                    //the following way of showing the fonts is really bad at the end of test case 343 
                    fontReplacement = LayoutInfo.DefaultFontName;
                    sizeAdjust = LayoutInfo.DefaultFontSizeAdjust;
                    scaleX = LayoutInfo.DefaultFontScale;
                }
                // The key holds the normalized original name as well as the replacement, so two
                // names mapped to one replacement still give two keys.
                string key = MakeKey(fontReplacement, fontFamily, isBold, isItalic, scaleX, sizeAdjust).ToString();
                bool keyFound = false;
                // Linear search keeps the list free of duplicates while preserving insertion
                // order.
                foreach (string item in fontResources)
                {
                    if (item == key)
                    {
                        keyFound = true;
                        break;
                    }
                }
                if (!keyFound)
                {
                    fontResources.Add(key);
                }
            }
        }

        public static string MakeKey(string fontFamily, string originalFontName, bool isBold = false, bool isItalic = false, float scaleX = 1.0f, float sizeAdjust = 1.0f)
        {
            var sb = new StringBuilder(fontFamily);
            sb.Append('%');
            sb.Append(scaleX.ToString());
            sb.Append('%');
            sb.Append(sizeAdjust);
            if (isBold)
            {
                sb.Append("%B");
            }
            else
            {
                sb.Append("%A");
            }
            if (isItalic)
            {
                sb.Append("%I");
            }
            else
            {
                sb.Append("%A");
            }
            sb.Append("%" + originalFontName);
            return sb.ToString();
        }
    }
}
