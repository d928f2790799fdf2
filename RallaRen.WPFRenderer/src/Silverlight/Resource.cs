/*
 * Builds resource objects from raw bytes or a stream. Image and chart data become base64 strings
 * wrapped in ImageResource or ChartResource. Font reference and hyperlink data are parsed as XML,
 * and the attributes of the first element that carries a "key" attribute become a FontResource or
 * HyperlinkResource. The byte overload wraps the array in a MemoryStream and delegates to the
 * stream overload. Parsing runs under the invariant culture, and the caller's culture is restored
 * afterwards even if parsing throws. GetResourceType maps element names to ResourceType values,
 * and Create returns null for FontData and Unknown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;

using RallaRen.LayoutEngine;

namespace RallaRen.Silverlight
{
    /// <summary>
    ///  This base class has all the info a resource should have.
    ///  A Resource must have a Key attribute; it might have other attributes
    ///  depending on the type of the resource
    /// </summary>
    public abstract class Resource
    {
        /// <summary>
        /// Creates the resource from bytes
        /// </summary>
        /// <param name="type">Type of the resource</param>
        /// <param name="bytes">bytes to create the resource</param>
        /// <returns>THe created resource</returns>
        public static Resource Create(ResourceType type, byte[] bytes)
        {
            // Because the array arrives as a MemoryStream, the Image and Chart cases take their
            // MemoryStream branch and encode the whole array.
            using (Stream stream = new MemoryStream(bytes))
                return Resource.Create(type, stream);
        }

        /// <summary>
        /// Create a resource object used for casting the result to the type you need.
        /// </summary>
        /// <param name="type">type of the resource</param>
        /// <param name="stream">Stream to read the resource from</param>
        /// <returns></returns>
        public static Resource Create(ResourceType type, Stream stream)
        {
            // Saved so the finally block can put back the caller's culture whatever happens during
            // parsing.
            CultureInfo originalCI = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            try
            {
                // For Image and Chart on a stream other than a MemoryStream, the bytes from the
                // current position to the end are copied out before the XmlReader is created on
                // the same stream. A MemoryStream is skipped here because its ToArray returns the
                // whole buffer anyway. For every other type rawBytes stays null.
                byte[] rawBytes = (type == ResourceType.Image || type == ResourceType.Chart) && !(stream is MemoryStream)
                    ? ReadAllBytes(stream)
                    : null;

                using (XmlReader reader = XmlReader.Create(stream))
                {
                    string localName;
                    Dictionary<string, string> attributes;

                    switch (type)
                    {
                        case ResourceType.Image:
                            {
                                string strb64;
                                if (stream is MemoryStream)
                                {
                                    // MemoryStream.ToArray copies the entire buffer from offset
                                    // zero, whatever the stream's current position is.
                                    strb64 = Convert.ToBase64String(((MemoryStream)stream).ToArray());
                                }
                                else
                                {
                                    // Other streams were read to the end from their current
                                    // position before the XML reader was created.
                                    strb64 = Convert.ToBase64String(rawBytes);
                                }
                                return new ImageResource(strb64);
                            }
                        case ResourceType.FontReference:
                            // Reads nodes in document order. Elements without a "key" attribute
                            // are skipped and scanning continues; the first keyed element ends the
                            // method.
                            while (reader.Read())
                            {
                                if (reader.NodeType == XmlNodeType.Element)
                                {
                                    bool isEmptyElement = reader.IsEmptyElement;
                                    localName = reader.LocalName;
                                    attributes = new Dictionary<string, string>();

                                    // Attributes are stored under their qualified names, so a
                                    // prefixed attribute is not matched by the plain-name lookups
                                    // below.
                                    if (reader.HasAttributes)
                                    {
                                        while (reader.MoveToNextAttribute())
                                        {
                                            attributes[reader.Name] = reader.Value;
                                        }
                                    }

                                    // Defaults used when an attribute is absent: not bold, not
                                    // italic, ascent 0, em square 0, and scaleX 1, which leaves
                                    // the font unscaled.
                                    string key = string.Empty;
                                    string fontFamily = string.Empty;
                                    bool bold = false;
                                    bool italic = false;
                                    double fontAscent = 0.0D;
                                    double scaleX = 1;
                                    int fontEmSquare = 0;
                                    string originalName = string.Empty;                                    

                                    // Only an element that carries a key attribute produces a
                                    // resource.
                                    if (attributes.ContainsKey("key"))
                                    {
                                        key = attributes["key"];

                                        if (attributes.ContainsKey("font-family"))
                                        {
                                            fontFamily = attributes["font-family"];
                                        }
                                        else
                                        {
                                            fontFamily = LayoutInfo.DefaultFontName; // "Helvetica";
                                        }

                                        // The match is exact and case-sensitive, so values such as
                                        // "Bold" or "700" leave bold false. The italic check below
                                        // works the same way.
                                        if (attributes.ContainsKey("font-weight")
                                            && attributes["font-weight"] == "bold")
                                        {
                                            bold = true;
                                        }

                                        if (attributes.ContainsKey("font-style")
                                            && attributes["font-style"] == "italic")
                                        {
                                            italic = true;
                                        }

                                        if (attributes.ContainsKey("font-ascent"))
                                        {
                                            // A value that is not numeric throws FormatException,
                                            // which escapes Create after the culture has been
                                            // restored.
                                            fontAscent = Convert.ToDouble(attributes["font-ascent"]);
                                        }

                                        if (attributes.ContainsKey("font-emSquare"))
                                        {
                                            // Convert.ToInt16 accepts only whole numbers from
                                            // -32768 to 32767. For example, "2048" parses,
                                            // "2048.5" throws FormatException and "40000" throws
                                            // OverflowException.
                                            fontEmSquare = Convert.ToInt16(attributes["font-emSquare"]);
                                        }

                                        if (attributes.ContainsKey("scaleX"))
                                        {
                                            scaleX = Convert.ToDouble(attributes["scaleX"]);
                                        }

                                        if (attributes.ContainsKey("original-name"))
                                        {
                                            originalName = attributes["original-name"];
                                        }

                                        // The assembled font settings are passed to the
                                        // constructor.
                                        FontResource res = new FontResource(fontFamily, bold, italic, fontAscent, fontEmSquare, scaleX, originalName);



                                        return res;
                                    }
                                }
                            }
                            // Reached when the document has no element with a key attribute.
                            return null;
                        case ResourceType.Hyperlink:
                            // Scans for the first keyed element in the same way as the
                            // FontReference case. A missing val or target is passed on as an empty
                            // string.
                            while (reader.Read())
                            {
                                if (reader.NodeType == XmlNodeType.Element)
                                {
                                    bool isEmptyElement = reader.IsEmptyElement;
                                    localName = reader.LocalName;
                                    attributes = new Dictionary<string, string>();

                                    if (reader.HasAttributes)
                                    {
                                        while (reader.MoveToNextAttribute())
                                        {
                                            attributes[reader.Name] = reader.Value;
                                        }
                                    }

                                    string key = string.Empty;
                                    string val = string.Empty;
                                    string target = string.Empty;

                                    if (attributes.ContainsKey("key"))
                                    {
                                        key = attributes["key"];
                                        if (attributes.ContainsKey("val"))
                                        {
                                            val = attributes["val"];
                                        }

                                        if (attributes.ContainsKey("target"))
                                        {
                                            target = attributes["target"];
                                        }

                                        HyperlinkResource res = new HyperlinkResource(val, target);

                                        return res;
                                    }
                                }
                            }
                            // Reached when no element carries a key attribute.
                            return null;
                        case ResourceType.Chart:
                            {
                                string strb64;
                                if (stream is MemoryStream)
                                {
                                    strb64 = Convert.ToBase64String(((MemoryStream)stream).ToArray());
                                }
                                else
                                {
                                    // rawBytes is non-null on this path because it was filled for
                                    // Chart whenever the stream is not a MemoryStream.
                                    strb64 = Convert.ToBase64String(rawBytes);
                                }
                                return new ChartResource(strb64);
                            }
                        // FontData, Unknown and any other type produce no resource.
                        default:
                            return null;
                    }
                }
            }
            finally
            {
                // Runs on every exit, including returns from inside the switch and exceptions from
                // parsing.
                Thread.CurrentThread.CurrentCulture = originalCI;
            }
        }

        /// <summary>
        /// Gets the type of the resource given the resource name/ element name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static ResourceType GetResourceType(string name)
        {
            // The comparison is exact and case-sensitive, so "image" maps to Unknown.
            switch (name)
            {
                case "Image":
                    return ResourceType.Image;
                case "FontReference":
                    return ResourceType.FontReference;
                case "Chart":
                    return ResourceType.Chart;
                case "FontData":
                    return ResourceType.FontData;
                case "Hyperlink":
                    return ResourceType.Hyperlink;
                default:
                    return ResourceType.Unknown;
            }
        }

        /// <summary>
        /// Copies from the stream's current position to its end. For example, a 100-byte stream
        /// that is already 10 bytes in yields 90 bytes.
        /// </summary>
        private static byte[] ReadAllBytes(Stream stream)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
}
