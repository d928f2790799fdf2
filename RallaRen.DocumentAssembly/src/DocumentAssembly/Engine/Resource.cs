/*
 * Builds a resource from bytes or a stream according to its ResourceType: images become an
 * ImageResource holding the content as base64 text, and font references are parsed from XML into a
 * FontResource. The byte-array overload wraps the bytes in a MemoryStream and hands off to the
 * stream overload. For a font reference, the first XML element decides the result: with a key
 * attribute it yields a font, otherwise null. FontData, other types and a font document without
 * any element all return null.
 */
using DocumentFormat.OpenXml.Spreadsheet;
using RallaRen.DocumentAssembly.Engine.Objects;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace RallaRen.DocumentAssembly.Engine
{
    internal abstract class Resource
    {
        #region Public Methods
        /// <summary>
        /// Creates a new resource from a byte array.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static Resource Create(ResourceType type, byte[] bytes)
        {
            // A MemoryStream sends image data down the ToArray path in the stream overload.
            Stream stream = new MemoryStream(bytes);

            return Create(type, stream);
        }

        /// <summary>
        /// Creats a new resource from a stream.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static Resource Create(ResourceType type, Stream stream)
        {
            // The reader is created only for the font reference branch, which is the only one that
            // reads from it.
            XmlReader reader = type == ResourceType.FontReference ? XmlReader.Create(stream) : null;

            switch (type)
            {
                case ResourceType.Image:
                    {
                        string base64;
                        if (stream is MemoryStream)
                        {
                            // ToArray copies the whole buffer regardless of the stream's current
                            // position.
                            base64 = Convert.ToBase64String(((MemoryStream)stream).ToArray());
                        }
                        else
                        {
                            // The buffer is sized from stream.Length, so the stream has to report
                            // a length, and the cast limits it to the int range.
                            var bytes = new Byte[stream.Length];
                            stream.Read(bytes, 0, (int)stream.Length);
                            base64 = Convert.ToBase64String(bytes);
                        }

                        return new ImageResource(base64);

                    }
                case ResourceType.FontReference:
                    // Reading advances past declarations, whitespace and other non-element nodes
                    // until the first element.
                    while (!reader.EOF)
                    {
                        reader.Read();

                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            string elementName = reader.LocalName;
                            bool isEmptyElement = reader.IsEmptyElement;

                            var attributes = new Dictionary<string, string>();

                            if (reader.HasAttributes)
                            {
                                while (reader.MoveToNextAttribute())
                                {
                                    // reader.Name is the qualified name, so a prefixed attribute
                                    // is stored with its prefix and won't match the plain names
                                    // checked below.
                                    attributes[reader.Name] = reader.Value;
                                }
                            }

                            string key = string.Empty;
                            string name = string.Empty;
                            bool bold = false;
                            bool italic = false;
                            double ascent = 0;
                            int emSquare = 0;

                            // Only the first element is examined, because both branches return, so
                            // later elements are never read.
                            if (attributes.ContainsKey("key"))
                            {
                                key = attributes["key"];

                                if (attributes.ContainsKey("font-family"))
                                {
                                    name = attributes["font-family"];
                                }
                                else
                                {
                                    // A keyed element without font-family falls back to the layout
                                    // engine's default font name.
                                    name = RallaRen.LayoutEngine.LayoutInfo.DefaultFontName;
                                }

                                // The comparison is exact and case-sensitive, so values such as
                                // 700 or Bold leave the flag false; the same holds for italic
                                // below.
                                if (attributes.ContainsKey("font-weight") && attributes["font-weight"] == "bold")
                                {
                                    bold = true;
                                }

                                if (attributes.ContainsKey("font-style") && attributes["font-style"] == "italic")
                                {
                                    italic = true;
                                }

                                if (attributes.ContainsKey("font-ascent"))
                                {
                                    // InvariantCulture makes a value such as 0.75 parse
                                    // identically under any machine culture, including ones that
                                    // use a comma as the decimal mark.
                                    ascent = Convert.ToDouble(attributes["font-ascent"], CultureInfo.InvariantCulture);
                                }

                                if (attributes.ContainsKey("font-emSquare"))
                                {
                                    // Convert.ToInt16 parses with the current culture and throws
                                    // for values outside -32768 to 32767 before the result widens
                                    // to int.
                                    emSquare = Convert.ToInt16(attributes["font-emSquare"]);
                                }

                                return new FontResource(name, bold, italic, ascent, emSquare);
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                    // Reached only when the reader hits end of file without finding an element,
                    // leading to the final null.
                    break;
                case ResourceType.FontData:
                    break;
                default:
                    break;
            }

            return null;
        }
        #endregion
    }
}
