/*
 * Renders a literal whose Text acts as a format string, putting the attribute collection into the
 * {0} placeholder at render time. The copy constructor copies the text and each attribute into a
 * fresh collection.
 */
using System.Text;
using System.Web.UI;

namespace RallaRen.Longitude.WebAdmin
{
    public class AttributedLiteral : LiteralControl
    {
        private readonly AttributeCollection m_Attributes = new AttributeCollection(new StateBag());

        public AttributedLiteral(AttributedLiteral original)
            : base(original.Text)
        {
            foreach (string attrName in original.Attributes.Keys)
            {
                m_Attributes.Add(attrName, original.Attributes[attrName]);
            }
        }

        public AttributedLiteral(string text)
            : base(text)
        {

        }

        protected override void Render(HtmlTextWriter output)
        {
            StringBuilder atts = new StringBuilder();
            foreach (string attrName in m_Attributes.Keys)
            {
                atts.AppendFormat(" {0}=\"{1}\"", attrName, m_Attributes[attrName]);
            }
            // For example, Text "<span{0}>" with attribute id=a writes <span id="a">. Any other
            // braces in Text must be doubled as {{ and }}.
            output.Write(string.Format(Text, atts));
        }

        public AttributeCollection Attributes
        {
            get { return m_Attributes; }
        }
    }
}
