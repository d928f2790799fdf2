/*
 * Holds a run of text and leaves its writing to the export context; ContainingParagraph looks up
 * the nearest ParagraphObject ancestor on every access and may be null.
 */
using DocumentFormat.OpenXml;

namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class TextObject : BaseObject
    {
        private string m_text;

        public string Text
        {
            get { return m_text; }
            set { m_text = value; }
        }

        public BaseObject ContainingParagraph
        {
            get
            {
                return GetAncestor<ParagraphObject>();
            }
        }

        public override void Write(DocumentExportContext ctx, OpenXmlElement parent)
        {
            ctx.Write(this, parent);

        }
    }
}
