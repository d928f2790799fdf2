using System.Xml;

namespace RallaRen 
{
    internal class FontConverter
    {                
        public static void WriteFont(XF xf, XlsDocument xlsDocument,XmlWriter xmlWriter)
        {
            if (xf == null)
                return;
            if (xf.FontIdx < 0)
                return;
            if (xf.FontIdx - 1 >= xlsDocument.DocumentFontList.Count)
                return;
            
            int actualFontIndex = xf.FontIdx > 4 ? (xf.FontIdx - 1) : xf.FontIdx;
            if (actualFontIndex >= xlsDocument.DocumentFontList.Count)
                return;

            FONT font = xlsDocument.DocumentFontList[actualFontIndex];
                
            xmlWriter.WriteAttributeString("font", font.FontName);            
            xmlWriter.WriteAttributeString("font-size",(font.FontSize * Util.POINTS_TO_PX).ToString());
           
            WriteFontColor(xf,font,xlsDocument,xmlWriter);

            if(font.Bold)
                xmlWriter.WriteAttributeString("font-weight","bold");
            if(font.Italic)
                xmlWriter.WriteAttributeString("font-style","italic");
            if(font.Underline)
                xmlWriter.WriteAttributeString("underline",((int)Underline_type.Single).ToString());
            if(font.Strike)
                xmlWriter.WriteAttributeString("strike",((int)Underline_type.Single).ToString());
        }

        public static void WriteFont(FONT font,XmlWriter xmlWriter,XlsDocument xlsDocument)
        {
            
            if (font.FontName != string.Empty)                
                xmlWriter.WriteAttributeString("font",font.FontName);
            
            if (font.FontSize != 0)
                xmlWriter.WriteAttributeString("font-size",(font.FontSize * Util.POINTS_TO_PX).ToString());

            string foreColor = PredefinedColors.GetHexaColorFromId(font.ColorIndex, xlsDocument.PalleteColor);
            
            if (foreColor != string.Empty)
                xmlWriter.WriteAttributeString("color",foreColor);
            
            if(font.Bold)
                xmlWriter.WriteAttributeString("font-weight","bold");
            if(font.Italic)
                xmlWriter.WriteAttributeString("font-style","italic");
            if(font.Underline)
                xmlWriter.WriteAttributeString("underline",((int)Underline_type.Single).ToString());
            if(font.Strike)
                xmlWriter.WriteAttributeString("strike",((int)Underline_type.Single).ToString());
        }

        private static void WriteFontColor(XF xf,FONT font,XlsDocument xlsDocument,XmlWriter xmlWriter)
        {            
            if(xf.HasXFExt == 1)
            {
                foreach(XFExt xfExt in xlsDocument.DocumentXFExtList)
                {
                    if(xfExt.XfIdx == xf.XfIndex)
                    {
                        string textColor = xfExt.TextColor;
                        if(textColor != string.Empty)
                        {
                            xmlWriter.WriteAttributeString("color",textColor);
                            break;
                        }
                        break;
                    }
                }
            }
            else
            {
                string foreColor = PredefinedColors.GetHexaColorFromId(font.ColorIndex, xlsDocument.PalleteColor);
                    
                if (foreColor != string.Empty)
                    xmlWriter.WriteAttributeString("color",foreColor);
            }
        }
    }
}
