/*
 * Reads a file moniker from the current reader position: an ANSI path, two 16-bit values, a
 * skipped 20-byte block and an optional Unicode path. Each field is read only when ObjectsUtils
 * reports enough remaining bytes. A field that fails the check keeps its default, and later fields
 * are still tried from the same position. LinkTo returns the Unicode path when there is one, and
 * otherwise the ANSI path.
 */
using System.IO;
using System.Text;

namespace RallaRen
{
    internal class FileMoniker : IMoniker
    {
        private const short BYTES_PER_CHAR_ANSI = 1;

        private ushort m_cAnti;
        private uint m_ansiLength;
        private string m_ansiPath;
        private ushort m_endServer;
        private ushort m_versionNumber;
        private uint m_cbUnicodePathSize;
        private uint m_cbUnicodePathBytes;
        private ushort m_usKeyValue;
        private string m_unicodePath;

        public FileMoniker(BinaryReader reader)
        {
            // A null or unreadable reader leaves every field at its default, so LinkTo returns
            // null.
            if (reader == null || reader.BaseStream.CanRead != true) return;

            // cAnti
            if (ObjectsUtils.CanReadNoOfBytes(reader, 2))
            {
                m_cAnti = reader.ReadUInt16();
            }
            // ansiLength
            if (ObjectsUtils.CanReadNoOfBytes(reader, 4))
            {
                m_ansiLength = reader.ReadUInt32();
            }
            // ansi path
            if (m_ansiLength > 0 && m_ansiLength < 32767 && ObjectsUtils.CanReadNoOfBytes(reader, m_ansiLength))
            {
                // Lengths from 1 to 32766 are accepted, and the last byte is dropped as the
                // terminator; for example, ansiLength 6 decodes 5 bytes of text.
                byte[] ansiPath = reader.ReadBytes((int)m_ansiLength);
                // remove the null-terminator
                m_ansiPath = Encoding.Default.GetString(ansiPath, 0, ansiPath.Length - BYTES_PER_CHAR_ANSI);
            }
            // endServer
            if (ObjectsUtils.CanReadNoOfBytes(reader, 2))
            {
                m_endServer = reader.ReadUInt16();
            }
            // versionNumber
            if (ObjectsUtils.CanReadNoOfBytes(reader, 2))
            {
                m_versionNumber = reader.ReadUInt16();
            }
            // skip Scrap DWORDS
            if (ObjectsUtils.CanReadNoOfBytes(reader, 20))
            {
                reader.ReadBytes(20);
            }
            // cbUnicodePathSize
            if (ObjectsUtils.CanReadNoOfBytes(reader, 4))
            {
                m_cbUnicodePathSize = reader.ReadUInt32();
                // The byte count, key value and Unicode path follow only when this size is
                // non-zero.
                if (m_cbUnicodePathSize > 0)
                {
                    // cbUnicodePathBytes
                    if (ObjectsUtils.CanReadNoOfBytes(reader, 4))
                    {
                        m_cbUnicodePathBytes = reader.ReadUInt32();
                        // usKeyValue
                        if (ObjectsUtils.CanReadNoOfBytes(reader, 2))
                        {
                            m_usKeyValue = reader.ReadUInt16();
                        }
                        // unicode path
                        if (m_cbUnicodePathBytes > 0 && ObjectsUtils.CanReadNoOfBytes(reader, m_cbUnicodePathBytes))
                        {
                            byte[] unicode = reader.ReadBytes((int)m_cbUnicodePathBytes);
                            // The bytes are decoded as UTF-16 little-endian, and no terminator is
                            // removed.
                            m_unicodePath = Encoding.Unicode.GetString(unicode);
                        }
                    }
                }
            }
        }

        public string LinkTo
        {
            get
            {
                // An empty or missing Unicode path falls back to the ANSI path, which may itself
                // be null.
                return !string.IsNullOrEmpty(m_unicodePath) ? m_unicodePath : m_ansiPath;
            }
        }
    }
}
