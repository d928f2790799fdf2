/*
 * Writes a para element for a paragraph node: first its bottom margin taken from the visual
 * element, then a size child with the paragraph's width and height, then the kept children, then
 * the closing tag.
 */
using System.IO;
using System.Windows.Controls;
using System.Xml;

namespace RallaRen.Silverlight
{
    internal class ParagraphWrapper : UIElementObjWrapper
    {
        public ParagraphWrapper(UIElementObject elem, UIElementObjWrapper parent, PageObject pageObject, Canvas selectionCanvas)
          : base(elem, parent, pageObject, selectionCanvas)
        {
        }
        
        public override void Write(StreamReader stmReader, XmlWriter writer, ref int lineCount)
         {
            writer.WriteStartElement(SnippetConstants.Paragraph);
            writer.WriteAttributeString(SnippetConstants.MarginBottom, m_element.VisualElement.Margin.Bottom.ToString() );
            writer.WriteStartElement(SnippetConstants.Size);
            // The cast holds because AddChildren creates a ParagraphWrapper only for elements that
            // SnippetConstants classifies as Paragraph.
            writer.WriteAttributeString(SnippetConstants.Width, ((Paragraph)m_element).Width.ToString());
            writer.WriteAttributeString(SnippetConstants.Height, ((Paragraph)m_element).Height.ToString());
            writer.WriteEndElement();
            base.Write(stmReader, writer, ref lineCount);
            writer.WriteEndElement();
         }
    }
}
