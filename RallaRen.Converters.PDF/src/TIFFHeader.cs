using System;
using System.Collections.Generic;
using System.Text;

namespace RallaRen
{
    /// <summary>
    /// Exposes tag associated info
    /// </summary>
    class Tag
    {
            // Code number of the tag
            short m_code;
            // DataType indicator; see Data Type Values
            short m_dataType;
            // Number of values
            int m_length;
            // Actual data (if 4 bytes or less) or offset to the data
            int m_dataOffset;
        
            /// <summary>
            /// The 12-byte IFD entry: code, data type, value count, and the value itself or an
            /// offset to it.
            /// </summary>
            public Tag(short code, short dataType, int length, int dataOrOffset)
            {
                m_code = code;
                m_dataType = dataType;
                m_length = length;
                m_dataOffset = dataOrOffset;
            }
            public Tag()
            {
                m_code = m_dataType = 0;
                m_length = m_dataOffset = 0;
            }

            public short Code
            {
                get{return m_code;}
                set{m_code=value;}
            }
            public short DataType
            {
                get{return m_dataType;}
                set{m_dataType=value;}
            }
            public int Length
            {
                get{return m_length;}
                set{m_length=value;}
            }
            public int DataOrOffset
            {
                get{return m_dataOffset;}
                set{m_dataOffset=value;}
            }

            /// <summary>
            /// BitConverter writes in machine byte order, which matches the "II" little-endian
            /// marker only on little-endian hosts. Example: code 256 gives bytes 00 01.
            /// </summary>
            public byte[] GetTagData()
            {
                byte[] tag = new byte[12];
                
                BitConverter.GetBytes(m_code).CopyTo(tag,0);
                BitConverter.GetBytes(m_dataType).CopyTo(tag,2);
                BitConverter.GetBytes(m_length).CopyTo(tag,4);
                BitConverter.GetBytes(m_dataOffset).CopyTo(tag,8);
                return tag;
            }

    }


    /// <summary>
    /// IFD - contains the no of entries , Entries list (Tags) , pointer to next IFD
    /// </summary>
    class IFD
    {
        List<Tag> m_tags;
        int m_nextIFDoffset;

        public IFD()
        {
            m_tags = new List<Tag>();
        }

        public Tag this[int index]
        {
            get{return m_tags[index];}
        }

        public void AddTag(Tag tag)
        {
            m_tags.Add(tag);
        }
        public void AddTag(short code, short dataType, int length, int dataOrOffset)
        {
            Tag t = new Tag(code, dataType, length, dataOrOffset);
            m_tags.Add(t);
        }

        public short TagsCount
        {
            get{return (short)m_tags.Count;}
        }
        public int NextIDFOffset
        {
            get{return m_nextIFDoffset;}
            set{m_nextIFDoffset=value;}
        }

        /// <summary>
        /// Stitches together the tags and returns the complete Image File Directory
        /// </summary>
        public byte[] GetIDFData()
        {
            // Layout is a 2-byte entry count, 12 bytes per tag, then a 4-byte next-IFD offset;
            // with 14 tags that is 2 + 168 + 4 = 174 bytes.
            byte[] idfData = new byte[ 2 + (TagsCount*12) + 4 ];

            BitConverter.GetBytes(TagsCount).CopyTo(idfData,0);

            int index = 0;
            foreach(Tag t in m_tags)
            {
                t.GetTagData().CopyTo(idfData, (2 + index*12));
                index ++;
            }
            // The offset written here is 0 when there are no further IFDs, which ends the
            // directory chain.
            BitConverter.GetBytes(m_nextIFDoffset).CopyTo(idfData,2 + (TagsCount*12));    

            return idfData;
        }
    }

    /// <summary>
    /// Tiff file header
    /// </summary>
    class TiffHeader
    {
        //Always 42
        const short version = (short)0x2a;
        //Little Endian - Should be II
        const short byteOrder = 0x4949;
        //Writers which write only one IFD, can simply write the 8 byte IFD immediately following the image data. 
        //When multiple IFD's are written, each is written on a non-zero word boundary 
        //in which case this pointer would have some value other than 8.
        const int  m_offsetToFirstIfd = 8;

        IFD m_ifd;

        public TiffHeader()
        {
            m_ifd = new IFD();
        }

        public int IFDoffset
        {
            get{return m_offsetToFirstIfd;}
        }

        public IFD IFD
        {
            get{return m_ifd;}
            set{m_ifd = value;}
        }
       
        /// <summary>
        /// Stitches header information along with IFD and IFD Tags
        /// </summary>
        public byte[] getHeaderData()
        {
            byte[] ifdData = m_ifd.GetIDFData();

            // An 8-byte file header (byte order, 42, offset of the first IFD) followed directly by
            // the IFD, so the offset is always 8.
            byte[] headerData = new byte[ifdData.Length + 8 ];
            BitConverter.GetBytes(byteOrder).CopyTo(headerData,0);
            BitConverter.GetBytes(version).CopyTo(headerData,2);
            BitConverter.GetBytes(m_offsetToFirstIfd).CopyTo(headerData,4);    
            ifdData.CopyTo(headerData,8);
            return headerData;
        }
    }

}
