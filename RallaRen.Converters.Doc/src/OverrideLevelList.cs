/*
 * Decodes one list level override: a start value and a flag word. It then skips to the end of the
 * fixed-size record, and when formatting is set it also consumes the level that follows.
 */
using System;
using System.Collections.Generic;

namespace RallaRen
{
    /// <summary>
    /// Override List Level descriptor.
    /// Specification: http://msdn.microsoft.com/en-us/library/dd920060(v=office.12).aspx    
    /// </summary>
    internal class OverrideLevelList
    {
        public Int32 iStartAt;
        public byte ilvl;
        public bool fStartAt;
        public bool fFormatting;
        private const int LFOLVL_LENGTH = 8;
        public OverrideLevelList(InternalFileReader reader, int length)
        {
            long startPos = reader.BaseStream.Position;
            iStartAt = reader.ReadInt32();
            Int16 flags = reader.ReadInt16();
            // The low four bits hold the level index, and 0x10 and 0x20 hold the flags. For
            // example, 0x0013 gives ilvl 3 with fStartAt set.
            ilvl = (byte)(flags & 0x0F);
            fStartAt = BitmaskParser.GetAsBool(flags, 0x10);
            fFormatting = BitmaskParser.GetAsBool(flags, 0x20);
            // This skips the record's remaining bytes, which is two when length is 8.
            reader.BaseStream.Position = startPos + length;
            if (fFormatting)
                new ListLevel(reader, 0); // the LVL that follows, not used
        }
    }
}
