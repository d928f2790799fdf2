using System;
using System.Text;
using RallaRen.OfficeBinaryRecords;

namespace RallaRen
{
    /// <summary>The text of a shape or of an outline: its characters in some encoding.</summary>
    public abstract class TextAtomRecord : Record
    {
        public string Text { get; protected set; }
    }

    /// <summary>TextCharsAtom: UTF-16 characters.</summary>
    [OfficeRecord(0x0FA0)]
    public class TextCharsAtomRecord : TextAtomRecord
    {
        protected override void Parse()
        {
            Text = Encoding.Unicode.GetString(Bytes, 0, Bytes.Length & ~1);
        }
    }

    /// <summary>TextBytesAtom: the low bytes of UTF-16 characters whose high bytes are zero.</summary>
    [OfficeRecord(0x0FA8)]
    public class TextBytesAtomRecord : TextAtomRecord
    {
        protected override void Parse()
        {
            StringBuilder text = new StringBuilder(Bytes.Length);
            foreach (byte b in Bytes)
                text.Append((char)b);
            Text = text.ToString();
        }
    }

    /// <summary>OutlineTextRefAtom: the index of a shape's text in the slide's outline text.</summary>
    [OfficeRecord(0x0F9E)]
    public class OutlineTextRefAtomRecord : Record
    {
        public int Index { get; private set; }

        protected override void Parse()
        {
            if (Bytes.Length >= 4)
                Index = BitConverter.ToInt32(Bytes, 0);
        }
    }

    /// <summary>FontEntityAtom: a font name of up to 32 UTF-16 characters, null-terminated.</summary>
    [OfficeRecord(0x0FB7)]
    public class FontEntityAtom : Record
    {
        public string FontName { get; private set; }

        protected override void Parse()
        {
            string name = Encoding.Unicode.GetString(Bytes, 0, Math.Min(64, Bytes.Length & ~1));
            int end = name.IndexOf('\0');
            FontName = end < 0 ? name : name.Substring(0, end);
        }
    }

    /// <summary>
    /// ColorSchemeAtom: the eight scheme colors (red byte first) of a slide or master; Instance 1
    /// is the scheme in use.
    /// </summary>
    [OfficeRecord(0x07F0)]
    public class ColorSchemeAtom : Record
    {
        public uint Background { get { return ColorFromIdx(0); } }
        public uint TextAndLines { get { return ColorFromIdx(1); } }
        public uint Shadows { get { return ColorFromIdx(2); } }
        public uint TitleText { get { return ColorFromIdx(3); } }
        public uint Fills { get { return ColorFromIdx(4); } }
        public uint Accent { get { return ColorFromIdx(5); } }
        public uint AccentAndHyperlink { get { return ColorFromIdx(6); } }
        public uint AccentAndFollowedHyperlink { get { return ColorFromIdx(7); } }

        /// <summary>The color of a scheme index 0 to 7; 0 past the end.</summary>
        public uint ColorFromIdx(byte index)
        {
            return index * 4 + 4 <= Bytes.Length ? BitConverter.ToUInt32(Bytes, index * 4) : 0;
        }
    }

    /// <summary>ProgTags: programmable tags of a shape or slide.</summary>
    [OfficeRecord(0x1388)]
    public class ProgTags : Record
    {
    }

    /// <summary>ProgBinaryTag: a binary tag, named and with its data.</summary>
    [OfficeRecord(0x138A)]
    public class ProgBinaryTag : Record
    {
    }

    /// <summary>BinaryTagDataBlob: the data of a binary tag, here the PowerPoint 2000 extensions.</summary>
    [OfficeRecord(0x138B)]
    public class ProgBinaryTagData : Record
    {
    }
}
