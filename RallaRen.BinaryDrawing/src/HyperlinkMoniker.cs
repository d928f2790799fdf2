/*
 * Reads a 16-byte class identifier and matches it against the URL and file moniker identifiers,
 * then lets the matching moniker class parse the bytes that follow. That moniker's LinkTo is
 * copied here; any other identifier leaves LinkTo null.
 */
using System;
using System.IO;
using System.Linq;

namespace RallaRen
{
    public class HyperlinkMoniker : IMoniker
    {
        private static readonly byte[] URL_MONIKER_CLSID = new byte[] { 0xE0, 0xC9, 0xEA, 0x79, 0xF9, 0xBA, 0xCE, 0x11, 0x8C, 0x82, 0x00, 0xAA, 0x00, 0x4B, 0xA9, 0x0B };
        private static readonly byte[] FILE_MONIKER_CLSID = new byte[] { 0x03, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 };

        readonly byte[] m_monikerClsid;
        string m_urlOrPath;

        public HyperlinkMoniker(BinaryReader reader)
        {
            // With fewer than 16 bytes left no identifier can be read, so the constructor returns
            // and LinkTo stays null.
            if (reader.BaseStream.Position > (reader.BaseStream.Length - 16))
            {
                 return;
            }

            m_monikerClsid = reader.ReadBytes(16);
            MonikerType monikerType = GetMonikerType();
            // The reader is passed on positioned just past the identifier, so each moniker class
            // starts at its own data.
            var monikerData = ReadMoniker(reader, monikerType);
            
            if (monikerData != null)
            {
                m_urlOrPath = monikerData.LinkTo;
            }
        }

        private MonikerType GetMonikerType()
        {
            MonikerType retVal = MonikerType.None;
            // Compares all 16 bytes; no match gives MonikerType.None.
            if (m_monikerClsid.SequenceEqual(URL_MONIKER_CLSID))
            {
                retVal = MonikerType.URLMoniker;
            }
            else if (m_monikerClsid.SequenceEqual(FILE_MONIKER_CLSID))
            {
                retVal = MonikerType.FileMoniker;
            }
            return retVal;
        }

        private static IMoniker ReadMoniker(BinaryReader reader, MonikerType monikerType)
        {
            IMoniker result;
            switch (monikerType)
            {
                case MonikerType.URLMoniker:
                    result = new URLMoniker(reader);
                    break;
                case MonikerType.FileMoniker:
                    result = new FileMoniker(reader);
                    break;
                // None yields null, which the constructor checks before reading LinkTo.
                default:
                    result = null;
                    break;
            }
            return result;
        }

        #region Public methods

        public string LinkTo
        {
            get
            {
                return m_urlOrPath;
            }
        }

        #endregion
    }
}
