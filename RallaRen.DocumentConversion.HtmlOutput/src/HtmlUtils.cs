using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Media;
using System.Xml;
using RallaRen.WPF;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    /// <summary>
    /// Helpers shared by the HTML writers: number parsing of page XML values (invariant culture),
    /// text encoding, hyperlinks, and the page resources embedded in this assembly.
    /// </summary>
    public static class HtmlUtils
    {
        /// <summary>
        /// Copies the embedded resource resourceId to path, creating the folder. A resource that
        /// is not embedded throws FileNotFoundException.
        /// </summary>
        public static void WritePageResource(string path, string resourceId)
        {
            using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceId))
            {
                if (source == null)
                    throw new FileNotFoundException("Page resource is not embedded: " + resourceId);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                using (var target = File.Create(path))
                {
                    source.CopyTo(target);
                }
            }
        }

        public static void WriteJSLink(XmlWriter xw, string href)
        {
            xw.WriteStartElement("script");
            xw.WriteAttributeString("type", "text/javascript");
            xw.WriteAttributeString("src", href);
            xw.WriteFullEndElement();
        }

        public static void WriteCssLink(XmlWriter xw, string href)
        {
            xw.WriteStartElement("link");
            xw.WriteAttributeString("rel", "stylesheet");
            xw.WriteAttributeString("type", "text/css");
            xw.WriteAttributeString("href", href);
            xw.WriteEndElement();
        }
    
        public static double ParseDouble(string value)
        {
            return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static int ParseInt(string value)
        {
            return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public static long ParseLong(string value)
        {
            return long.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same reading of "a, b, c, d, e, f" matrices as the page renderer.
        /// </summary>
        public static MatrixTransform ParseTransformAttribute(string value)
        {
            return Silverlight.XmlSAXParser.ParseTransformAttribute(value);
        }

        /// <summary>
        /// Text for raw output: markup characters become entities.
        /// </summary>
        public static string HtmlEncodeSpecialChars(string text)
        {
            return WebUtility.HtmlEncode(text);
        }

        /// <summary>
        /// Text for a double-quoted JavaScript string literal.
        /// </summary>
        public static string JavaScriptStringEncode(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text ?? string.Empty)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ' || c == '<' || c == '>' || c == '\'' || c == '&')
                            sb.AppendFormat(CultureInfo.InvariantCulture, "\\u{0:x4}", (int)c);
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Makes the element a link: external targets open in a new window, internal ones move to
        /// the anchor in the document.
        /// </summary>
        public static void AddJsHyperlinkHandler(HtmlTag tag, StringBuilder style, bool isExternal, string url)
        {
            string target = JavaScriptStringEncode(url);
            tag.AddAttribute("onclick", isExternal ? "window.open(\"" + target + "\", \"_blank\")" : "location.hash = \"" + target + "\"");
            style.Append("cursor:pointer;");
        }

        public static void AddHyperlinkInfo(VisualElement textElement, HtmlTag tag, StringBuilder style)
        {
            AddJsHyperlinkHandler(tag, style, !textElement.HyperlinkInfo.IsLocal, textElement.HyperlinkInfo.Href);
        }
    }
}
