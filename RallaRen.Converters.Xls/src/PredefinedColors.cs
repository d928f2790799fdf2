namespace RallaRen 
{  
    internal class PredefinedColors
    {
        public static string GetHexaColorFromId(ushort colorID)
        {
            return GetHexaColorFromId(colorID, null);
        }

        public static string GetHexaColorFromId(ushort colorID, PaletteColor palleteColor) 
        {
            if(palleteColor != null && colorID > 7 && colorID-8 < palleteColor.ColorCount)
                return palleteColor.RgbColorList[colorID-8].HexCode6Digits;

            switch(colorID) 
            {
                case 0: return "000000";
                case 1: return "FFFFFF";
                case 2: return "FF0000";
                case 3: return "00FF00";
                case 4: return "0000FF";
                case 5: return "FFFF00";
                case 6: return "FF00FF";
                case 7: return "00FFFF";
                case 8: return "000000";
                case 9: return "FFFFFF";
                case 10: return "FF0000";
                case 11: return "00FF00";
                case 12: return "0000FF";
                case 13: return "FFFF00";
                case 14: return "FF00FF";
                case 15: return "00FFFF";
                case 16: return "800000";
                case 17: return "008000";
                case 18: return "000080";
                case 19: return "808000";
                case 20: return "800080";
                case 21: return "008080";
                case 22: return "C0C0C0";
                case 23: return "808080";
                case 24: return "9999FF";
                case 25: return "993366";
                case 26: return "FFFFCC";
                case 27: return "CCFFFF";
                case 28: return "660066";
                case 29: return "FF8080";
                case 30: return "0066CC";
                case 31: return "CCCCFF";
                case 32: return "000080";
                case 33: return "FF00FF";
                case 34: return "FFFF00";
                case 35: return "00FFFF";
                case 36: return "800080";
                case 37: return "800000";
                case 38: return "008080";
                case 39: return "0000FF";
                case 40: return "00CCFF";
                case 41: return "CCFFFF";
                case 42: return "CCFFCC";
                case 43: return "FFFF99";
                case 44: return "99CCFF";
                case 45: return "FF99CC";
                case 46: return "CC99FF";
                case 47: return "FFCC99";
                case 48: return "3366FF";
                case 49: return "33CCCC";
                case 50: return "99CC00";
                case 51: return "FFCC00";
                case 52: return "FF9900";
                case 53: return "FF6600";
                case 54: return "666699";
                case 55: return "969696";
                case 56: return "003366";
                case 57: return "339966";
                case 58: return "003300";
                case 59: return "333300";
                case 60: return "993300";
                case 61: return "993366";
                case 62: return "333399";
                case 63: return "333333";
                case 64: return "";
                case 65: return "";
                case 66: return "";
                case 67: return "";
                case 68: return "";
                case 69: return "";
                case 70: return "Auto";
                default: return "";
            }
        }
    }        
}
