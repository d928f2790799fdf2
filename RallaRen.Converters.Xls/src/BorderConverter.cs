using System.Xml;

namespace RallaRen 
{
    internal class BorderConverter
    {  
        public static void WriteBorders(XF xf,XlsDocument xlsDocument,XmlWriter xmlWriter)
        {
            if(xf == null)
                return;

            if(xf.LeftBorder != 0)
            {
                WriteBorderStyle(xf.LeftBorder,BorderType.Left,xmlWriter);
                WriteBorderFill(xf,xlsDocument,BorderType.Left,xmlWriter);
            }
            if(xf.TopBorder != 0)
            {
                WriteBorderStyle(xf.TopBorder,BorderType.Top,xmlWriter);
                WriteBorderFill(xf,xlsDocument,BorderType.Top,xmlWriter);
            }
            if(xf.RightBorder != 0)
            {
                WriteBorderStyle(xf.RightBorder,BorderType.Right,xmlWriter);
                WriteBorderFill(xf,xlsDocument,BorderType.Right,xmlWriter);
            }
            if(xf.BottomBorder != 0)
            {
                WriteBorderStyle(xf.BottomBorder,BorderType.Bottom,xmlWriter);
                WriteBorderFill(xf,xlsDocument,BorderType.Bottom,xmlWriter);
            }
            if (xf.DiagonalBorder != 0)
            {
                WriteBorderStyle(xf.DiagonalBorder, BorderType.Diagonal, xmlWriter);
                WriteBorderFill(xf, xlsDocument, BorderType.Diagonal, xmlWriter);
            }
        }

        public static void WriteBorders(XF firstCellXf, XF lastCellXf, XlsDocument xlsDocument, XmlWriter xmlWriter)
        {
            if (firstCellXf.LeftBorder != 0)
            {
                WriteBorderStyle(firstCellXf.LeftBorder, BorderType.Left, xmlWriter);
                WriteBorderFill(firstCellXf, xlsDocument, BorderType.Left, xmlWriter);
            }
            if (firstCellXf.TopBorder != 0)
            {
                WriteBorderStyle(firstCellXf.TopBorder, BorderType.Top, xmlWriter);
                WriteBorderFill(firstCellXf, xlsDocument, BorderType.Top, xmlWriter);
            }
            if (lastCellXf.RightBorder != 0)
            {
                WriteBorderStyle(lastCellXf.RightBorder, BorderType.Right, xmlWriter);
                WriteBorderFill(lastCellXf, xlsDocument, BorderType.Right, xmlWriter);
            }
            if (lastCellXf.BottomBorder != 0)
            {
                WriteBorderStyle(lastCellXf.BottomBorder, BorderType.Bottom, xmlWriter);
                WriteBorderFill(lastCellXf, xlsDocument, BorderType.Bottom, xmlWriter);
            }
        }

        private static void WriteBorderStyle(int borderStyle,BorderType borderType,XmlWriter xmlWriter)
        {
            int borderWidth = 0;
            switch(borderStyle)
            {
                case 0: return;
                case 12:
                case 10:
                case 8:
                case 2: borderWidth = 2;break;
                case 11:
                case 9:
                case 4:
                case 3:
                case 1: borderWidth =1;break;
                case 5:
                case 6: borderWidth = 3;break;
            }
            switch(borderType)
            {
                case BorderType.Left: xmlWriter.WriteAttributeString("border-left-width",borderWidth.ToString());break;
                case BorderType.Top: xmlWriter.WriteAttributeString("border-top-width",borderWidth.ToString());break;
                case BorderType.Right: xmlWriter.WriteAttributeString("border-right-width",borderWidth.ToString());break;
                case BorderType.Bottom: xmlWriter.WriteAttributeString("border-bottom-width",borderWidth.ToString());break;
                case BorderType.Diagonal: xmlWriter.WriteAttributeString("border-diagonal-width", borderWidth.ToString()); break;
            }            
        }

        private static void WriteBorderFill(XF xf,XlsDocument xlsDocument,BorderType borderType,XmlWriter xmlWriter)
        {
            string borderColor = string.Empty;

            if(xf.HasXFExt == 1)
            {
                foreach(XFExt xfExt in xlsDocument.DocumentXFExtList)
                {
                    if(xfExt.XfIdx == xf.XfIndex)
                    {
                        switch(borderType)
                        {
                            case BorderType.Left:
                                if(xfExt.LeftBorderColor != string.Empty)
                                    xmlWriter.WriteAttributeString("border-left-color",xfExt.LeftBorderColor);
                                return;
                            case BorderType.Top:
                                if(xfExt.TopBorderColor != string.Empty)
                                    xmlWriter.WriteAttributeString("border-top-color",xfExt.TopBorderColor);
                                return;
                            case BorderType.Right:
                                if(xfExt.RightBorderColor != string.Empty)
                                    xmlWriter.WriteAttributeString("border-right-color",xfExt.RightBorderColor);
                                return;
                            case BorderType.Bottom:
                                if(xfExt.BottomBorderColor != string.Empty)
                                    xmlWriter.WriteAttributeString("border-bottom-color",xfExt.BottomBorderColor);
                                return;
                            case BorderType.Diagonal:
                                if (xfExt.DiagonalBorderColor != string.Empty)
                                    xmlWriter.WriteAttributeString("border-diagonal-color", xfExt.DiagonalBorderColor);
                                return;
                            default:
                                return;
                        }
                    }
                }
            }            
            else
            {
                switch(borderType)
                {
                    case BorderType.Left:
                        borderColor = PredefinedColors.GetHexaColorFromId((ushort)xf.LeftBorderColorIdx, xlsDocument.PalleteColor);
                        if(borderColor != string.Empty)
                            xmlWriter.WriteAttributeString("border-left-color",borderColor);
                        break;
                    case BorderType.Top:
                        borderColor = PredefinedColors.GetHexaColorFromId((ushort)xf.TopBorderColorIdx, xlsDocument.PalleteColor);                        
                        if(borderColor != string.Empty)
                            xmlWriter.WriteAttributeString("border-top-color",borderColor);
                        break;
                    case BorderType.Right:
                        borderColor = PredefinedColors.GetHexaColorFromId((ushort)(xf.RightBorderColorIdx >> 3),xlsDocument.PalleteColor);                        
                        if(borderColor != string.Empty)
                            xmlWriter.WriteAttributeString("border-right-color",borderColor);
                        break;
                    case BorderType.Bottom:
                        borderColor = PredefinedColors.GetHexaColorFromId((ushort)(xf.BottomBorderColoIdx >> 3),xlsDocument.PalleteColor);                        
                        if(borderColor != string.Empty)
                            xmlWriter.WriteAttributeString("border-bottom-color",borderColor);
                        break;
                    case BorderType.Diagonal:
                        borderColor = PredefinedColors.GetHexaColorFromId((ushort)xf.DiagonalBorderColorIdx, xlsDocument.PalleteColor);
                        if (borderColor != string.Empty)
                            xmlWriter.WriteAttributeString("border-diagonal-color", borderColor);
                        break;
                }
            }
        }                
    }
}
