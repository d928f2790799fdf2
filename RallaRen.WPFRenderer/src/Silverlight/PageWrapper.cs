/*
 * Writes the root page element of a snippet in the snippet namespace, with fixed size and margin
 * attributes and two flags set to "true". It then writes the output of the kept children and
 * closes the element.
 */
using System.IO;
using System.Windows.Controls;
using System.Xml;

namespace RallaRen.Silverlight
{
    internal class PageWrapper : UIElementObjWrapper
    {
        /// <summary>
        /// These values are written as the page-width, page-height and page-margin attributes of
        /// every snippet page.
        /// </summary>
        internal const int Width = 816;
        internal const int Height = 1056;
        internal const int Margin = 96;
        public PageWrapper(UIElementObject elem, UIElementObjWrapper parent, PageObject pageObject, Canvas selectionCanvas)
          : base(elem, parent, pageObject, selectionCanvas)
        {
        }
        public override void Write(StreamReader stmReader, XmlWriter writer, ref int lineCount)
         {
            writer.WriteStartElement(SnippetConstants.Page, SnippetConstants.Namespace);

            writer.WriteAttributeString(SnippetConstants.PageWidth, Width.ToString());
            writer.WriteAttributeString(SnippetConstants.PageHeight,Height.ToString());
            writer.WriteAttributeString(SnippetConstants.PageMargin, Margin.ToString());

            // bool.TrueString is "True"; lowering it gives the "true" written here and for the
            // snippet flag below.
            writer.WriteAttributeString(SnippetConstants.UseMinHeight, bool.TrueString.ToLower());

            writer.WriteAttributeString(SnippetConstants.Snippet, bool.TrueString.ToLower());
                         
            base.Write(stmReader, writer, ref lineCount);
            writer.WriteEndElement();
         }
    }
}
