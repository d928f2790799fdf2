using System.Xml;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    /// <summary>
    /// Markup written as it stands, such as the line break of an "annotation" element.
    /// </summary>
    public class Annotation : HtmlElement
    {
        private readonly string m_markup;

        public Annotation(string markup, HtmlElement parent)
            : base(null, parent)
        {
            m_markup = markup;
        }

        public override void Write(XmlWriter xmlWriter, HtmlRenderingContext hctx)
        {
            xmlWriter.WriteRaw(m_markup);
        }
    }
}
