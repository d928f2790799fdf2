#region

using RallaRen.Objects;

#endregion

namespace RallaRen
{
    /// <summary>
    ///   IdentObject structure, as defined in
    ///   PDF Reference, 2nd Edition, version 1.3.
    ///   Wrapper class for an IndentObject - that's an alphanumeric string
    /// </summary>
    internal class IdentObject : PDFObject
    {
        #region Public Fields

        /// <summary>
        ///   Value associated with the identificator
        /// </summary>
        public string value;

        #endregion

        #region Constructor

        /// <summary>
        ///   Constructor for the Identificator object
        /// </summary>
        public IdentObject()
            : base( ObjectType.Ident )
        {
        }

        #endregion
    }
}
