#region

using System;
using RallaRen.Objects;

#endregion

namespace RallaRen
{
    /// <summary>
    ///   StreamObject structure, as defined in
    ///   PDF Reference, 2nd Edition, version 1.3.
    /// </summary>
    /// <remarks>
    ///   A stream consists of a dictionary followed by zero or more
    ///   bytes bracketed between the keywords stream and endstream.
    ///   The dictionary and stream together constitute a stream object.
    /// </remarks>
    internal class StreamObject : PDFObject
    {
        #region Public Properties

        /// <summary>
        ///   Stream Dictionary
        /// </summary>
        public DictionaryObject StreamDictionary
        {
            get { return m_streamDictionary; }
        }

        /// <summary>
        ///   Offset
        /// </summary>
        public int Offset
        {
            get { return m_offset; }
        }

        /// <summary>
        ///   Object number
        /// </summary>
        public int ObjNum
        {
            get { return m_objectNumber; }
        }


        /// <summary>
        ///   Object generation
        /// </summary>
        public int ObjGen
        {
            get { return m_generationNumber; }
        }


        /// <summary>
        ///   Indicates if the stream object is contained inside another object or not
        /// </summary>
        public bool IsInline
        {
            get { return m_isInline; }
        }

        #endregion

        #region Constructor

        /// <summary>
        ///   Initializes a new instance of the StreamObject class.
        /// </summary>
        /// <param name = "offset">The offset.</param>
        /// <param name = "objectNumber">The object number</param>
        /// <param name = "generationNumber">The generation number</param>
        /// <param name = "streamDictionary">The dictionary</param>
        public StreamObject( int offset, int objectNumber, int generationNumber, DictionaryObject streamDictionary )
            : base( ObjectType.Stream )
        {
            // Only the constructor used for indirect objects sets the offset and the object and
            // generation numbers; the inline constructor leaves all three at zero.
            m_offset = offset;
            m_objectNumber = objectNumber;
            m_generationNumber = generationNumber;
            m_streamDictionary = streamDictionary;
            m_isInline = false;
        }


        /// <summary>
        ///   Initializes a new instance of the StreamObject class.
        /// </summary>
        /// <param name = "streamDictionary">The dictionary</param>
        public StreamObject( DictionaryObject streamDictionary )
            : base( ObjectType.Stream )
        {
            // An inline stream has no offset or object number of its own, so those fields stay
            // zero and only the dictionary locates its data.
            m_streamDictionary = streamDictionary;
            m_isInline = true;
        }

        #endregion

        #region Public Functions

        /// <summary>
        ///   Returns the string representation of the Stream object
        /// </summary>
        public override string ToString()
        {
            // Inline streams report a fixed label because their object and generation numbers are
            // meaningless zeros.
            if ( m_isInline )
            {
                return ( "Inline Stream Object" );
            }
            return ( String.Format
                         ( "Object {0} Generation {1} Type {2}", m_objectNumber, m_generationNumber,
                           GetType().ToString() ) );
        }

        #endregion

        #region Private Members

        /// <summary>
        ///   Holds the stream state
        /// </summary>
        private readonly DictionaryObject m_streamDictionary;

        /// <summary>
        ///   Offset of data
        /// </summary>
        private readonly int m_offset;

        /// <summary>
        ///   The number of the object
        /// </summary>
        private readonly int m_objectNumber;

        /// <summary>
        ///   Generation number
        /// </summary>
        private readonly int m_generationNumber;

        /// <summary>
        ///   Indicates if the current object is contained inside another object 
        ///   and the start of the data is given directly by the dictionary (no offset needed)
        /// </summary>
        private readonly bool m_isInline;

        #endregion
    }
}
