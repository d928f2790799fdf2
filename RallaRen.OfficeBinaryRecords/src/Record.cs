using System.Collections.Generic;

namespace RallaRen
{
    /// <summary>
    /// A record of an Office binary file: an 8-byte header (version, instance, type, length) and
    /// either child records (version 0xF, a container) or a body of bytes (an atom).
    /// Records of unknown type are kept as plain Records.
    /// </summary>
    public class Record
    {
        private readonly List<Record> m_children = new List<Record>();

        /// <summary>The recType of the header, e.g. 0xF00A for a shape.</summary>
        public ushort RecordType { get; internal set; }

        /// <summary>The recInstance of the header; its meaning depends on the type.</summary>
        public ushort Instance { get; internal set; }

        /// <summary>The record's body; null for a container, whose body is its children.</summary>
        public byte[] Bytes { get; internal set; }

        /// <summary>The container holding this record; null at the top.</summary>
        public Record Parent { get; internal set; }

        public List<Record> Children
        {
            get { return m_children; }
        }

        /// <summary>The recVer of the header; 0xF marks a container.</summary>
        protected internal byte Version { get; internal set; }

        /// <summary>
        /// Whether the body is read as a body of bytes even for a container version.
        /// </summary>
        protected internal virtual bool KeepsBody
        {
            get { return false; }
        }

        /// <summary>
        /// The first direct child of type T, or null.
        /// </summary>
        public T GetChild<T>() where T : Record
        {
            foreach (Record child in m_children)
            {
                T result = child as T;
                if (result != null)
                    return result;
            }
            return null;
        }

        /// <summary>
        /// All direct children of type T, in file order.
        /// </summary>
        public List<T> GetChildren<T>() where T : Record
        {
            List<T> result = new List<T>();
            foreach (Record child in m_children)
            {
                T item = child as T;
                if (item != null)
                    result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Decodes the fields of an atom from Bytes, once the record has been read.
        /// </summary>
        protected internal virtual void Parse()
        {
        }
    }
}
