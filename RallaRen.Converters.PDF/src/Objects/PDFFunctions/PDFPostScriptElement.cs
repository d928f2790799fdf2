#region


#endregion

namespace RallaRen.Objects.PDFFunctions
{
    /// <summary>
    ///   A PostScript element to be evaluated by a PostScript calculator function.
    /// </summary>
    /// <remarks>
    ///   Usually an array of these is created when parsing postscript code, which can then be procesed by a <see cref="PostScriptCalculatorProcessor"/>.
    /// </remarks>
    internal class PDFPostScriptElement
    {
        #region Constructors

        /// <summary>
        ///   Initializes a new instance of the PSElement class.
        /// </summary>
        public PDFPostScriptElement( double number )
        {
            // Exactly one of HasNumber and HasToken is true, and that flag tells the calculator
            // which member holds the value.
            Number = number;
            Token = PDFPostScriptToken.Unknown;

            HasNumber = true;
            HasToken = false;
        }

        /// <summary>
        ///   Initializes a new instance of the PSElement class.
        /// </summary>
        public PDFPostScriptElement( PDFPostScriptToken token )
        {
            Number = 0;
            Token = token;

            HasNumber = false;
            HasToken = true;
        }

        #endregion

        #region Public Members

        /// <summary>
        ///   A string that represents the current PSElement.
        /// </summary>
        public override string ToString()
        {
            // A token element prints its enum name; a number element prints its value in the
            // current culture.
            return HasToken ? Token.ToString() : Number.ToString();
        }

        /// <summary>
        ///   Gets the Number of the current PSElement.
        /// </summary>
        public double Number { get; private set; }

        /// <summary>
        ///   Gets the Token of the current PSElement.
        /// </summary>
        public PDFPostScriptToken Token { get; private set; }

        /// <summary>
        /// Gets whether the PSElement has a default value.
        /// </summary>
        public bool HasToken { get; private set; }

        /// <summary>
        /// Gets whether the PSElement has a numerical value.
        /// </summary>
        public bool HasNumber { get; private set; }

        #endregion
    }
}
