using System;

namespace RallaRen.Objects.PDFFunctions
{
    /// <summary>
    /// Definition of the keywords which are contained in the postscript type 4 functions.
    /// The description for each token: http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf
    /// </summary>
    internal enum PDFPostScriptToken
    {
        /// <summary>
        /// Any unknown tokens in the post-script handler.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 335
        /// </summary>
        Add,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 340
        /// </summary>
        Sub,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 332
        /// </summary>
        Mul,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 294
        /// </summary>
        Div,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf  Page : 301
        /// </summary>
        Idiv,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 303
        /// </summary>
        Mod,
        ///<summary>
        ///http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 333
        ///</summary>
        Neg,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf  Page : 276
        /// </summary>
        Abs,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 297
        /// </summary>
        Ceiling,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 304
        /// </summary>
        Floor,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 334
        /// </summary>
        Round,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 350
        /// </summary>
        Truncate,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 353
        /// </summary>
        Sqrt,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 347
        /// </summary>
        Sin,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 281
        /// </summary>
        Cos,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 280
        /// </summary>
        Atan,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 299
        /// </summary>
        Exp,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 314
        /// </summary>
        Ln,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 316
        /// </summary>
        Log,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 282
        /// </summary>
        Cvi,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 283
        /// </summary>
        Cvr,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 295
        /// </summary>
        Eq,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 326
        /// </summary>
        Ne,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 306
        /// </summary>
        Gt,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf
        /// </summary>
        Ge,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 313
        /// </summary>
        Lt,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 311
        /// </summary>
        Le,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 274
        /// </summary>
        And,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 330
        /// </summary>
        Or,
        /// <summary>
        ///http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page :363
        /// </summary>
        Xor,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 327
        /// </summary>
        Not,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf  Page : 286
        /// </summary>
        Bitshift,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 362
        /// </summary>
        True,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 359
        /// </summary>
        False,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 520
        /// </summary>
        If,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 521
        /// </summary>
        Ifelse,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 523
        /// </summary>
        Pop,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 298
        /// </summary>
        Exch,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 292
        /// </summary>
        Dup,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 290
        /// </summary>
        Copy,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 302
        /// </summary>
        Index,
        /// <summary>
        /// http://help.adobe.com/en_US/PostScript/3.0/PLRM.pdf Page : 522
        /// </summary>
        Roll,
        /// <summary>
        /// Represents the opening paranthesis
        /// </summary>
        OpeningBrace,
        /// <summary>
        /// Represents the closing paranthesis
        /// </summary>
        EndingBrace
    }
}
