using System.Xml;

namespace RallaRen 
{
    internal class FillConverter
    {
        public static void WriteFill(XF xf,XlsDocument xlsDocument,XmlWriter xmlWriter)
        {
            if (xf == null)
                return;
            
            if(xf.HasXFExt == 1)
            {
                foreach(XFExt xfExt in xlsDocument.DocumentXFExtList)
                {
                    if(xfExt.XfIdx == xf.XfIndex)
                    {
                        string cellForeColor = xfExt.CellForeColor;
                        string cellBackColor = xfExt.CellBackColor;
                        if (cellForeColor != string.Empty && cellForeColor != "FFFFFF")
                        {
                            xmlWriter.WriteAttributeString("fill", cellForeColor);
                            break;
                        }
                        
                        if (cellBackColor != string.Empty && cellBackColor != "FFFFFF")
                        {
                            xmlWriter.WriteAttributeString("fill", cellBackColor);
                            break;
                        }
                        break;
                    }
                }
            }
            else
            {
                if(xf.FillPattern==(byte)0x1)
                {
                    string foreCellFillColor = string.Empty;
                    string backCellFillColor = string.Empty;                
                
                    foreCellFillColor = PredefinedColors.GetHexaColorFromId((ushort)xf.ForeCellFillIdx,xlsDocument.PalleteColor);
                    backCellFillColor = PredefinedColors.GetHexaColorFromId((ushort)xf.BackCellFillIdx,xlsDocument.PalleteColor);
                                    
                    if(foreCellFillColor != string.Empty && foreCellFillColor != "FFFFFF")
                    {
                        xmlWriter.WriteAttributeString("fill",foreCellFillColor);
                        return;
                    }
                    if(backCellFillColor != string.Empty && backCellFillColor != "FFFFFF")
                        xmlWriter.WriteAttributeString("fill",backCellFillColor);
                }  
            }          
        }
    }
}
