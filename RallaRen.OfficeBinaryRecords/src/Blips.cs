using System;
using System.IO;
using System.IO.Compression;
using RallaRen.OfficeBinaryRecords;

namespace RallaRen
{
    /// <summary>
    /// OfficeArtFBSE: one blip store entry. The picture is embedded (m_blip) or lies at
    /// m_foDelay in the host's delay stream (m_blip null).
    /// </summary>
    [OfficeRecord(0xF007)]
    public class BlipStoreEntryRecord : Record
    {
        /// <summary>MSOBLIPTYPE, under the two spellings the converters use.</summary>
        public enum BlipType : byte
        {
            msoblipERROR = 0x00,
            msoblipUNKNOWN = 0x01,
            msoblipEMF = 0x02,
            msoblipWMF = 0x03,
            msoblipPICT = 0x04,
            msoblipJPEG = 0x05,
            msoblipPNG = 0x06,
            msoblipDIB = 0x07,
            msoblipTIFF = 0x11,
            msoblipCMYKJPEG = 0x12,
            msoblipClientData = 0x20,
            msoblipLastClient = 0xFF,

            Error = msoblipERROR,
            Unknown = msoblipUNKNOWN,
            Emf = msoblipEMF,
            Wmf = msoblipWMF,
            Pict = msoblipPICT,
            Jpeg = msoblipJPEG,
            Png = msoblipPNG,
            Dib = msoblipDIB,
            Tiff = msoblipTIFF,
            CmykJpeg = msoblipCMYKJPEG,
            Icon = msoblipClientData,
            LastClient = msoblipLastClient,
        }

        private const int FixedSize = 36;

        public BlipType m_btWin32;
        public uint m_foDelay;
        public Record m_blip;

        protected internal override void Parse()
        {
            if (Bytes.Length < FixedSize)
                return;
            m_btWin32 = (BlipType)Bytes[0];
            m_foDelay = BitConverter.ToUInt32(Bytes, 28);
            int blipOffset = FixedSize + Bytes[33];
            if (blipOffset < Bytes.Length)
            {
                m_blip = OfficeRecordManager.ParseRecord(new BinaryReader(new MemoryStream(Bytes, blipOffset, Bytes.Length - blipOffset)));
                if (m_blip != null)
                    m_blip.Parent = this;
            }
        }
    }

    /// <summary>
    /// A bitmap blip (JPEG, PNG, DIB, TIFF): one or two 16-byte ids and a tag byte, then the
    /// picture file. The odd instance of each type carries the second id.
    /// </summary>
    [OfficeRecord(0xF01D, 0xF01E, 0xF01F, 0xF029, 0xF02A)]
    public class OfficeBlip : Record
    {
        public byte[] ImageBytes;

        protected internal override void Parse()
        {
            int offset = ((Instance & 1) == 1 ? 32 : 16) + 1;
            ImageBytes = new byte[Math.Max(0, Bytes.Length - offset)];
            Array.Copy(Bytes, Math.Min(offset, Bytes.Length), ImageBytes, 0, ImageBytes.Length);
        }
    }

    /// <summary>
    /// A metafile blip (EMF, WMF, PICT): one or two 16-byte ids, a 34-byte metafile header,
    /// then the metafile, deflated unless the header's compression byte is 0xFE.
    /// </summary>
    [OfficeRecord(0xF01A, 0xF01B, 0xF01C)]
    public class MetaFileBlip : Record
    {
        private const byte Deflated = 0x00;

        private byte[] m_data;
        private byte m_compression;

        protected internal override void Parse()
        {
            int header = (Instance & 1) == 1 ? 32 : 16;
            if (Bytes.Length < header + 34)
            {
                m_data = new byte[0];
                return;
            }
            int saved = BitConverter.ToInt32(Bytes, header + 28);
            m_compression = Bytes[header + 32];
            int offset = header + 34;
            m_data = new byte[Math.Max(0, Math.Min(saved, Bytes.Length - offset))];
            Array.Copy(Bytes, offset, m_data, 0, m_data.Length);
        }

        /// <summary>
        /// The metafile itself, inflated where it is stored deflated.
        /// </summary>
        public byte[] Decrompress()
        {
            if (m_compression != Deflated)
                return m_data;
            // The data is a zlib stream: a 2-byte header before the deflate data.
            using (DeflateStream inflater = new DeflateStream(new MemoryStream(m_data, 2, m_data.Length - 2), CompressionMode.Decompress))
            using (MemoryStream result = new MemoryStream())
            {
                inflater.CopyTo(result);
                return result.ToArray();
            }
        }
    }
}
