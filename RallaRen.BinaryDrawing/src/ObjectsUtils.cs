/*
 * Reports whether a reader has at least the given positive number of bytes left; at position 6 of
 * 10, 4 passes but 5 fails.
 */
using System.IO;

namespace RallaRen
{
    internal static class ObjectsUtils
    {
        internal static bool CanReadNoOfBytes(BinaryReader reader, long noOfBytes)
        {
            if(noOfBytes <= 0 || reader == null || reader.BaseStream.Position > reader.BaseStream.Length - noOfBytes)
            {
                return false;
            }

            return true;
        }

    }
}
