using System;

namespace RallaRen
{
    /// <summary>
    /// Line spacing descriptor 
    /// </summary>
    // Detailed specification can be foundhere:
    // http://msdn.microsoft.com/en-us/library/dd926679(v=office.12).aspx
    // this class encapsulates manipulations for determining line
    internal class LineSpacingDescriptor
    {
        public Int16 dyaLine;
        public bool fMultLinespace;
        public LineSpacingDescriptor()
        {
            setDefaultValues();
        }
        /// <summary>
        /// Only a buffer of exactly four bytes is decoded; any other length leaves dyaLine at 0 and
        /// fMultLinespace false.
        /// </summary>
        public LineSpacingDescriptor(byte[] bytes)
        {
            if (bytes.Length == 4)
            {
                dyaLine = BitConverter.ToInt16(bytes, 0);
                if (BitConverter.ToInt16(bytes, 2) == 0x0001)
                    fMultLinespace = true;
            }
        }
        private void setDefaultValues()
        {
            dyaLine = 0;
            fMultLinespace = false;
        }
    }
}
