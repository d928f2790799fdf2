using System;
using System.Text;

namespace RallaRen.CFF
{
    /// <summary>
    /// One 128-byte directory entry of a compound file ([MS-CFB] 2.6.1).
    /// </summary>
    internal class DirectoryEntry
    {
        public const uint NoStream = 0xFFFFFFFF;

        public const byte TypeStorage = 1;
        public const byte TypeStream = 2;
        public const byte TypeRoot = 5;

        public string Name;
        public byte ObjectType;
        public uint LeftSibling;
        public uint RightSibling;
        public uint Child;
        public uint StartSector;
        public long Size;

        public DirectoryEntry(byte[] data, int offset, bool version3)
        {
            int nameLength = BitConverter.ToUInt16(data, offset + 64);
            // The length counts the terminating null character; names hold at most 31 characters.
            int chars = Math.Max(0, Math.Min(nameLength, 64) / 2 - 1);
            Name = Encoding.Unicode.GetString(data, offset, chars * 2);
            ObjectType = data[offset + 66];
            LeftSibling = BitConverter.ToUInt32(data, offset + 68);
            RightSibling = BitConverter.ToUInt32(data, offset + 72);
            Child = BitConverter.ToUInt32(data, offset + 76);
            StartSector = BitConverter.ToUInt32(data, offset + 116);
            // Version 3 files may leave garbage in the high 32 bits of the size.
            Size = version3 ? BitConverter.ToUInt32(data, offset + 120) : BitConverter.ToInt64(data, offset + 120);
        }
    }
}
