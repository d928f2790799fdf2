using System.Collections;
using System.Collections.Generic;

namespace RallaRen
{
    /// <summary>
    ///   DictionaryObject structure (ISO 32000-1, 7.3.7): an associative table whose keys are names.
    ///   Value keys the entries by name object; ValueString holds the same entries by name string
    ///   and gives null for a missing key.
    /// </summary>
    internal class DictionaryObject : PDFObject
    {
        private readonly Dictionary<NameObject, PDFObject> m_value = new Dictionary<NameObject, PDFObject>();
        private readonly Hashtable m_valueString = new Hashtable();

        public DictionaryObject()
            : base( ObjectType.Dictionary )
        {
        }

        public Dictionary<NameObject, PDFObject> Value
        {
            get { return m_value; }
        }

        public Hashtable ValueString
        {
            get { return m_valueString; }
        }

        /// <summary>
        ///   Returns the entry for the name (without its '/'), or null when the dictionary has
        ///   none. Indirect references are returned unresolved.
        /// </summary>
        public PDFObject GetValue( string key )
        {
            return key == null ? null : m_valueString[key] as PDFObject;
        }

        /// <summary>
        ///   Returns the entry when it is of type T, otherwise null.
        /// </summary>
        public T GetValueOfType<T>( string key ) where T : PDFObject
        {
            return GetValue( key ) as T;
        }

        /// <summary>
        ///   Width of an image dictionary (Width, or W in an inline image); 0 when absent.
        /// </summary>
        public int GetWidth( PDFDocument doc )
        {
            return ImageNumber( doc, "Width", "W" );
        }

        /// <summary>
        ///   Height of an image dictionary (Height, or H in an inline image); 0 when absent.
        /// </summary>
        public int GetHeight( PDFDocument doc )
        {
            return ImageNumber( doc, "Height", "H" );
        }

        /// <summary>
        ///   BitsPerComponent of an image dictionary (or BPC); 0 when absent.
        /// </summary>
        public int BitsPerComponent()
        {
            return ImageNumber( null, "BitsPerComponent", "BPC" );
        }

        private int ImageNumber( PDFDocument doc, string key, string abbreviation )
        {
            PDFObject value = GetValue( key ) ?? GetValue( abbreviation );
            NumericObject number = ( doc == null ? value : doc.GetPdfObject( value ) ) as NumericObject;
            return number == null ? 0 : (int)number.Val;
        }
    }
}
