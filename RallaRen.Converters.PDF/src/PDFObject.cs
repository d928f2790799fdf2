/*
 * Holds one parsed PDF object as a kind tag plus its raw byte content. The content can be supplied
 * at construction, replaced through Content, or grown piece by piece with AddContent. The object
 * and generation numbers it was read under start at -1 until they are set, and a failure met while
 * reading it can be attached through ObjectReadException.
 */
using System;

namespace RallaRen

{
    /// <summary>
    /// Represents an object in a PDF document.
    /// </summary>
    internal class PDFObject
    {
        private ObjectType m_objType;
        private byte[] m_content;
        /// <summary>
        /// -1 marks that no object or generation number has been assigned yet, and ToString shows
        /// it that way.
        /// </summary>
        private int m_initialObjNo = -1;
        private int m_initialGenNo = -1;

        public PDFObject(ObjectType type)
        {
            m_objType = type;
            m_content = null;
        }

        public PDFObject(ObjectType type, byte[] content)
        {
            m_objType = type;
            m_content = content;
        }

        public PDFObject(ObjectType type, string content)
        {
            this.m_objType = type;
            m_content = StringUtils.StringToBytes(content);
        }

        /// <summary>
        /// Appends data after any existing bytes by copying both into a new array of the combined
        /// length. When there is no content yet, the given array itself is stored, so later changes
        /// to that array show through Content. Example: 3 existing bytes plus 2 new ones give a
        /// 5-byte array with the new bytes at indexes 3 and 4.
        /// </summary>
        public void AddContent(byte[]data)
        {
            if (m_content == null)
            {
                m_content = data;
            }
            else
            {
                byte[] newContent = new byte[m_content.Length + data.Length];
                for (int i = 0; i < m_content.Length; i++)
                {
                    newContent[i] = m_content[i];
                }
                for (int j = 0; j < data.Length; j++)
                {
                    newContent[m_content.Length + j] = data[j];
                }
                m_content = newContent;
            }
        }

        public int InitialObjNo
        {
            get
            {
                return m_initialObjNo;
            }
            set
            {
                m_initialObjNo = value;
            }
        }

        public int InitialGenNo
        {
            get
            {
                return m_initialGenNo;
            }
            set
            {
                m_initialGenNo = value;
            }
        }

        public ObjectType ObjType
        {
            get
            {
                return m_objType;
            }
        }

        public byte[] Content
        {
            get
            {
                return m_content;
            }
            set
            {
                m_content = value;
            }
        }

        public Exception ObjectReadException
        {
            get;
            set;
        }

        /// <summary>
        /// The Type part is the runtime class name, so a subclass shows its own class name rather
        /// than the ObjType value.
        /// </summary>
        public override string ToString()
        {
            return string.Format(
                "Object {0} Generation {1} Type {2}",
                InitialObjNo,
                InitialGenNo,
                GetType().ToString());
        }

        /// <summary>
        /// Represents various types of objects in a PDF document.
        /// </summary>
        public enum ObjectType
        {
            Boolean,
            Numeric,
            Ident,
            Name,
            Array,
            Dictionary,
            Stream,
            Null,
            IndirectObject,
            IndirectReference,
            String,
            Shading,
            ShadingPattern,
            Annotation,
            TilingPattern
        }
    }
}
