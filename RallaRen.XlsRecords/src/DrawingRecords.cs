using System.Collections.Generic;
using System.Text;

namespace RallaRen
{
    /// <summary>The object types (ot of FtCmo) that the converters tell apart.</summary>
    public enum ObjectType
    {
        ftUnknown = -1,
        ftGroup = 0x00,
        ftChart = 0x05,
        /// <summary>A text box.</summary>
        ftCmo_Note = 0x06,
        /// <summary>A picture.</summary>
        ftPioGrbit = 0x08,
    }

    /// <summary>Obj: a drawing object of a sheet; its first sub-record, FtCmo, gives its type.</summary>
    public class OBJ : BiffRecord
    {
        public OBJ(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
        }

        public ObjectType GetObjectType
        {
            get { return m_data.Length >= 6 && UInt16At(0) == 0x0015 ? (ObjectType)UInt16At(4) : ObjectType.ftUnknown; }
        }
    }

    /// <summary>MsoDrawing: OfficeArt records of a sheet's drawing.</summary>
    public class MSODRAWING : BiffRecord
    {
        public MSODRAWING(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
        }

        public byte[] DrawingData
        {
            get { return m_data; }
        }
    }

    /// <summary>
    /// TxO: the text of a text box or note. The text and then its formatting runs come in the
    /// CONTINUE records that follow, read with ReadText and ReadRun.
    /// </summary>
    public class TXO : BiffRecord
    {
        private readonly StringBuilder m_text = new StringBuilder();

        public TXO(InternalFileReader reader, BiffRecordId id, ushort length)
            : base(reader, id, length)
        {
            RunList = new List<KeyValuePair<ushort, ushort>>();
            if (m_data.Length >= 14)
            {
                CchText = UInt16At(10);
                CbRuns = UInt16At(12);
            }
        }

        public ushort CchText { get; private set; }

        public ushort CbRuns { get; private set; }

        public string Text
        {
            get { return m_text.ToString(); }
        }

        /// <summary>The formatting runs: first character and font index (1-based, 4 skipped).</summary>
        public List<KeyValuePair<ushort, ushort>> RunList { get; private set; }

        /// <summary>Reads a flags byte and the characters after it (XLUnicodeStringNoCch).</summary>
        public void ReadText(InternalFileReader reader)
        {
            byte[] data = reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));
            int pos = 0;
            if (data.Length > 0)
                m_text.Append(ReadChars(data, ref pos, CchText - m_text.Length));
        }

        /// <summary>Reads 8-byte runs (ich, ifnt, 4 unused) up to CbRuns / 8 in all.</summary>
        public void ReadRun(InternalFileReader reader)
        {
            while (RunList.Count < CbRuns / 8 && reader.BaseStream.Length - reader.BaseStream.Position >= 8)
            {
                ushort ich = reader.ReadUInt16();
                ushort font = reader.ReadUInt16();
                reader.ReadUInt32();
                RunList.Add(new KeyValuePair<ushort, ushort>(ich, font));
            }
        }

        /// <summary>
        /// Each run's text with its font index; the last run only marks the end of the text.
        /// </summary>
        public Dictionary<string, ushort> GetTextFontPair()
        {
            Dictionary<string, ushort> result = new Dictionary<string, ushort>();
            string text = Text;
            for (int i = 0; i + 1 < RunList.Count; i++)
            {
                int start = System.Math.Min(RunList[i].Key, text.Length);
                int end = System.Math.Min(System.Math.Max(RunList[i + 1].Key, start), text.Length);
                result[text.Substring(start, end - start)] = RunList[i].Value;
            }
            return result;
        }
    }
}
