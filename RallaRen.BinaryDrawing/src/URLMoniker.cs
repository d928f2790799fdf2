/*
 * Reads a URL moniker: a 32-bit byte count, then that many bytes of UTF-16 text cut at the first
 * NUL.
 */
using System.IO;
using System.Text;

namespace RallaRen
{
    class URLMoniker : IMoniker
    {
        public URLMoniker(BinaryReader reader)
        {
            if (ObjectsUtils.CanReadNoOfBytes(reader, 0x04) == false)
            {
                return;
            }

            uint nLength = reader.ReadUInt32();
            // A zero count, or one larger than the remaining bytes, leaves LinkTo null; for
            // example, 10 bytes give 5 code units.
            if (ObjectsUtils.CanReadNoOfBytes(reader, nLength))
            {
                var bytes = reader.ReadBytes((int)nLength);
                m_url = Encoding.Unicode.GetString(bytes);
                int terminator = m_url.IndexOf((char)0);
                if (terminator >= 0)
                {
                    m_url = m_url.Substring(0, terminator);
                }
            }
        }

        public string LinkTo
        {
            get
            {
                return m_url;
            }
        }

        private string m_url;
    }
}
