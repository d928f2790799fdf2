/*
 * Emits an inline JavaScript script element into XML output; the three WriteScript overloads
 * differ only in adding id and then class attributes before the type attribute. Each routes
 * through ScriptSwitcher, which picks the script body by enum value. Each closes with
 * WriteFullEndElement, so even an empty body gets a separate closing tag rather than a self-closed
 * element.
 */
using System.Text;
using System.Xml;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    internal class ScriptWriter
    {
        /// <summary>
        /// FitWidth is the only member, so ScriptSwitcher's default branch is reached only by a
        /// value cast from some other integer.
        /// </summary>
        public enum ScriptTypes
        {
            
            FitWidth
        }

        public static void WriteScript(ScriptTypes type,XmlWriter writer)
        {
            writer.WriteStartElement("script");
            writer.WriteAttributeString("type", "text/javascript");
            ScriptSwitcher(type,writer);
            writer.WriteFullEndElement();
        }

        public static void WriteScript(ScriptTypes type,string id,XmlWriter writer)
        {
            writer.WriteStartElement("script");
            writer.WriteAttributeString("id", id);
            writer.WriteAttributeString("type","text/javascript");
            ScriptSwitcher(type, writer);
            writer.WriteFullEndElement();
        }

        public static void WriteScript(ScriptTypes type, string id,string clas, XmlWriter writer)
        {
            writer.WriteStartElement("script");
            writer.WriteAttributeString("id", id);
            writer.WriteAttributeString("class", clas);
            writer.WriteAttributeString("type", "text/javascript");
            ScriptSwitcher(type, writer);
            writer.WriteFullEndElement();
        }

        private static void ScriptSwitcher(ScriptTypes type ,XmlWriter writer)
        {
            switch(type)
            {
                case ScriptTypes.FitWidth:
                    FitWidth(writer);
                    break;
                
                // No body is written here; the calling overload still closes the element, leaving
                // an empty script tag.
                default:
                    Logger.Warn("Nonexistent script, writting blank script tag");
                    break;
            }
        }
        
        /// <summary>
        /// Builds a script that pairs the i-th element of class TSpan with the i-th of class BBox
        /// and scales the span so its rendered size fills the box's inline style size; e.g. a span
        /// measuring 99px wide becomes 100 after the +1, and in a box styled 150px wide it gets a
        /// horizontal factor of 1.5.
        /// </summary>
        private static void FitWidth(XmlWriter xmlWriter)
        {
            StringBuilder builder = new StringBuilder();

            //NOTE: the +1 is to fix the issue with Chrome where gdi line spacing properties used in measurements do not 
            // match on how they are calculated in the browser and thus get clipped.
            builder.Append("var TSpan = document.getElementsByClassName(\"TSpan\");\n");
            builder.Append("var box = document.getElementsByClassName(\"BBox\");\n");
            builder.Append("for (i=0; i< TSpan.length; i++)\n");
            builder.Append("{\n");
            builder.Append("\t var width = (TSpan[i].offsetWidth + 1); \n");
            builder.Append("\t var actualwidth = (parseFloat(box[i].style.width)); \n");
            builder.Append("\t var height = (TSpan[i].offsetHeight + 1); \n");
            builder.Append("\t var actualheight = (parseFloat(box[i].style.height)); \n");
            builder.Append("\t var resizeW = actualwidth/width; \n");
            builder.Append("\t var resizeH = actualheight/height; \n");
            builder.Append("\t TSpan[i].style.Trasform        = \"matrix(\" + resizeW + \",0,0,\" + resizeH + \",0.5,0)\"; \n");
            builder.Append("\t TSpan[i].style.MsTransform     = \"matrix(\" + resizeW + \",0,0,\" + resizeH + \",0.5,-1)\"; \n");
            builder.Append("\t TSpan[i].style.OTransform      = \"matrix(\" + resizeW + \",0,0,\" + resizeH + \",0.5,-1)\"; \n");
            builder.Append("\t TSpan[i].style.MozTransform    = \"matrix(\" + resizeW + \",0,0,\" + resizeH + \",0.5px,-1px)\"; \n");
            builder.Append("\t TSpan[i].style.WebkitTransform = \"matrix(\" + resizeW + \",0,0,\" + resizeH + \",0.5,-1)\"; \n");
            // A top-left origin keeps the scaled span anchored at the box's corner instead of
            // scaling about its centre.
            builder.Append("\t TSpan[i].style.TransformOrigin       = \" top left\"; \n");
            builder.Append("\t TSpan[i].style.MsTransformOrigin     = \" top left\"; \n");
            builder.Append("\t TSpan[i].style.OTransformOrigin      = \" top left\"; \n");
            builder.Append("\t TSpan[i].style.MozTransformOrigin    = \" top left\"; \n");
            builder.Append("\t TSpan[i].style.WebkitTransformOrigin = \" top left\"; \n");
            builder.Append("}");

            // WriteRaw inserts the text unescaped, so characters such as the < in the loop
            // condition reach the page as-is.
            xmlWriter.WriteRaw(builder.ToString());
        }
    }
}
