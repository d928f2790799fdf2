using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace RallaRen
{
    internal static class PDFConstants
    {
        #region "Dictionary keys constants"

        public const string Size = "Size";
        public const string Type = "Type";
        public const string Index = "Index";
        public const string Length = "Length";
        public const string W = "W";
        public const string Prev = "Prev";
        public const string Encrypt = "Encrypt";
        public const string Subtype = "Subtype";
        public const string First = "First";
        public const string N = "N";
        public const string Root = "Root";
        public const string Pages = "Pages";
        public const string MediaBox = "MediaBox";
        public const string Rotate = "Rotate";
        public const string Resources = "Resources";
        public const string TrimBox = "TrimBox";
        public const string CropBox = "CropBox";
        public const string XObject = "XObject";
        public const string Parent = "Parent";
        public const string Contents = "Contents";
        public const string ColorSpace = "ColorSpace";

        public const string DictionaryStart = "<<";
        public const string DictionaryEnd = ">>";

        public const string Extends = "Extends";
        public const string ExtGState = "ExtGState";
        public const string Annots = "Annots";
        public const string BitsPerComponent = "BitsPerComponent";
        public const string BPC = "BPC";
        public const string Width = "Width";
        public const string Height = "Height";
        public const string H = "H";
        public const string ImageMask = "ImageMask";
        public const string IM = "IM";
        public const string ID = "ID";
        public const string EI = "EI";
        public const string Encoding = "Encoding";
        public const string Kids = "Kids";
        public const string F = "F";
        public const string Image = "Image";
        public const string Form = "Form";
        public const string Matrix = "Matrix";
        public const string Decode = "Decode";
        public const string D = "D";
        public const string ShadingType = "ShadingType";
        public const string Shading = "Shading";
        public const string Annot = "Annot";
        public const string A = "A";
        public const string BBox = "BBox";
        public const string Rect = "Rect";
        public const string C = "C";
        public const string OC = "OC";
        public const string RC = "RC";
        public const string DA = "DA";
        public const string DS = "DS";
        public const string Border = "Border";
        public const string Dest = "Dest";
        public const string S = "S";
        public const string BS = "BS";
        public const string BE = "BE";
        public const string Names = "Names";
        public const string Dests = "Dests";
        public const string Limits = "Limits";
        public const string P = "P";
        public const string AP = "AP";
        public const string AS = "AS";
        public const string NM = "NM";
        public const string StructParent = "StructParent";
        public const string StructParents = "StructParents";
        public const string StructTreeRoot = "StructTreeRoot";
        public const string ParentTree = "ParentTree";
        public const string Nums = "Nums";
        public const string K = "K";
        public const string Obj = "Obj";
        public const string M = "M";

        #endregion

        #region "Comment"

        public struct DelimiterCharacter
        {
            public const string Comment = "%";
        }

        #endregion
		
        #region "Graphics State"

        public struct GraphicStateOperators
        {
            /// <summary>
            /// Possibly image data.
            /// </summary>
            public const string BI = "BI";

            /// <summary>
            ///   Paint the specified XObject.
            /// </summary>
            public const string Do = "Do";


            /// <summary>
            /// Scaling matrix that converts points (72 per inch) to pixels (96 per inch).
            /// </summary>
            public static Matrix DpiAdjustmentMatrix
            {
                get
                {
                    // The factor is 96 / 72 = 1.3333, which converts points to pixels in both x
                    // and y.
                    return new Matrix(1.33333337306976f,
                                      0.0f,
                                      0.0f,
                                      1.33333337306976f,
                                      0.0f,
                                      0.0f);
                }
            }

            public struct General
            {
                /// <summary>
                ///   Set the line width in the graphics state.
                /// </summary>
                public const string w = "w";

                /// <summary>
                ///   Set the line cap style in the graphics state.
                /// </summary>
                public const string J = "J";

                /// <summary>
                ///   Set the line join style in the graphics state.
                /// </summary>
                public const string j = "j";

                /// <summary>
                ///   Set the miter limit in the graphics state.
                /// </summary>
                public const string M = "M";

                /// <summary>
                ///   Set the line dash pattern in the graphics state.
                /// </summary>
                public const string d = "d";

                /// <summary>
                ///   Set the color rendering intent in the graphics state.
                /// </summary>
                public const string ri = "ri";

                /// <summary>
                ///   Set the flatness tolerance in the graphics state.
                /// </summary>
                public const string i = "i";

                /// <summary>
                ///   (PDF 1.2) Set the specified parameters in the graphics state.
                /// </summary>
                public const string gs = "gs";

                /// <summary>
                ///   Paint the shape and color shading described by a shading dictionary,
                ///   subject to the current clipping path.
                /// </summary>
                public const string sh = "sh";
            }

            public struct Special
            {
                public const string Q = "Q";

                public const string q = "q";

                /// <summary>
                ///   Concatenate matrix to current transformation matrix.
                /// </summary>
                public const string cm = "cm";
            }
        }

        #endregion

        #region "Action and destination"

        public struct ActionTypes
        {
            //Action

            public const string URI = "URI";

            public const string Unknown = "Unknown";

            public const string GoTo = "GoTo";

            public const string GoToR = "GoToR";
        }

        public struct AnnotationTypes
        {
            public const string Link = "Link";

            public const string FreeText = "FreeText";

            public const string Stamp = "Stamp";

            public const string Widget = "Widget";
        }

        #endregion

        #region "Color"

        public struct ColorOperators
        {
            /// <summary>
            ///   Set the current colour space to use for stroking operations.
            /// </summary>
            public const string CS = "CS";

            /// <summary>
            ///   Same as CS but used for nonstroking operations.
            /// </summary>
            public const string cs = "cs";

            /// <summary>
            ///   Set the color to use for stroking operations in a device, CIE-based (other than ICCBased) or Indexed color space.
            /// </summary>
            public const string SC = "SC";

            /// <summary>
            ///   Same as SC but used for nonstroking operations.
            /// </summary>
            public const string sc = "sc";

            /// <summary>
            ///   Same as SC but also supports Pattern, Separation, DeviceN and ICCBased color spaces.
            /// </summary>
            public const string SCN = "SCN";

            /// <summary>
            ///   Same as SCN but used for nonstroking operations.
            /// </summary>
            public const string scn = "scn";

            /// <summary>
            ///   Set the stroking color space to DeviceRGB and set the color to use for stroking ops.
            /// </summary>
            /// <remarks>Each operand must be a number between 0.0 and 1.0 inclusive ( 0.0 = minimum / 1.0 = max. color )</remarks>
            public const string RG = "RG";

            /// <summary>
            ///   Same as RG but used for nonstroking operations.
            /// </summary>
            public const string rg = "rg";

            /// <summary>
            ///   Set the stroking color space to DeviceCMYK and set the color to use for stroking ops.
            /// </summary>
            /// <remarks>Each operand must be a number between 0.0 and 1.0 inclusive.</remarks>
            public const string K = "K";

            /// <summary>
            ///   Same as K but used for nonstroking operations.
            /// </summary>
            public const string k = "k";

            /// <summary>
            ///   Set the stroking color space to DeviceGray and set the color to use for stroking ops.
            /// </summary>
            /// <remarks>Each operand must be a number between 0.0 and 1.0 inclusive.</remarks>
            public const string G = "G";

            /// <summary>
            ///   Same as G but used for nonstroking operations.
            /// </summary>
            public const string g = "g";
        }

        public struct ColorSpaces
        {
            /// <summary>
            ///   Device-dependent RGB color. Each color component ranges from 0.0 to 1.0
            /// </summary>
            public const string DeviceRGB = "DeviceRGB";

            /// <summary>
            ///   Device-dependent RGB color. Each color component ranges from 0.0 to 1.0
            /// </summary>
            public const string RGB = "RGB";

            /// <summary>
            ///   Each value is the tint of a color component ranging from 0.0 to 1.0
            /// </summary>
            public const string DeviceGray = "DeviceGray";

            /// <summary>
            ///   Device-dependent CMYK color.
            /// </summary>
            public const string DeviceCMYK = "DeviceCMYK";

            public const string Indexed = "Indexed";

            public const string CalRGB = "CalRGB";

            public const string CalGray = "CalGray";

            public struct CalRGBEntries
            {
                /// <summary>
                ///   Mandatory as the 1st item in the CalRGB colour space array.
                /// </summary>
                public const string Name = "CalRGB";

                /// <summary>
                ///   Mandatory array.
                /// </summary>
                public const string WhitePoint = "WhitePoint";
                public const string BlackPoint = "BlackPoint";

                /// <summary>
                ///  Defaults to 1.0.
                /// </summary>
                public const string Gamma = "Gamma";

                /// <summary>
                ///  Defaults to the identity matrix. 
                /// </summary>
                public const string Matrix = "Matrix";
            }

            //ICC
            public struct ICCBased
            {
                /// <summary>
                ///  ICC color profile stream. Mandatory as the 1st item in the ICC color profile.
                /// </summary>
                public const string Name = "ICCBased";

                /// <summary>
                ///  Mandatory integer to retrive the number of bits.
                /// </summary>
                public const string N = "N";

                /// <summary>
                ///  Optional. Array or name that specifies the alternative color space to be used 
                ///  if the one specified in the stream data is not supported.
                /// </summary>
                public const string Alternate = "Alternate";
            }

            public struct Lab
            {
                /// <summary>
                /// Mandatory as the 1st item in the Lab colour space array.
                /// </summary>
                public const string Name = "Lab";

                /// <summary>
                ///  Mandatory array.
                /// </summary>
                public const string WhitePoint = "WhitePoint";

                /// <summary>
                ///  Optional array.
                /// </summary>
                public const string BlackPoint = "BlackPoint";

                /// <summary>
                /// Optional array.
                /// </summary>
                public const string Range = "Range";
            }



            public const string Pattern = "Pattern";

            public const string PatternType = "PatternType";

            public const string Separation = "Separation";

            public const string DeviceN = "DeviceN";

            /// <summary>
            /// Defines the keys used to identify attributes and elements present in Tiled Patterns.
            /// </summary>
            public struct TilingPattern
            {
                /// <summary>
                /// Specifies how to treat patterns with 'color' (1) or without 'color' (2).
                /// </summary>
                public const string PaintType = "PaintType";

                /// <summary>
                /// Lists how to space pattern elements.
                /// </summary>
                public const string TilingType = "TilingType";

                /// <summary>
                /// Specifies the bounding box used to clip the pattern.
                /// </summary>
                public const string BBox = "BBox";

                /// <summary>
                /// Specifies spacing.
                /// </summary>
                public const string XStep = "XStep";

                /// <summary>
                /// Specifies spacing.
                /// </summary>
                public const string YStep = "YStep";

                /// <summary>
                /// Specifies resource dictionary for the contents resource.
                /// </summary>
                public const string Resources = "Resources";


                /// <summary>
                /// Specifies the transformation matrix needed to align and scale the pattern correctly.
                /// </summary>
                public const string Matrix = "Matrix";
            }
        }

        #endregion

        #region "Decoding Filters"

        public struct Filter
        {
            public const string Name = "Filter";

            public const string DCTDecode = "DCTDecode";

            public const string DCT = "DCT";

            public const string JPXDecode = "JPXDecode";

            public const string FlateDecode = "FlateDecode";

            public const string Fl = "Fl";

            public const string ASCIIHexDecode = "ASCIIHexDecode";

            public const string AHx = "AHx";

            public const string ASCII85Decode = "ASCII85Decode";

            public const string A85 = "A85";

            public const string LZW = "LZW";

            public const string LZWDecode = "LZWDecode";

            public const string RunLengthDecode = "RunLengthDecode";

            public const string RL = "RL";

            public const string CCF = "CCF";

            public const string CCITTFaxDecode = "CCITTFaxDecode";

            /// <summary>
            ///  Predictor decoding for TIFF and PNG
            /// </summary>
            public const string Predictor = "Predictor";

            /// <summary>
            ///  Predictor decoding for TIFF and PNG
            /// </summary>
            public const string Columns = "Columns";

            /// <summary>
            ///  Predictor decoding for TIFF and PNG
            /// </summary>
            public const string Colors = "Colors";

            /// <summary>
            ///  Decoding parameters of a filter.
            /// </summary>
            public const string DecodeParms = "DecodeParms";

            /// <summary>
            ///  Decoding parameters of a filter (abbreviated form).
            /// </summary>
            public const string DP = "DP";

            /// <summary>
            ///  CCITT fax encoding scheme.
            /// </summary>
            public const string K = "K";

            public const string JBIG2Decode = "JBIG2Decode";

            public const string BlackIs1 = "BlackIs1";
        }

        #endregion

        #region "Fonts"

        public struct Font
        {
            public const string Name = "Font";

            public const string BaseFont = "BaseFont";

            public const string Type1 = "Type1";

            public const string TrueType = "TrueType";

            public const string Type0 = "Type0";

            public const string Type3 = "Type3";

            public struct Encoding
            {
                public const string StandardEncoding = "StandardEncoding";
                public const string MacRomanEncoding = "MacRomanEncoding";
                public const string WinAnsiEncoding = "WinAnsiEncoding";
                public const string PDFDocEncoding = "PDFDocEncoding";
                public const string MacExpertEncoding = "MacExpertEncoding";

                /// <summary>
                /// CMaps for Chinese Big5 fonts.
                /// </summary>
                public struct Big5
                {
                    public const string HKscsB5H = "HKscs-B5-H";
                    public const string HKscsB5V = "HKscs-B5-V";
                    public const string ETenB5H = "ETen-B5-H";
                    public const string ETenB5V = "ETen-B5-V";
                    public const string ETenmsB5H = "ETenms-B5-H";
                    public const string ETenmsB5V = "ETenms-B5-V";
                    public const string B5pcH = "B5pc-H";
                    public const string B5pcV = "B5pc-V";
                }
            }
        }

        #endregion

        #region "Groups"

        public struct Groups
        {
            /// <summary>
            ///   a group XObject
            /// </summary>
            public const string Group = "Group";

            public const string S = "S";

            public const string Transparency = "Transparency";

            public const string I = "I";

            public const string K = "K";
        }

        #endregion

        #region "ParameterDictionary"

        public struct GraphicStateParameters
        {
            /// <summary>
            ///   Alpha constant, stroking operations.
            /// </summary>
            public const string CA = "CA";

            /// <summary>
            ///   Alpha constant, non-stroking operations.
            /// </summary>
            public const string ca = "ca";

            /// <summary>
            ///   Transparency soft mask
            /// </summary>
            public const string SMask = "SMask";
        }

        #endregion

        #region "MarkedContent"

        public struct MarkedContent
        {
            /// <summary>
            ///   Designate a marked-content point
            /// </summary>
            public const string Point = "MP";

            /// <summary>
            ///   Designate a marked content point with property list
            /// </summary>
            public const string PointWithPropertes = "DP";

            /// <summary>
            ///   Begin a marked-content sequence
            /// </summary>
            public const string Begin = "BMC";

            /// <summary>
            ///   Begin a marked-content sequence with property list
            /// </summary>
            public const string BeginSequence = "BDC";

            /// <summary>
            ///   End a marked-content sequence
            /// </summary>
            public const string End = "EMC";
        }

        #endregion

        #region "Pathing"

        public struct Pathing
        {
            public struct Clipping
            {
                /// <summary>
                ///   Modify current clipping path by intersecting it with current path,
                ///   using the nonzero winding rule to determine which regions lie inside the clipping path.
                /// </summary>
                public const string W = "W";

                /// <summary>
                ///   Modify current clipping path by intersecting it with current path,
                ///   using the even-odd rule to determine which regions lie inside the clipping path.
                /// </summary>
                public const string WAsterisk = "W*";
            }

            public struct Construction
            {
                /// <summary>
                ///   Begin a new subpath by moving the current point to coordinates.
                /// </summary>
                public const string m = "m";

                /// <summary>
                ///   Append a straight line segment from the current point to the point
                ///   <see cref = "PointF" />.
                /// </summary>
                /// <remarks>The new current point is <see cref = "PointF" />.</remarks>
                public const string l = "l";

                /// <summary>
                ///   Append a cubic Bezier curve to the current path. The curve shall extend from
                ///   the current point to the point point3, using point1 and point2 as the Bezier control points.
                /// </summary>
                /// <remarks>In the end, the new current point shall be point3.</remarks>
                public const string c = "c";

                /// <summary>
                ///   Append a cubic Bezier curve to the current path. The curve shall extend from the
                ///   current point to the point point3, using the current point and point1 as the Bezier control points.
                /// </summary>
                /// <remarks>In the end, the new current point shall be point3.</remarks>
                public const string v = "v";

                /// <summary>
                ///   Append a cubic Bezier curve to the current path. The curve shall extend from the
                ///   current point to the point point3, using point1 and point2 as the Bezier control points.
                /// </summary>
                /// <remarks>In the end, the new current point shall be point3.</remarks>
                public const string y = "y";

                /// <summary>
                ///   Close the current subpath by appending a straight line segment from the current point to
                ///   the starting point of the subpath.
                /// </summary>
                public const string h = "h";

                /// <summary>
                ///   Add a rectangle to the current path as a complete subpath.
                /// </summary>
                public const string re = "re";
            }

            public struct Painting
            {
                /// <summary>
                ///   Stroke path.
                /// </summary>
                public const string S = "S";

                /// <summary>
                ///   Close and stroke path.
                /// </summary>
                public const string s = "s";

                /// <summary>
                ///   Fill path, using nonzero winding number rule.
                /// </summary>
                public const string f = "f";

                /// <summary>
                ///   Fill path, using nonzero winding number rule.
                /// </summary>
                public const string F = "F";

                /// <summary>
                ///   Fill path, using even-odd rule.
                /// </summary>
                public const string fAsterisk = "f*";

                /// <summary>
                ///   Fill and then stroke path, using nonzero winding number rule.
                /// </summary>
                public const string B = "B";

                /// <summary>
                ///   Fill and then stroke path, using even-odd rule.
                /// </summary>
                public const string BAsterisk = "B*";

                /// <summary>
                ///   Close, fill, and then stroke path, using nonzero winding number rule.
                /// </summary>
                public const string b = "b";

                /// <summary>
                ///   Close, fill, and then stroke path, using even-odd rule.
                /// </summary>
                public const string bAsterisk = "b*";

                /// <summary>
                ///  END path object without filling or stroking it.
                /// </summary>
                public const string n = "n";
            }
        }

        #endregion

        #region "PostScript Calculator Functions"

        /// <summary>
        /// Defines the (keyword) names of the operators that are possible in a PDFPostScriptFunction.
        /// </summary>
        public struct PostScriptOperators
        {
            /// <summary>
            /// Defines the arithmetic operators that are possible in a PDFPostScriptFunction.
            /// </summary>
            public struct ArithmeticOperators
            {
                /// <summary>
                /// Add num1 and num2.
                /// </summary>
                public const string Add = "add";         // num1, num2, add → sum

                /// <summary>
                /// Subtract num1 and num2.
                /// </summary>
                public const string Sub = "sub";        // num1, num2, sub → difference

                /// <summary>
                /// Multiply num1 and num2.
                /// </summary>
                public const string Mul = "mul";        // num1, num2, mul → product

                /// <summary>
                /// Divide num1 by num2.
                /// </summary>
                public const string Div = "div";        // num1, num2, div → quotient

                /// <summary>
                /// Divide int1 by int2 and return the integer part of the quotient.
                /// </summary>
                public const string Idiv = "idiv";      // int1, int2, idiv → quotient

                /// <summary>
                /// Divide int1 by int2 and return the remainder.
                /// </summary>
                public const string Mod = "mod";        // int1, int2, mod → remainder

                /// <summary>
                /// Return the negative of num.
                /// </summary>
                public const string Neg = "neg";        // num (or int) → -num (or int)

                /// <summary>
                /// Return the absolute value of num.
                /// </summary>
                public const string Abs = "abs";        // num (or int) → num (or int)

                /// <summary>
                /// Return the smallest integer value greater than or equal to num.
                /// </summary>
                public const string Ceiling = "ceiling";    // num (or int) → num (or int)

                /// <summary>
                /// Return the greatest integer value less than or equal to num.
                /// </summary>
                public const string Floor = "floor";     // num (or int) → num (or int)

                /// <summary>
                /// Round num to the nearest integer.
                /// </summary>
                public const string Round = "round";     // num (or int) → num (or int)

                /// <summary>
                /// Truncate num to an integer by removing its fractional digits if any.
                /// </summary>
                public const string Truncate = "truncate";  // num (or int) → num (or int)

                /// <summary>
                /// Return the square root of num.
                /// </summary>
                public const string Sqrt = "sqrt";       // num → real

                /// <summary>
                /// Return the sine of angle (degrees).
                /// </summary>
                public const string Sin = "sin";        // angle → real

                /// <summary>
                /// Return the cosine of angle (degrees).
                /// </summary>
                public const string Cos = "cos";        // angle → real

                /// <summary>
                /// Return the arctangent of num1/num2 in degrees (range 0 - &lt;360).
                /// </summary>
                public const string Atan = "atan";       // num1, num2 → angle

                /// <summary>
                /// Return the number base ^ exponent.
                /// </summary>
                public const string Exp = "exp";        // base, exponent → num

                /// <summary>
                /// Return the natural logarithm (base e) of num.
                /// </summary>
                public const string Ln = "ln";         // num → real

                /// <summary>
                /// Return the logarithm (base 10) of num.
                /// </summary>
                public const string Log = "log";        // num → real

                /// <summary>
				/// Convert num to an integer ( truncation towards zero ) if it is a real, else return num unchanged.
                /// </summary>
                public const string Cvi = "cvi";        // num → int

                /// <summary>
                /// Convert num to a real if it is an integer, else return num unchanged.
                /// </summary>
                public const string Cvr = "cvr";        // num → real
            }

            /// <summary>
            /// Defines the logical and relational operators that are possible in a PDFPostScriptFunction.
            /// </summary>
            public struct BooleanOperators
            {
                /// <summary>
                /// Return true if any1 is equal to any2.
                /// </summary>
                public const string Eq = "eq";      // any1, any2 → bool

                /// <summary>
                /// Return true if any1 is not equal to any2.
                /// </summary>
                public const string Ne = "ne";      // any1, any2 → bool

                /// <summary>
                /// Return true if num1 is greater than num2.
                /// </summary>
                public const string Gt = "gt";      // num1, num2 → bool

                /// <summary>
                /// Return true if num1 is less than num2.
                /// </summary>
                public const string Lt = "lt";      // num1, num2 → bool

                /// <summary>
                /// Return true if num1 is less than or equal to num2.
                /// </summary>
                public const string Le = "le";      // num1, num2 → bool

                /// <summary>
                /// Return a bool value true if both operands are true; return an integer that is bitwise-and if both operands are integers.
                /// </summary>
                public const string And = "and";     // bool1, bool2 → bool ... or int1, int2 → int

                /// <summary>
                /// Return a bool value true if either operand is true; return an integer that is bitwise-or if both operands are integers.
                /// </summary>
                public const string Or = "or";      // bool1, bool2 → bool ... or int1, int2 → int

                /// <summary>
                /// Return true if exactly one operand is true; return the bitwise exclusive or if both operands are integers.
                /// </summary>
                public const string Xor = "xor";     // bool1, bool2 → bool ... or int1, int2 → int

                /// <summary>
                /// Return the bool value false if bool is true; return ~ int if int is an integer.
                /// </summary>
                public const string Not = "not";     // bool, int → bool  ... or int, int → int

                /// <summary>
                /// The bitwise shift operator.
                /// </summary>
                public const string Bitshift = "bitshift";  // int1, int2, bitshift → int

                /// <summary>
                /// bool1 is the boolean value true.
                /// </summary>
                public const string True = "true";    // true→ true

                /// <summary>
                /// bool2 is the boolean value false.
                /// </summary>
                public const string False = "false";   // false→ false
            }

            /// <summary>
            /// Defines the condition operators that are possible in a PDFPostScriptFunction.
            /// </summary>
            public struct ConditionalOperators
            {
                /// <summary>
                /// If bool is true, execute proc; if false, do nothing.
                /// </summary>
                public const string If = "if";      // bool proc → -   (execute proc, if bool is true)

                /// <summary>
                /// If bool is true, execute proc1; if false, execute proc2.
                /// </summary>
                public const string Ifelse = "ifelse";    // bool proc1 proc2 → -   (execute proc1 or proc2)
            }

            /// <summary>
            /// Defines the stack operators that are possible in a PDFPostScriptFunction.
            /// </summary>
            public struct StackOperators
            {
                /// <summary>
                /// Discard any1 from the operand stack.
                /// </summary>
                public const string Pop = "pop";     // any → - 
                /// <summary>
                /// Exchange any1 and any2.
                /// </summary>
                public const string Exch = "exch";    // any1, any2 → any2, any1

                /// <summary>
                /// Duplicate any1.
                /// </summary>
                public const string Dup = "dup";     // any → any, any
                /// <summary>
                /// Copy the top n elements of stack.
                /// </summary>
                public const string Copy = "copy";    // any (or int) → same as index ( any1…anyn n → any1….anyn any1…..anyn )
                /// <summary>
                /// Duplicate the element in stack whose index is n, pushing it on the stack.
                /// </summary>
                public const string Index = "index";   // any (or int), int → any, any (or int)

                /// <summary>
                /// Perform a circular shift of the stack’s top n elements by amount j.
                /// </summary>
                public const string Roll = "roll";    // any (or int), int, int → any (or int)
            }


        }
        #endregion

        #region "Text"

        public struct TextOperators
        {
            /// <summary>
            ///   Begin testing object, setting text matrix and text line matrix both to identity matrix.
            /// </summary>
            public const string BT = "BT";

            /// <summary>
            ///   End testing object (no specific procedures following).
            /// </summary>
            public const string ET = "ET";

            /// <summary>
            ///   Show text character string, using current font.
            /// </summary>
            public const string Tj = "Tj";

            /// <summary>
            ///   Show one or more text strings allowing individual glyph adjustment.
            /// </summary>
            public const string TJ = "TJ";

            /// <summary>
            ///   Set the character spacing variable in the graphics state.
            /// </summary>
            public const string Tc = "Tc";

            /// <summary>
            ///   Set the word spacing variable in the graphics state.
            /// </summary>
            public const string Tw = "Tw";

            /// <summary>
            ///   Set the horizontal scaling variable in the graphics state.
            /// </summary>
            public const string Tz = "Tz";

            /// <summary>
            ///   Replace both text matrix and text line matrix with operands given.
            /// </summary>
            public const string Tm = "Tm";

            /// <summary>
            ///   Move to the star of the next line, offset from the start of the current line by TdX, TdY.
            /// </summary>
            public const string Td = "Td";

            /// <summary>
            ///   Add the offsets to the text leading parameter in the graphics state.
            /// </summary>
            public const string TD = "TD";

            /// <summary>
            ///   Move to the start of the next line and show a text string.
            /// </summary>
            public const string SQuote = "'";

            /// <summary>
            ///   Set word and character spacing, move to the start of the next line and show a text string.
            /// </summary>
            public const string DQuote = "\"";

            /// <summary>
            ///   Move to start of next line, leading determined by current leading.
            /// </summary>
            public const string TAsterisk = "T*";

            public const string Tf = "Tf";

            public const string Tr = "Tr";

            public const string Ts = "Ts";

            public const string TL = "TL";
        }

        #endregion
    }

    #region "Stroke, Fill and Clipping"

    internal enum COLOR_RANGE : int
    {
        /// <summary>
        /// MAX caps a color component count at 32.
        /// </summary>
        MAX = 32
    }

    /// <summary>
    ///   Rule used to determine which regions lie inside a clipping path.
    /// </summary>
    public enum ClippingType : int
    {
        NonZeroWindingNumberRule = 0,

        EvenOddRule = 1
    }

    #endregion
}
