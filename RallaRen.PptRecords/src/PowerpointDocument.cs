using System;
using System.Collections.Generic;
using System.IO;

namespace RallaRen
{
    /// <summary>
    /// A presentation ([MS-PPT] 2.1): the "Current User" stream points at the last UserEditAtom
    /// of the "PowerPoint Document" stream; the chain of edits gives the persist directory, which
    /// maps persist ids to the offsets of the document, slide and master records.
    /// </summary>
    public class PowerpointDocument
    {
        private const ushort UserEditAtomType = 0x0FF5;
        private const ushort PersistDirectoryAtomType = 0x1772;

        private readonly CompoundFileReader m_file;
        private readonly InternalFileReader m_reader;
        private readonly Dictionary<uint, uint> m_persistOffsets = new Dictionary<uint, uint>();

        public PowerpointDocument(CompoundFileReader file)
        {
            m_file = file;
            m_reader = new InternalFileReader(file.RetrieveInternalFileStream("PowerPoint Document"));
            InternalFileReader user = new InternalFileReader(file.RetrieveInternalFileStream("Current User"));
            uint edit = BitConverter.ToUInt32(user.ReadBytes(16, 4), 0);

            // The newest edit comes first; an older entry never replaces a newer one.
            uint documentPersistId = 0;
            HashSet<uint> visited = new HashSet<uint>();
            while (edit != 0 && visited.Add(edit))
            {
                Record atom = ReadAt(edit);
                if (atom == null || atom.RecordType != UserEditAtomType || atom.Bytes.Length < 20)
                    break;
                if (documentPersistId == 0)
                    documentPersistId = BitConverter.ToUInt32(atom.Bytes, 16);
                ReadPersistDirectory(ReadAt(BitConverter.ToUInt32(atom.Bytes, 12)));
                edit = BitConverter.ToUInt32(atom.Bytes, 8);
            }
            documentRecord = (DocumentContainerRecord)ReadPersistObject(documentPersistId);
        }

        /// <summary>The DocumentContainer record.</summary>
        public DocumentContainerRecord documentRecord;

        public DocumentContainerRecord DocumentContainer
        {
            get { return documentRecord; }
        }

        /// <summary>The slides, in presentation order.</summary>
        public List<SlideRecord> GetSlideRecords()
        {
            List<SlideRecord> result = new List<SlideRecord>();
            foreach (SlidePersistAtom persist in PersistAtoms(0))
            {
                SlideRecord slide = ReadPersistObject(persist.PersistIdRef) as SlideRecord;
                if (slide != null)
                {
                    slide.PersistAtom = persist;
                    result.Add(slide);
                }
            }
            return result;
        }

        public List<MainMasterRecord> GetMasterRecords()
        {
            return Masters().FindAll(m => m is MainMasterRecord).ConvertAll(m => (MainMasterRecord)m);
        }

        /// <summary>Title masters: masters that are slides, not main masters.</summary>
        public List<SlideRecord> GetTitleMasterRecords()
        {
            return Masters().FindAll(m => !(m is MainMasterRecord));
        }

        /// <summary>All masters by the slide id that a slide's SlideAtom names as its master.</summary>
        public Dictionary<uint, SlideRecord> GetMasterRecordsById()
        {
            Dictionary<uint, SlideRecord> result = new Dictionary<uint, SlideRecord>();
            foreach (SlideRecord master in Masters())
                result[master.PersistAtom.SlideId] = master;
            return result;
        }

        /// <summary>The embedded OLE objects by their exObjId.</summary>
        public Dictionary<int, ExOleEmbedContainer> GetOleObjects()
        {
            Dictionary<int, ExOleEmbedContainer> result = new Dictionary<int, ExOleEmbedContainer>();
            Record list = documentRecord.GetChild<ExObjListRecord>();
            if (list != null)
                foreach (ExOleEmbedContainer ole in list.GetChildren<ExOleEmbedContainer>())
                {
                    Record atom = ole.Children.Find(c => c.RecordType == 0x0FC3);
                    if (atom != null && atom.Bytes.Length >= 12)
                        result[BitConverter.ToInt32(atom.Bytes, 8)] = ole;
                }
            return result;
        }

        /// <summary>The "Pictures" stream, which the blip store entries point into; null without one.</summary>
        public InternalFileReader GetPictureDataStream()
        {
            return m_file.GetAllStreamPaths().Exists(p => p.Equals("\\Pictures", StringComparison.OrdinalIgnoreCase))
                ? new InternalFileReader(m_file.RetrieveInternalFileStream("Pictures"))
                : null;
        }

        private List<SlideRecord> Masters()
        {
            List<SlideRecord> result = new List<SlideRecord>();
            foreach (SlidePersistAtom persist in PersistAtoms(1))
            {
                SlideRecord master = ReadPersistObject(persist.PersistIdRef) as SlideRecord;
                if (master != null)
                {
                    master.PersistAtom = persist;
                    result.Add(master);
                }
            }
            return result;
        }

        /// <summary>The SlidePersistAtoms of the slide list of an instance: 0 slides, 1 masters, 2 notes.</summary>
        private List<SlidePersistAtom> PersistAtoms(int instance)
        {
            SlideListWithTextRecord list = documentRecord.GetChildren<SlideListWithTextRecord>().Find(l => l.Instance == instance);
            return list == null ? new List<SlidePersistAtom>() : list.GetChildren<SlidePersistAtom>();
        }

        /// <summary>
        /// PersistDirectoryEntry: 20 bits of first persist id, 12 bits of count, then the offsets.
        /// </summary>
        private void ReadPersistDirectory(Record directory)
        {
            if (directory == null || directory.RecordType != PersistDirectoryAtomType)
                return;
            byte[] data = directory.Bytes;
            for (int pos = 0; pos + 4 <= data.Length;)
            {
                uint entry = BitConverter.ToUInt32(data, pos);
                uint first = entry & 0xFFFFF;
                int count = (int)(entry >> 20);
                pos += 4;
                for (int i = 0; i < count && pos + 4 <= data.Length; i++, pos += 4)
                {
                    if (!m_persistOffsets.ContainsKey(first + (uint)i))
                        m_persistOffsets[first + (uint)i] = BitConverter.ToUInt32(data, pos);
                }
            }
        }

        private Record ReadPersistObject(uint persistId)
        {
            uint offset;
            return m_persistOffsets.TryGetValue(persistId, out offset) ? ReadAt(offset) : null;
        }

        private Record ReadAt(uint offset)
        {
            m_reader.BaseStream.Seek(offset, SeekOrigin.Begin);
            return OfficeRecordManager.ParseRecord(m_reader);
        }
    }
}
