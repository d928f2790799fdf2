using System;
using System.Collections.Generic;
using System.IO;
using RallaRen.OfficeBinaryRecords;

namespace RallaRen
{
    /// <summary>
    /// The kind of a text ([MS-PPT] 2.13.33 TextTypeEnum); the value is the record instance of a
    /// TextMasterStyleAtom. UNUSED9 is no text type and marks "none".
    /// </summary>
    public enum TextType
    {
        TITLE_NOTESMASTER = 0,
        BODY_NOTEMASTER = 1,
        /// <summary>Notes text, which masters have no style for.</summary>
        UNUSED5 = 2,
        TextTypeOther = 4,
        CENTERBODY = 5,
        CENTERTITLE = 6,
        HALFBODY = 7,
        QUARTERBODY = 8,
        UNUSED9 = 9,
    }

    /// <summary>TextHeaderAtom: the text type of the text that follows.</summary>
    [OfficeRecord(0x0F9F)]
    public class TextHeaderAtom : Record
    {
        public TextType TextType { get; private set; }

        protected override void Parse()
        {
            if (Bytes.Length >= 4)
                TextType = (TextType)BitConverter.ToInt32(Bytes, 0);
        }
    }

    /// <summary>
    /// A color ([MS-PPT] 2.12.2 ColorIndexStruct): red, green, blue and an index, 0xFE for the
    /// RGB value, else a color scheme index.
    /// </summary>
    public class GrColorAtom
    {
        private readonly byte m_red, m_green, m_blue, m_index;

        public GrColorAtom(BinaryReader reader)
        {
            m_red = reader.ReadByte();
            m_green = reader.ReadByte();
            m_blue = reader.ReadByte();
            m_index = reader.ReadByte();
        }

        public bool IsRGBColor { get { return m_index == 0xFE; } }

        public bool IsIndexedColor { get { return m_index < 0xFE; } }

        /// <summary>A scheme index of the eight colors of a ColorSchemeAtom.</summary>
        public bool IsValidThemeColor { get { return m_index < 8; } }

        /// <summary>The scheme index less one (MsoThemeColorIndex counts from one less); readers add one back.</summary>
        public int SchemeColorIdx { get { return m_index - 1; } }

        /// <summary>"RRGGBB".</summary>
        public string RGBColor { get { return m_red.ToString("X2") + m_green.ToString("X2") + m_blue.ToString("X2"); } }
    }

    /// <summary>
    /// The paragraph formatting of a run of text ([MS-PPT] 2.9.18 TextPFException, in a
    /// TextPFRun or a master style level). Each value counts only where its Has flag is set.
    /// </summary>
    public class ParagraphRun
    {
        public uint Length;
        public ushort IndentLevel;
        public bool HasBulletFlags, IsBulletCharPresent, HasBulletChar, HasBulletTypeface, HasBulletSize, HasBulletColor;
        public ushort BulletChar, BulletTypefaceIdx;
        public short BulletSize;
        public GrColorAtom BulletColor;
        public bool HasAlignment, HasLineSpacing, HasSpaceBefore, HasSpaceAfter, HasLeftMargin, HasIndent, HasTextDirection;
        public short Alignment, LineSpacing, SpaceBefore, SpaceAfter, LeftMargin, Indent, TextDirection;

        public ParagraphRun(BinaryReader reader)
        {
            uint masks = reader.ReadUInt32();
            Func<int, bool> has = bit => (masks & (1u << bit)) != 0;
            if ((masks & 0xF) != 0)
            {
                HasBulletFlags = true;
                IsBulletCharPresent = (reader.ReadUInt16() & 0x1) != 0;
            }
            if (HasBulletChar = has(7)) BulletChar = reader.ReadUInt16();
            if (HasBulletTypeface = has(4)) BulletTypefaceIdx = reader.ReadUInt16();
            if (HasBulletSize = has(6)) BulletSize = reader.ReadInt16();
            if (HasBulletColor = has(5)) BulletColor = new GrColorAtom(reader);
            if (HasAlignment = has(11)) Alignment = reader.ReadInt16();
            if (HasLineSpacing = has(12)) LineSpacing = reader.ReadInt16();
            if (HasSpaceBefore = has(13)) SpaceBefore = reader.ReadInt16();
            if (HasSpaceAfter = has(14)) SpaceAfter = reader.ReadInt16();
            if (HasLeftMargin = has(8)) LeftMargin = reader.ReadInt16();
            if (HasIndent = has(10)) Indent = reader.ReadInt16();
            if (has(15)) reader.ReadInt16(); // defaultTabSize
            if (has(20)) reader.ReadBytes(reader.ReadUInt16() * 4); // tabStops
            if (has(16)) reader.ReadInt16(); // fontAlign
            if ((masks & 0xE0000) != 0) reader.ReadInt16(); // wrapFlags
            if (HasTextDirection = has(21)) TextDirection = reader.ReadInt16();
        }
    }

    /// <summary>
    /// The character formatting of a run of text ([MS-PPT] 2.9.13 TextCFException, in a
    /// TextCFRun or a master style level).
    /// </summary>
    public class CharacterRun
    {
        public uint Length;
        public bool HasStyle, IsBold, isItalic, isUnderline;
        public bool HasAsciiFont, HasFeoFont, HasAnsiFont, HasSymbolFont, HasSize, HasColor;
        public short AsciiFontIdx = -1, FeoFontIdx = -1, AnsiFontIdx = -1, SymbolFontIdx = -1;
        public short Size;
        public GrColorAtom Color;

        private CharacterRun()
        {
        }

        public CharacterRun(BinaryReader reader)
        {
            uint masks = reader.ReadUInt32();
            Func<int, bool> has = bit => (masks & (1u << bit)) != 0;
            // bold, italic, underline, shadow, fehint, kumi, emboss, fHasStyle
            if ((masks & 0x3EB7) != 0)
            {
                HasStyle = true;
                ushort style = reader.ReadUInt16();
                IsBold = (style & 0x1) != 0;
                isItalic = (style & 0x2) != 0;
                isUnderline = (style & 0x4) != 0;
            }
            if (HasAsciiFont = has(16)) AsciiFontIdx = reader.ReadInt16();
            if (HasFeoFont = has(21)) FeoFontIdx = reader.ReadInt16();
            if (HasAnsiFont = has(22)) AnsiFontIdx = reader.ReadInt16();
            if (HasSymbolFont = has(23)) SymbolFontIdx = reader.ReadInt16();
            if (HasSize = has(17)) Size = reader.ReadInt16();
            if (HasColor = has(18)) Color = new GrColorAtom(reader);
            if (has(19)) reader.ReadInt16(); // position
        }

        public CharacterRun Clone()
        {
            return (CharacterRun)MemberwiseClone();
        }
    }

    /// <summary>
    /// StyleTextPropAtom: the paragraph and character runs of the text before it. Its body is
    /// split by the text's length, so the runs are read by ExtractStyles.
    /// </summary>
    [OfficeRecord(0x0FA1)]
    public class StyleTextPropAtom : Record
    {
        public List<ParagraphRun> ParagraphRunList { get; private set; }
        public List<CharacterRun> CharacterRunList { get; private set; }

        public StyleTextPropAtom()
        {
            ParagraphRunList = new List<ParagraphRun>();
            CharacterRunList = new List<CharacterRun>();
        }

        /// <summary>Reads the runs; together they cover the text and one more character.</summary>
        public void ExtractStyles(string text)
        {
            ParagraphRunList = new List<ParagraphRun>();
            CharacterRunList = new List<CharacterRun>();
            BinaryReader reader = new BinaryReader(new MemoryStream(Bytes));
            try
            {
                for (long covered = 0; covered < text.Length + 1;)
                {
                    uint count = reader.ReadUInt32();
                    ushort level = reader.ReadUInt16();
                    ParagraphRun run = new ParagraphRun(reader) { Length = count, IndentLevel = level };
                    ParagraphRunList.Add(run);
                    covered += count;
                }
                for (long covered = 0; covered < text.Length + 1;)
                {
                    uint count = reader.ReadUInt32();
                    CharacterRun run = new CharacterRun(reader) { Length = count };
                    CharacterRunList.Add(run);
                    covered += count;
                }
            }
            catch (EndOfStreamException)
            {
                // A body cut short keeps the runs read before the end.
            }
        }
    }

    /// <summary>
    /// TextMasterStyleAtom: the paragraph and character formatting of each indent level of one
    /// text type (the record instance).
    /// </summary>
    [OfficeRecord(0x0FA3)]
    public class TextMasterStyleAtom : Record
    {
        public List<ParagraphRun> ParagraphRunList { get; private set; }
        public List<CharacterRun> CharacterRunList { get; private set; }

        public TextType TextType { get { return (TextType)Instance; } }

        public int IndentLevelCount { get { return Math.Min(ParagraphRunList.Count, CharacterRunList.Count); } }

        protected override void Parse()
        {
            ParagraphRunList = new List<ParagraphRun>();
            CharacterRunList = new List<CharacterRun>();
            BinaryReader reader = new BinaryReader(new MemoryStream(Bytes));
            try
            {
                int levels = reader.ReadUInt16();
                for (int i = 0; i < levels; i++)
                {
                    // Types from center body on name the level of each entry.
                    if (Instance >= (ushort)TextType.CENTERBODY)
                        reader.ReadUInt16();
                    ParagraphRunList.Add(new ParagraphRun(reader));
                    CharacterRunList.Add(new CharacterRun(reader));
                }
            }
            catch (EndOfStreamException)
            {
            }
        }
    }

    /// <summary>TextRulerAtom: the left margin and first-line indent of the five indent levels.</summary>
    [OfficeRecord(0x0FA6)]
    public class TextRulerAtom : Record
    {
        public bool fLeftMargin1, fLeftMargin2, fLeftMargin3, fLeftMargin4, fLeftMargin5;
        public bool fIndent1, fIndent2, fIndent3, fIndent4, fIndent5;
        public ushort leftMargin1, leftMargin2, leftMargin3, leftMargin4, leftMargin5;
        public ushort indent1, indent2, indent3, indent4, indent5;

        protected override void Parse()
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(Bytes));
            try
            {
                uint masks = reader.ReadUInt32();
                Func<int, bool> has = bit => (masks & (1u << bit)) != 0;
                if (has(1)) reader.ReadUInt16(); // cLevels
                if (has(0)) reader.ReadUInt16(); // defaultTabSize
                if (has(2)) reader.ReadBytes(reader.ReadUInt16() * 4); // tabs
                if (fLeftMargin1 = has(3)) leftMargin1 = reader.ReadUInt16();
                if (fIndent1 = has(8)) indent1 = reader.ReadUInt16();
                if (fLeftMargin2 = has(4)) leftMargin2 = reader.ReadUInt16();
                if (fIndent2 = has(9)) indent2 = reader.ReadUInt16();
                if (fLeftMargin3 = has(5)) leftMargin3 = reader.ReadUInt16();
                if (fIndent3 = has(10)) indent3 = reader.ReadUInt16();
                if (fLeftMargin4 = has(6)) leftMargin4 = reader.ReadUInt16();
                if (fIndent4 = has(11)) indent4 = reader.ReadUInt16();
                if (fLeftMargin5 = has(7)) leftMargin5 = reader.ReadUInt16();
                if (fIndent5 = has(12)) indent5 = reader.ReadUInt16();
            }
            catch (EndOfStreamException)
            {
            }
        }
    }

    /// <summary>
    /// The PowerPoint 2000 paragraph formatting of a run ([MS-PPT] 2.9.20 TextPFException9):
    /// automatic numbering.
    /// </summary>
    public class ParagraphRun9
    {
        public bool HasAutonumbering;
        public uint AutonumberingScheme;

        public ParagraphRun9(BinaryReader reader)
        {
            uint masks = reader.ReadUInt32();
            if ((masks & 0x00800000) != 0) reader.ReadUInt16(); // bulletBlipRef
            if ((masks & 0x01000000) != 0) HasAutonumbering = reader.ReadUInt16() != 0;
            if ((masks & 0x02000000) != 0) AutonumberingScheme = reader.ReadUInt32();
        }
    }

    /// <summary>
    /// StyleTextProp9Atom: the PowerPoint 2000 formatting of the runs of a text, each a
    /// TextPFException9, a TextCFException9 and a TextSIException.
    /// </summary>
    [OfficeRecord(0x0FAC)]
    public class StyleTextProp9Atom : Record
    {
        public List<ParagraphRun9> ParagraphRun9List { get; private set; }

        protected override void Parse()
        {
            ParagraphRun9List = new List<ParagraphRun9>();
            BinaryReader reader = new BinaryReader(new MemoryStream(Bytes));
            try
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    ParagraphRun9List.Add(new ParagraphRun9(reader));
                    // TextCFException9: pp10runid and fBidi follow when pp10ext is set.
                    if ((reader.ReadUInt32() & 0x00100000) != 0)
                        reader.ReadUInt32();
                    // TextSIException: spellInfo, lang, altLang, bidi, pp10 and smart tags.
                    uint si = reader.ReadUInt32();
                    if ((si & 0x01) != 0) reader.ReadUInt16();
                    if ((si & 0x02) != 0) reader.ReadUInt16();
                    if ((si & 0x04) != 0) reader.ReadUInt16();
                    if ((si & 0x40) != 0) reader.ReadUInt16();
                    if ((si & 0x20) != 0) reader.ReadUInt32();
                    if ((si & 0x200) != 0) reader.ReadBytes((int)reader.ReadUInt32() * 4);
                }
            }
            catch (EndOfStreamException)
            {
            }
        }
    }

    /// <summary>FontCollectionContainer: the fonts that runs name by index.</summary>
    [OfficeRecord(0x07D5)]
    public class FontCollection : Record
    {
        public List<FontEntityAtom> FontList { get { return GetChildren<FontEntityAtom>(); } }
    }

    /// <summary>DocumentTextInfoContainer: the fonts and the default text style of the presentation.</summary>
    [OfficeRecord(0x03F2)]
    public class PPEnvironment : Record
    {
        public FontCollection FontCollection { get { return GetChild<FontCollection>(); } }

        public TextMasterStyleAtom TextMasterStyleAtom { get { return GetChild<TextMasterStyleAtom>(); } }
    }

    /// <summary>[MS-PPT] 2.13.21 PlaceholderEnum: what a placeholder shape holds.</summary>
    public enum PlaceHolderEnum : byte
    {
        None = 0x00,
        MasterTitle = 0x01,
        MasterBody = 0x02,
        MasterCenterTitle = 0x03,
        MasterSubTitle = 0x04,
        MasterNotesSlideImage = 0x05,
        MasterNotesBody = 0x06,
        MasterDate = 0x07,
        MasterSlideNumber = 0x08,
        MasterFooter = 0x09,
        MasterHeader = 0x0A,
        NotesSlideImage = 0x0B,
        NotesBody = 0x0C,
        Title = 0x0D,
        Body = 0x0E,
        CenterTitle = 0x0F,
        SubTitle = 0x10,
        VerticalTitle = 0x11,
        VerticalBody = 0x12,
        Object = 0x13,
        Graph = 0x14,
        Table = 0x15,
        ClipArt = 0x16,
        OrgChart = 0x17,
        Media = 0x18,
        VerticalObject = 0x19,
        Picture = 0x1A,
    }

    /// <summary>OEPlaceholderAtom: the placeholder a shape stands for.</summary>
    [OfficeRecord(0x0BC3)]
    public class PlaceHolderAtom : Record
    {
        public PlaceHolderEnum PlaceHolderType { get; private set; }

        protected override void Parse()
        {
            if (Bytes.Length >= 5)
                PlaceHolderType = (PlaceHolderEnum)Bytes[4];
        }

        /// <summary>The placeholder type as the slide markup names it (ST_PlaceholderType); null for none.</summary>
        public static string PlaceholderTypeToString(PlaceHolderEnum type)
        {
            switch (type)
            {
                case PlaceHolderEnum.MasterTitle:
                case PlaceHolderEnum.Title:
                case PlaceHolderEnum.VerticalTitle: return "title";
                case PlaceHolderEnum.MasterBody:
                case PlaceHolderEnum.Body:
                case PlaceHolderEnum.VerticalBody:
                case PlaceHolderEnum.MasterNotesBody:
                case PlaceHolderEnum.NotesBody: return "body";
                case PlaceHolderEnum.MasterCenterTitle:
                case PlaceHolderEnum.CenterTitle: return "ctrTitle";
                case PlaceHolderEnum.MasterSubTitle:
                case PlaceHolderEnum.SubTitle: return "subTitle";
                case PlaceHolderEnum.MasterNotesSlideImage:
                case PlaceHolderEnum.NotesSlideImage: return "sldImg";
                case PlaceHolderEnum.MasterDate: return "dt";
                case PlaceHolderEnum.MasterSlideNumber: return "sldNum";
                case PlaceHolderEnum.MasterFooter: return "ftr";
                case PlaceHolderEnum.MasterHeader: return "hdr";
                case PlaceHolderEnum.Object:
                case PlaceHolderEnum.VerticalObject: return "obj";
                case PlaceHolderEnum.Graph: return "chart";
                case PlaceHolderEnum.Table: return "tbl";
                case PlaceHolderEnum.ClipArt: return "clipArt";
                case PlaceHolderEnum.OrgChart: return "dgm";
                case PlaceHolderEnum.Media: return "media";
                case PlaceHolderEnum.Picture: return "pic";
                default: return null;
            }
        }
    }

    /// <summary>One text of a slide list: its header, characters and styles.</summary>
    public class OutlineTextContainer
    {
        public TextHeaderAtom TextHeader;
        public TextAtomRecord TextAtom;
        public StyleTextPropAtom TextStyle;
    }
}
