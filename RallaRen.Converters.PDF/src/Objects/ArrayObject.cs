using System.Collections;
using System.Collections.Generic;

namespace RallaRen
{
    /// <summary>
    ///   ArrayObject structure (ISO 32000-1, 7.3.6): an ordered sequence of objects of any type.
    /// </summary>
    internal class ArrayObject : PDFObject, IEnumerable<PDFObject>
    {
        private readonly List<PDFObject> m_items;

        public ArrayObject()
            : base( ObjectType.Array )
        {
            m_items = new List<PDFObject>();
        }

        public ArrayObject( PDFObject[] items )
            : base( ObjectType.Array )
        {
            m_items = new List<PDFObject>( items ?? new PDFObject[0] );
        }

        /// <summary>
        ///   An index past the end gives null, as a missing array entry reads as the null object.
        /// </summary>
        public PDFObject this[ int index ]
        {
            get { return index >= 0 && index < m_items.Count ? m_items[index] : null; }
            set { m_items[index] = value; }
        }

        public int Count
        {
            get { return m_items.Count; }
        }

        public void Add( PDFObject item )
        {
            m_items.Add( item );
        }

        public void RemoveAt( int index )
        {
            m_items.RemoveAt( index );
        }

        public static explicit operator PDFObject[]( ArrayObject array )
        {
            return array == null ? null : array.m_items.ToArray();
        }

        public IEnumerator<PDFObject> GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
