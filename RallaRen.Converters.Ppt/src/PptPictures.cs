using System.Collections.Generic;
using System.IO;

namespace RallaRen
{
    /// <summary>
    /// The Pictures stream: blips one after the other, found by their offset (the foDelay of a
    /// blip store entry).
    /// </summary>
    internal class PptPictures
    {
        private readonly InternalFileReader m_reader;

        /// <param name="reader">The Pictures stream; null when the presentation has none.</param>
        public PptPictures(InternalFileReader reader)
        {
            m_reader = reader;
        }

        public Record GetPicture(uint offset)
        {
            if (m_reader == null || offset >= m_reader.BaseStream.Length)
            {
                return null;
            }
            m_reader.BaseStream.Seek(offset, SeekOrigin.Begin);
            return OfficeRecordManager.ParseRecord(m_reader);
        }

        /// <summary>The bitmap and metafile pictures of the stream, by offset.</summary>
        public Dictionary<long, PictureResource> GetPictureResources()
        {
            Dictionary<long, PictureResource> pictures = new Dictionary<long, PictureResource>();
            if (m_reader == null)
            {
                return pictures;
            }
            m_reader.BaseStream.Seek(0, SeekOrigin.Begin);
            long offset = 0;
            Record record;
            while ((record = OfficeRecordManager.ParseRecord(m_reader)) != null)
            {
                if (record is OfficeBlip)
                {
                    pictures[offset] = new PictureResource(((OfficeBlip)record).ImageBytes);
                }
                else if (record is MetaFileBlip)
                {
                    pictures[offset] = new PictureResource(((MetaFileBlip)record).Decrompress());
                }
                offset = m_reader.BaseStream.Position;
            }
            return pictures;
        }
    }
}
