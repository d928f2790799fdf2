#region

using System;
using RallaRen.Objects;

#endregion

namespace RallaRen
{
    /// <summary>
    ///   StringObject structure, as defined in
    ///   PDF Reference, 2nd Edition, version 1.3.
    /// </summary>
    internal class StringObject : PDFObject
    {
        #region Public Fields

        /// <summary>
        ///   Value associated with string object
        /// </summary>
        public string value;

        #endregion

        #region Constructor

        /// <summary>
        ///   Constructor for the String object
        /// </summary>
        public StringObject()
            : base( ObjectType.String )
        {
        }

        #endregion
    }
}
