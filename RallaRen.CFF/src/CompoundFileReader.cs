using System;
using System.Collections.Generic;
using System.IO;
using RallaRen.CFF;

namespace RallaRen
{
    /// <summary>
    /// Reads a compound file ([MS-CFB]): header, FAT and DIFAT, mini FAT and mini stream, and the
    /// directory tree. Streams are named by their path from the root storage, each storage
    /// followed by a backslash, e.g. "\WordDocument" or "\ObjectPool\_1234\Ole"; the leading
    /// backslash may be left out.
    /// </summary>
    public class CompoundFileReader
    {
        private const uint MaxRegularSector = 0xFFFFFFFA;
        private const uint FreeSector = 0xFFFFFFFF;
        private static readonly byte[] Signature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        private byte[] m_data;
        private int m_sectorSize;
        private int m_miniSectorSize;
        private uint m_miniStreamCutoff;
        private List<uint> m_fat = new List<uint>();
        private List<uint> m_miniFat = new List<uint>();
        private byte[] m_miniStream;
        private List<DirectoryEntry> m_entries = new List<DirectoryEntry>();
        private List<string> m_streamPaths = new List<string>();
        private Dictionary<string, DirectoryEntry> m_streams = new Dictionary<string, DirectoryEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the whole compound file from the start of the stream.
        /// </summary>
        public CompoundFileReader(Stream stream)
        {
            try
            {
                if (stream.CanSeek)
                    stream.Seek(0, SeekOrigin.Begin);
                MemoryStream copy = new MemoryStream();
                stream.CopyTo(copy);
                m_data = copy.ToArray();
                ReadHeader();
                ReadDirectory();
            }
            catch (CompoundFileException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new CompoundFileException(e);
            }
        }

        /// <summary>
        /// The paths of every stream in the file, in directory order; the streams of a storage
        /// follow one another.
        /// </summary>
        public List<string> GetAllStreamPaths()
        {
            return new List<string>(m_streamPaths);
        }

        /// <summary>
        /// Returns the stream at the path (compared without regard to case).
        /// </summary>
        /// <exception cref="CompoundFileException">The file holds no such stream.</exception>
        public InternalFileStream RetrieveInternalFileStream(string path)
        {
            if (!path.StartsWith("\\"))
                path = "\\" + path;
            DirectoryEntry entry;
            if (!m_streams.TryGetValue(path, out entry))
                throw new CompoundFileException(new FileNotFoundException("The compound file holds no stream " + path + "."));
            byte[] data = entry.Size < m_miniStreamCutoff
                ? ReadChain(m_miniStream, m_miniFat, entry.StartSector, m_miniSectorSize, 0, entry.Size)
                : ReadChain(m_data, m_fat, entry.StartSector, m_sectorSize, 1, entry.Size);
            return new InternalFileStream(data);
        }

        private void ReadHeader()
        {
            if (m_data.Length < 512)
                throw new InvalidDataException("The file is too short to be a compound file.");
            for (int i = 0; i < Signature.Length; i++)
                if (m_data[i] != Signature[i])
                    throw new InvalidDataException("The file is not a compound file.");

            m_sectorSize = 1 << BitConverter.ToUInt16(m_data, 30);
            m_miniSectorSize = 1 << BitConverter.ToUInt16(m_data, 32);
            m_miniStreamCutoff = BitConverter.ToUInt32(m_data, 56);
            if (m_sectorSize != 512 && m_sectorSize != 4096)
                throw new InvalidDataException("Unsupported compound file sector size " + m_sectorSize + ".");

            // DIFAT: 109 FAT sector numbers in the header, the rest in a chain of DIFAT sectors
            // whose last entry points to the next one.
            List<uint> fatSectors = new List<uint>();
            for (int i = 0; i < 109; i++)
                fatSectors.Add(BitConverter.ToUInt32(m_data, 76 + i * 4));
            uint difatSector = BitConverter.ToUInt32(m_data, 68);
            int perSector = m_sectorSize / 4;
            for (int guard = 0; difatSector <= MaxRegularSector && guard < SectorCount; guard++)
            {
                int offset = SectorOffset(difatSector);
                for (int i = 0; i < perSector - 1; i++)
                    fatSectors.Add(BitConverter.ToUInt32(m_data, offset + i * 4));
                difatSector = BitConverter.ToUInt32(m_data, offset + (perSector - 1) * 4);
            }
            foreach (uint sector in fatSectors)
            {
                if (sector > MaxRegularSector)
                    continue;
                int offset = SectorOffset(sector);
                for (int i = 0; i < perSector && offset + i * 4 + 4 <= m_data.Length; i++)
                    m_fat.Add(BitConverter.ToUInt32(m_data, offset + i * 4));
            }

            byte[] miniFat = ReadChain(m_data, m_fat, BitConverter.ToUInt32(m_data, 60), m_sectorSize, 1, -1);
            for (int i = 0; i + 4 <= miniFat.Length; i += 4)
                m_miniFat.Add(BitConverter.ToUInt32(miniFat, i));
        }

        private void ReadDirectory()
        {
            bool version3 = m_sectorSize == 512;
            byte[] directory = ReadChain(m_data, m_fat, BitConverter.ToUInt32(m_data, 48), m_sectorSize, 1, -1);
            for (int offset = 0; offset + 128 <= directory.Length; offset += 128)
                m_entries.Add(new DirectoryEntry(directory, offset, version3));
            if (m_entries.Count == 0 || m_entries[0].ObjectType != DirectoryEntry.TypeRoot)
                throw new InvalidDataException("The compound file has no root storage.");

            // The root entry's chain is the mini stream, which holds all small streams.
            DirectoryEntry root = m_entries[0];
            m_miniStream = ReadChain(m_data, m_fat, root.StartSector, m_sectorSize, 1, root.Size);
            AddStorage(root, string.Empty, new HashSet<uint> { 0 });
        }

        /// <summary>
        /// Walks the red-black tree of a storage's children in order, adding the streams and
        /// descending into storages.
        /// </summary>
        private void AddStorage(DirectoryEntry storage, string path, HashSet<uint> visited)
        {
            Stack<uint> pending = new Stack<uint>();
            uint current = storage.Child;
            while (pending.Count > 0 || IsEntry(current, visited))
            {
                while (IsEntry(current, visited))
                {
                    visited.Add(current);
                    pending.Push(current);
                    current = m_entries[(int)current].LeftSibling;
                }
                DirectoryEntry entry = m_entries[(int)pending.Pop()];
                string entryPath = path + "\\" + entry.Name;
                if (entry.ObjectType == DirectoryEntry.TypeStream)
                {
                    m_streamPaths.Add(entryPath);
                    m_streams[entryPath] = entry;
                }
                else if (entry.ObjectType == DirectoryEntry.TypeStorage)
                {
                    AddStorage(entry, entryPath, visited);
                }
                current = entry.RightSibling;
            }
        }

        private bool IsEntry(uint id, HashSet<uint> visited)
        {
            return id != DirectoryEntry.NoStream && id < m_entries.Count && !visited.Contains(id);
        }

        private int SectorCount
        {
            get { return m_data.Length / m_sectorSize; }
        }

        /// <summary>
        /// Regular sector n starts after the header, which takes one sector's room.
        /// </summary>
        private int SectorOffset(uint sector)
        {
            return (int)((sector + 1) * m_sectorSize);
        }

        /// <summary>
        /// Concatenates the sectors of a chain; size -1 takes the whole chain. Regular sectors
        /// are counted after the header (headerSectors 1), mini sectors from the start of the
        /// mini stream (0).
        /// </summary>
        private byte[] ReadChain(byte[] source, List<uint> table, uint start, int sectorSize, int headerSectors, long size)
        {
            MemoryStream result = new MemoryStream();
            uint sector = start;
            for (int guard = 0; sector <= MaxRegularSector && sector < table.Count && guard <= table.Count; guard++)
            {
                long offset = ((long)sector + headerSectors) * sectorSize;
                if (offset >= source.Length)
                    break;
                result.Write(source, (int)offset, (int)Math.Min(sectorSize, source.Length - offset));
                if (size >= 0 && result.Length >= size)
                    break;
                sector = table[(int)sector];
            }
            if (size >= 0 && result.Length > size)
                result.SetLength(size);
            return result.ToArray();
        }
    }
}
