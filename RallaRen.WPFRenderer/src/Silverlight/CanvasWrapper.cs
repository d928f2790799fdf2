/*
 * Writes a canvas element into the snippet, fills it with whatever the wrapped node's kept child
 * wrappers write through the base Write, and then closes it.
 */
using System.IO;
using System.Windows.Controls;
using System.Xml;

namespace RallaRen.Silverlight
{
    internal class CanvasWrapper: UIElementObjWrapper
    {
         public CanvasWrapper(UIElementObject elem, UIElementObjWrapper parent, PageObject pageObject, Canvas selectionCanvas)
          : base(elem, parent, pageObject, selectionCanvas)
        {                        
        }

         public override void Write(System.IO.StreamReader stmReader, System.Xml.XmlWriter writer, ref int lineCount)
         {
             writer.WriteStartElement(SnippetConstants.Canvas);

             base.Write(stmReader, writer, ref lineCount);
             writer.WriteEndElement();
         }
    }
}
