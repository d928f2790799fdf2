/*
 * Reads one font record from a reader that sits at the record's start and builds an Open XML Font
 * from it. The flag byte gives the pitch and TrueType settings, then the fixed fields and six
 * 32-bit signature words follow, then one or two zero-terminated UTF-16 names. GetFieldEnd finds
 * where each name ends, so the whole string can be read in one call.
 */
using System;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace RallaRen
{
    internal class FontParser
    {
        public static DocumentFormat.OpenXml.Wordprocessing.Font ParseFont(InternalFileReader reader, int length)
        {
            Font font = new Font();
            long startPos = reader.BaseStream.Position;
            //flags
            byte flags = reader.ReadByte();            
            Int32 flagsInt = flags;
            
            // Shifting into a byte and back keeps only the two low bits. For flags 0x05,
            // (byte)(0x05 << 6) is 0x40 and 0x40 >> 6 is 1, giving Fixed. Values 0 and 3 give
            // Default.
            flagsInt = (byte)(flagsInt << 6);
            flagsInt >>= 6;
            font.Pitch = new DocumentFormat.OpenXml.Wordprocessing.Pitch();
            if (flagsInt == 1)
                font.Pitch.Val = FontPitchValues.Fixed;
            else if (flagsInt == 2)
                font.Pitch.Val = FontPitchValues.Variable;
            else //default value
                font.Pitch.Val = FontPitchValues.Default;

            font.NotTrueType = new DocumentFormat.OpenXml.Wordprocessing.NotTrueType();
            // The bit is inverted: when mask 0x04 is set, NotTrueType is false, and otherwise it
            // is true.
            if (BitmaskParser.GetAsBool(flags, 0x04))
                font.NotTrueType.Val = false;
            else 
                font.NotTrueType.Val = true;

            short fontFamilyValue = reader.ReadInt16();
            byte wWeight = reader.ReadByte();
            byte chs = reader.ReadByte();
            byte[] panose = reader.ReadBytes(10);

            font.FontSignature = new FontSignature();
            // Each word becomes eight uppercase hex digits, so 0x1F is written as "0000001F".
            font.FontSignature.UnicodeSignature0 = new HexBinaryValue(String.Format("{0:X8}", reader.ReadUInt32()));
            font.FontSignature.UnicodeSignature1 = new HexBinaryValue(String.Format("{0:X8}", reader.ReadUInt32()));
            font.FontSignature.UnicodeSignature2 = new HexBinaryValue(String.Format("{0:X8}", reader.ReadUInt32()));
            font.FontSignature.UnicodeSignature3 = new HexBinaryValue(String.Format("{0:X8}", reader.ReadUInt32()));
            font.FontSignature.CodePageSignature0 = new HexBinaryValue(String.Format("{0:X8}", reader.ReadUInt32()));
            font.FontSignature.CodePageSignature1 = new HexBinaryValue(String.Format("{0:X8}", reader.ReadUInt32()));

            //parse the font name
            string fontName = string.Empty;
            long pos = reader.BaseStream.Position;
            long posEnd = GetFieldEnd(reader);
            // The span includes the two-byte terminator, so "Ab" spans 6 bytes and decodes to
            // "Ab\0", which the next line strips. Reading the full span leaves the reader just
            // past the terminator.
            fontName = Encoding.Unicode.GetString(reader.ReadBytes((int)(posEnd - pos)));
            fontName = fontName.Replace("\x0000", "");
            if (!string.IsNullOrEmpty(fontName))
                font.Name = fontName;

            //parse the alternate name
            string altFontName = string.Empty;
            // The alternate name is read only while fewer than length bytes of the record have
            // been consumed.
            if ((reader.BaseStream.Position - startPos) < length)
            {
                pos = reader.BaseStream.Position;
                posEnd = GetFieldEnd(reader);
                altFontName = Encoding.Unicode.GetString(reader.ReadBytes((int)(posEnd - pos)));
                altFontName = altFontName.Replace("\x0000", "");
            }
            if (!string.IsNullOrEmpty(altFontName))
            {
                font.AltName = new DocumentFormat.OpenXml.Wordprocessing.AltName();
                font.AltName.Val = altFontName;
            }
            return font;
        }
        /// <summary>
        /// Finds the end of a zero terminated Unicode string
        /// </summary>
        public static long GetFieldEnd(InternalFileReader reader)
        {
            // Each ReadInt16 takes two bytes, so the result is the position just past the first
            // zero unit. Seeking back lets the caller read the string from its start.
            long pos = reader.BaseStream.Position;
            while (reader.ReadInt16() != 0)
            { };
            long retVal = reader.BaseStream.Position;
            reader.BaseStream.Seek(pos, System.IO.SeekOrigin.Begin);
            return retVal;
        }
    }
}
