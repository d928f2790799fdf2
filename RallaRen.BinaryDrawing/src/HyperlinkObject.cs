/*
 * Parses a hyperlink record held in a byte array: a 16-byte class id, a stream version, a 32-bit
 * flag word, and then optional strings and a moniker whose presence the flags decide. The
 * constructor reads the fixed header, and ProcessFlags turns the flag word into booleans.
 * ReadHyperlinkData runs after that, because it relies on those booleans to read the optional
 * parts in stream order. LinkTo then picks the best available target.
 */
using System.IO;
using System.Text;

namespace RallaRen
{
    public class HyperlinkObject
    {
        private const int UNICODE_CODE_UNIT_LENGHT_IN_BYTES = 2;

        #region private members

        private byte[] m_CLSID_StdHlink = new byte[16];

        private uint m_streamVersion;

        #region flags

        private bool m_hlstmfHasMoniker;
        private bool m_hlstmfIsAbsolute;
        private bool m_hlstmfSiteGaveDisplayName;
        private bool m_hlstmfHasLocationStr;
        private bool m_hlstmfHasDisplayName;
        private bool m_hlstmfHasGUID;
        private bool m_hlstmfHasCreationTime;
        private bool m_hlstmfHasFrameName;
        private bool m_hlstmfMonikerSavedAsStr;
        private bool m_hlstmfAbsFromGetdataRel;

        #endregion

        private string m_displayName;
        private string m_targetFrameName;
        private string m_moniker;
        private HyperlinkMoniker m_oleMoniker;
        private string m_location;

        #endregion

        public HyperlinkObject(byte[] opComplex)
        {
            uint flags = 0;
            BinaryReader reader = new BinaryReader(new MemoryStream(opComplex));
            // hlstmfCLSID
            if (ObjectsUtils.CanReadNoOfBytes(reader, 16))
            {
                m_CLSID_StdHlink = reader.ReadBytes(16);
            }

            // hlstmfStreamVersion
            if (ObjectsUtils.CanReadNoOfBytes(reader, 8))
            {
                m_streamVersion = reader.ReadUInt32();
            }
            // hlstmfFlags
            if (ObjectsUtils.CanReadNoOfBytes(reader, 8))
            {
                flags = reader.ReadUInt32();
            }

            // Flags are decoded before the optional data, because they determine its layout; a
            // header too short for the flags leaves them zero, so nothing optional is read.
            ProcessFlags(flags);
            ReadHyperlinkData(reader);
        }

        /// <summary>
        /// Parts are read in the order they are stored: display name, frame name, moniker as a
        /// string or as an OLE moniker, then location. Reordering these calls would read each field
        /// from the wrong offset.
        /// </summary>
        private void ReadHyperlinkData(BinaryReader reader)
        {
            // displayName
            if (m_hlstmfHasDisplayName)
            {
                m_displayName = ReadHyperlinkString(reader);
            }

            // target framename
            if (m_hlstmfHasFrameName)
            {
                m_targetFrameName = ReadHyperlinkString(reader);
            }

            // moniker stored as a string
            if (m_hlstmfHasMoniker && m_hlstmfMonikerSavedAsStr)
            {
                m_moniker = ReadHyperlinkString(reader);
            }

            // moniker stored as an OLE Moniker structure
            if (m_hlstmfHasMoniker && !m_hlstmfMonikerSavedAsStr)
            {
                // HyperlinkMoniker reads from the shared reader, so the location string is read
                // from wherever the moniker parsing stops.
                m_oleMoniker = new HyperlinkMoniker(reader);
            }

            // location in the target
            if (m_hlstmfHasLocationStr)
            {
                m_location = ReadHyperlinkString(reader);
            }
        }

        private void ProcessFlags(uint flags)
        {
            // Each bit n of the flag word sets one boolean; for example, flags 0x19 sets bits 0, 3
            // and 4, meaning it has a moniker, a location string and a display name.
            m_hlstmfHasMoniker = IsBitSet(flags, 0);
            m_hlstmfIsAbsolute = IsBitSet(flags, 1);
            m_hlstmfSiteGaveDisplayName = IsBitSet(flags, 2);
            m_hlstmfHasLocationStr = IsBitSet(flags, 3);
            m_hlstmfHasDisplayName = IsBitSet(flags, 4);
            m_hlstmfHasGUID = IsBitSet(flags, 5);
            m_hlstmfHasCreationTime = IsBitSet(flags, 6);
            m_hlstmfHasFrameName = IsBitSet(flags, 7);
            m_hlstmfMonikerSavedAsStr = IsBitSet(flags, 8);
            m_hlstmfAbsFromGetdataRel = IsBitSet(flags, 9);
        }

        /// <summary>
        /// The 32-bit count is in UTF-16 code units and includes the terminating NULL; for example,
        /// 4 means 8 bytes are read and 6 are decoded, giving 3 characters.
        /// </summary>
        private string ReadHyperlinkString(BinaryReader reader)
        {
            // the hyperlink string length in unicode code units (including the terminating NULL)
            uint uLength = reader.ReadUInt32();
            if (uLength > 0)
            {
                int nLength = (int)uLength * UNICODE_CODE_UNIT_LENGHT_IN_BYTES;
                // If the bytes are not all present, the count has still been consumed and an empty
                // string is returned; a zero count also returns empty.
                if (ObjectsUtils.CanReadNoOfBytes(reader, (uint)nLength))
                {
                    byte[] unicodeBytes = reader.ReadBytes(nLength);
                    // drop the terminating NULL
                    return System.Text.Encoding.Unicode.GetString(unicodeBytes, 0, nLength - UNICODE_CODE_UNIT_LENGHT_IN_BYTES);
                }
            }

            return string.Empty;
        }

        private bool IsBitSet(uint flags, int offset)
        {
            int nRes = (int)flags & (1 << offset);
            return nRes > 0 ? true : false;
        }

        #region Public members

        public string DisplayName
        {
            get
            {
                return m_displayName;
            }
        }

        public bool IsAbsolute
        {
            get
            {
                return m_hlstmfIsAbsolute;
            }
        }

        public string LinkTo
        {
            get
            {
                // Precedence is the OLE moniker target if it is non-empty, then the string
                // moniker, then the location, which is null when the flags mark no location.
                if (m_oleMoniker != null && !string.IsNullOrEmpty(m_oleMoniker.LinkTo))
                {
                    return m_oleMoniker.LinkTo;
                }
                else if (!string.IsNullOrEmpty(m_moniker))
                {
                    return m_moniker;
                }

                // if we do not have the OLE moniker stored in the file we return only the bookmark
                return m_location;
            }
        }

        #endregion
    }
}
