using System;
using System.Collections.Generic;
using RallaRen.Objects;

namespace RallaRen
{
    /// <summary>
    ///   Used to store offsets for Normal objects, as defined in
    ///   PDF Reference, 2nd Edition, version 1.3.
    /// </summary>
    internal class XrefTable
    {
        #region Constructor

        /// <summary>
        ///   Construct a new instance of the XrefTable class with an initial
        ///   capacity of 0.
        /// </summary>
        public XrefTable()
        {
            // An empty table grows only through ChangeSize; indexing it before then throws.
            table = new int[0];
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///   Retrieves or sets the offset of an object.
        /// </summary>
        public int this[int index]
        {
            get { return table[index]; }
            set { table[index] = value; }
        }

        /// <summary>
        ///   Retrieves the length.
        /// </summary>
        public int Length
        {
            get { return ( table.Length ); }
        }

        #endregion

        #region Public Functions

        /// <summary>
        ///   Changes the size.
        /// </summary>
        /// <param name = "size">The size.</param>
        public void ChangeSize( int size )
        {
            // The table only grows. A request for a smaller or equal size leaves it unchanged, and
            // existing offsets keep their indices while new slots start at 0.
            if ( table.Length < size )
            {
                int[] oldTable = new int[table.Length];

                table.CopyTo( oldTable, 0 );

                table = new int[size];

                oldTable.CopyTo( table, 0 );
            }
        }

        #endregion

        #region Data Members

        /// <summary>
        ///   The actual table
        /// </summary>
        private int[] table;

        #endregion
    }
}
