/*
 * Wraps a drawing node. It reports the drawing's resource reference to the snippet output, and it
 * copies the drawing's source XML only when the wrapper has kept no child wrappers.
 */
using System.IO;
using System.Windows.Controls;
using System.Xml;

namespace RallaRen.Silverlight
{
    internal class DrawingWrapper : UIElementObjWrapper
    {
        public DrawingWrapper(UIElementObject elem, UIElementObjWrapper parent, PageObject pageObject, Canvas selectionCanvas)
         : base(elem, parent, pageObject, selectionCanvas)
        {
        }

        public override void AdjustObjectProperties(Canvas m_selectionCanvas)
        {
            base.AdjustObjectProperties(m_selectionCanvas);                    
        }

        public override void UpdateResources(SnippetOutput output)
        {
            if (m_element is DrawingObject)
            {
                string resId = ((DrawingObject)m_element).RefId;
                // The not-defined marker is skipped, so only real references reach ResourceKeys; a
                // repeated key is added again, because ResourceKeys is a plain list.
                if (resId != DrawingObject.NOT_DEFINED_RESESOURCE)
                    output.ResourceKeys.Add(resId);
            }
        }

         public override void WriteObject(System.IO.StreamReader stmReader, System.Xml.XmlWriter stmWriter, ref int lineCount)
         {
             // A drawing keeps child wrappers only when its element contains a Paragraph (see
             // AddChildren); in that case the children write the content through Write and the raw
             // copy is skipped.
             if (Children.Count == 0)
                 base.WriteObject(stmReader, stmWriter, ref lineCount);
         }
         public override void Write(StreamReader stmReader, XmlWriter writer, ref int lineCount)
         {
             base.Write(stmReader, writer, ref lineCount);
         }
    }
}
