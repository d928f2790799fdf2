/*
 * Turns the operand text of PDF color operators into System.Drawing colors, and converts between
 * several color models. The parsing constructor stores the color space, resource dictionary and
 * document, then Extract dispatches on the color space kind to a per-space parser. Each parser
 * splits the text on single spaces, parses numbers and hands them either to a static converter
 * (CMYK, CalGray, CalRGB, L*a*b*) or to the color space's own DeviceN and Separation lookups.
 * Pattern operands are resolved through the resource dictionary into the Pattern property instead
 * of a color. Static helpers also decode packed sample bit strings and map CIE XYZ to sRGB,
 * reading the parameter classes for white point, gamma, ranges and matrix.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace RallaRen
{
    /// <summary>
    /// Settings read by CieLABtoRGB: the white point scales the decoded X, Y and Z, and the A and B
    /// limits clamp the a* and b* inputs.
    /// </summary>
    internal class PDFColorSpaceLabParameters
    {
        // default white point and black point
        public double Xw = 0.96;
        public double Yw = 1.00;
        public double Zw = 0.82;
        public double Xb = 0.0;
        public double Yb = 0.0;
        public double Zb = 0.0;
        /// <summary>
        /// Clamp range for a* and b*. For example, a* = 150 becomes 100 before conversion.
        /// </summary>
        public int Amin = -100;
        public int Amax = 100;
        public int Bmin = -100;
        public int Bmax = 100;
    }

    /// <summary>
    /// Settings read by CalGraytoRGB. The gray value is raised to gamma and then scaled by the
    /// white point.
    /// </summary>
    internal class PDFColorSpaceCalGrayParameters
    {
        // default black point and gama
        public double Xw = 1.0;
        public double Yw = 1.0;
        public double Zw = 1.0;
        public double Xb = 0.0;
        public double Yb = 0.0;
        public double Zb = 0.0;
        /// <summary>
        /// Exponent applied to the gray component. A value of 1 leaves it linear.
        /// </summary>
        public double gamma = 1.0;
    }

    /// <summary>
    /// Settings read by CieCalRGBtoRGB. The gains are per-component exponents, and Matrix weights
    /// the three decoded components into X, Y and Z.
    /// </summary>
    internal class PDFColorSpaceCalRGBParameters
    {
        // default white point and gains with identity matrix
        public double Xw = 1.0;
        public double Yw = 1.0;
        public double Zw = 1.0;
        public double Xb = 0.0;
        public double Yb = 0.0;
        public double Zb = 0.0;
        /// <summary>
        /// The exponents for the R, G and B inputs respectively. With 1.0 an input passes through
        /// unchanged.
        /// </summary>
        public double Gr = 1.0;
        public double Gg = 1.0;
        public double Gb = 1.0;
        /// <summary>
        /// Identity by default, so with unit gains the CalRGB inputs go straight to ciexyzToSRGB as
        /// X, Y and Z.
        /// </summary>
        public double[][] Matrix = new double[3][] {
            new double[] { 1.0, 0.0, 0.0 },
            new double[] { 0.0, 1.0, 0.0 },
            new double[] { 0.0, 0.0, 1.0 }
        };
    }

    internal class PDFColor
    {
        /// <summary>
        /// The resulting color. It is read by Color and Clone and replaced by SetAlpha; if no
        /// parser assigns it, it keeps the struct's default value.
        /// </summary>
        private Color m_color;
        /// <summary>
        /// Set only by the parsing constructor; the Color-only constructor leaves these three null.
        /// </summary>
        private PDFColorSpace m_colorSpace;
        private PDFResources m_resources;
        private PDFDocument m_doc;

        /// <summary>
        /// Wraps an existing color with no parsing, so Pattern stays null.
        /// </summary>
        public PDFColor(Color color)
        {
            m_color = color;
        }

        /// <summary>
        /// The fields are assigned before Extract because the parsers read all three of them. A
        /// null color space makes Extract throw at the switch, and that exception is caught and
        /// reported.
        /// </summary>
        public PDFColor(string data, PDFColorSpace _colorSpace, PDFResources _resources, PDFDocument _doc)
        {
            m_colorSpace = _colorSpace;
            m_resources = _resources;
            m_doc = _doc;
            Extract(data);
        }

        public Color Color
        {
            get
            {
                return m_color;
            }
        }

        public PDFColor Clone()
        {
            // Only the ARGB values are copied. The color space, resources and Pattern are not
            // carried into the copy.
            return new PDFColor(Color.FromArgb(m_color.A, m_color.R, m_color.G, m_color.B));
        }

        /// <summary>
        /// Set only by ExtractPattern when every lookup step succeeds; otherwise it stays null.
        /// </summary>
        public Pattern Pattern { get; private set; }
        /// <summary>
        /// Parse PDF color operator's data to create the color according to the current color space and current resource dictionary.        
        /// </summary>
        /// <param name="data"></param>
        private void Extract(string data)
        {
            data = data.Trim();
            // Any exception escaping a per-space parser lands here, for example a FormatException
            // from double.Parse or a missing token in ExtractLAB. The color then keeps whatever
            // value it had before.
            try
            {
                switch (m_colorSpace.Value)
                {
                    case ColorSpaceValue.CalRGB:
                        ExtractCalRGB(data);
                        break;
                    case ColorSpaceValue.DeviceRGB:
                        ExtractRGB(data);
                        break;
                    case ColorSpaceValue.CalGray:
                        ExtractCalGray(data);
                        break;
                    case ColorSpaceValue.DeviceGray:
                        ExtractGrayscale(data);
                        break;
                    case ColorSpaceValue.DeviceCMYK:
                        ExtractCMYK(data);
                        break;
                    case ColorSpaceValue.Pattern:
                        ExtractPattern(data);
                        break;
                    case ColorSpaceValue.Lab:
                        ExtractLAB(data);
                        break;
                    case ColorSpaceValue.DeviceN:
                        // Tries the whole operand as one number first. If that fails, the operand
                        // is split on single spaces, so "0.2 0.5" yields {0.2, 0.5}. A doubled
                        // space produces an empty token, and double.Parse throws on it. The
                        // exception is logged and the color is left unchanged, unlike the
                        // Separation branch, which resets it to Empty.
                        try
                        {
                            double doubleDeviceN;
                            if (!double.TryParse(data.Trim(), out doubleDeviceN))
                            {
                                List<double> deviceNdouble = new List<double>();
                                data = data.Trim();
                                string[] split = data.Split(' ');
                                for (int i = 0; i < split.Length; i++)
                                {
                                    deviceNdouble.Add(double.Parse(split[i]));
                                }
                                m_color = m_colorSpace.DeviceNGetColor(deviceNdouble.ToArray());
                            }
                            else
                            {
                                m_color = m_colorSpace.DeviceNGetColor(new double[] { doubleDeviceN });
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn("Invalid Separation color: " + ex.Message);
                        }
                        break;
                    case ColorSpaceValue.Separation:
                        double doubleSeparation;
                        try
                        {
                            // Only one tint is used. For "0.4 /X" the whole-string parse fails and
                            // the text before the first space, 0.4, is taken. If the text has no
                            // space and still does not parse, IndexOf returns -1, Substring
                            // throws, and the color becomes Color.Empty.
                            if (!double.TryParse(data.Trim(), out doubleSeparation))
                            {
                                data = data.Trim();
                                doubleSeparation = double.Parse(data.Substring(0, data.IndexOf(' ')));
                            }
                            m_color = m_colorSpace.SeparationGetColor(doubleSeparation);
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn("Invalid Separation color: " + ex.Message);
                            m_color = Color.Empty;
                        }
                        break;
                    // Any color space value not listed above yields Color.Empty.
                    default:
                        m_color = Color.Empty;
                        break;
                }
            }
            catch (Exception e)
            {
                ErrorHandler.ReportError(e);
            }
        }

        /// <summary>
        /// Parse the L*a*b* components and convert them to RGB
        /// </summary>
        /// <param name="data"></param>
        private void ExtractLAB(string data)
        {
            // Needs at least three tokens; fewer throws IndexOutOfRangeException, which Extract
            // catches. LabParameters is dereferenced inside CieLABtoRGB, so it must not be null.
            string[] tokens = data.Trim().Split(' ');
            PDFColorSpaceLabParameters parameters = m_colorSpace.LabParameters;

            double L = double.Parse(tokens[0]);
            double A = double.Parse(tokens[1]);
            double B = double.Parse(tokens[2]);

            m_color = CieLABtoRGB(L, A, B, parameters);
        }

        private void ExtractCalGray(string data)
        {
            double grayScale = 0.0;
            // Text that does not parse leaves the color unchanged. Null parameters fall back to
            // plain linear scaling in CalGraytoRGB.
            if (double.TryParse(data.Trim(), out grayScale))
            {
                m_color = CalGraytoRGB(grayScale, m_colorSpace.calGrayParameters);
            }
        }

        private void ExtractCalRGB(string data)
        {
            string[] tokens = data.Trim().Split(' ');
            // Fewer than three tokens leaves the color unchanged. An unparseable token throws
            // instead, which Extract catches.
            if (tokens.Length < 3)
                return;

            double r = double.Parse(tokens[0]);
            double g = double.Parse(tokens[1]);
            double b = double.Parse(tokens[2]);

            m_color = CieCalRGBtoRGB(r, g, b, m_colorSpace.calRGBParameters);
        }

        private void ExtractRGB(string data)
        {
            string[] tokens = data.Trim().Split(' ');
            if (tokens.Length < 3)
                return;

            // Each component is scaled by 255 and truncated, so 0.5 becomes 127. A component above
            // 1 gives more than 255, and Color.FromArgb throws ArgumentException, which Extract
            // catches.
            int r = (int)(255 * double.Parse(tokens[0]));
            int g = (int)(255 * double.Parse(tokens[1]));
            int b = (int)(255 * double.Parse(tokens[2]));
            m_color = Color.FromArgb(r, g, b);
        }

        private void ExtractGrayscale(string data)
        {
            // Empty text leaves the color unchanged. Text that fails to parse leaves value at 0
            // and produces black; 0.5 gives gray 127.
            if (string.IsNullOrEmpty(data.Trim()))
                return;
            double value = 0;
            double.TryParse(data.Trim(), out value);
            int gray = (int)(value * 255);
            m_color = Color.FromArgb(gray, gray, gray);
        }

        private void ExtractCMYK(string data)
        {
            string[] tokens = data.Trim().Split(' ');
            if (tokens.Length < 4)
                return;

            // Each component that fails to parse counts as 0, meaning no ink. Tokens after the
            // fourth are ignored.
            double cyan = 0.0;
            double.TryParse(tokens[0], out cyan);
            double magenta = 0.0;
            double.TryParse(tokens[1], out magenta);
            double yellow = 0.0;
            double.TryParse(tokens[2], out yellow);
            double black = 0.0;
            double.TryParse(tokens[3], out black);

            // For example, "0 0 0 0" converts to white (255, 255, 255), and "0 0 0 1" converts to
            // (35, 31, 32).
            m_color = ConvertFromCMYKtoRGB(cyan, magenta, yellow, black);
        }

        private void ExtractPattern(string data)
        {
            // The operand is used as the key into the Pattern resource dictionary, and only an
            // indirect reference is followed. If the dictionary, the entry or the referenced
            // object is missing, the method returns silently with Pattern still null and the color
            // untouched.
            DictionaryObject pattern = m_resources.GetResource("Pattern");
            if (pattern != null)
            {
                IndirectRef iref = pattern.GetValue(data) as IndirectRef;
                if (iref != null)
                {
                    PDFObject o = m_doc.GetPdfObject(iref);
                    if (o != null)
                    {
                        try
                        {
                            Pattern = PatternFactory.GetPattern(o, m_doc, m_resources, 0);
                        }
                        catch (Exception e)
                        {
                            // A pattern that fails to build is logged, and Pattern stays null.
                            Logger.Error("Couldn't parse pattern object. The error is: " + e.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Convert string of bits into a color
        /// </summary>
        /// <param name="bits"></param>
        /// <param name="bitsPerComponent"></param>
        /// <param name="componentCount"></param>
        /// <param name="clrSpace"></param>
        /// <returns></returns>
        public static Color GetColor(string bits, int bitsPerComponent, int componentCount, ColorSpaceValue clrSpace)
        {
            // bits is a text string of '0' and '1' characters, read as base-2 digits. An empty
            // string gives Color.Gray.
            if (bits.Length == 0)
                return Color.Gray;

            float maxValue = 1.0f;
            // maxValue = 2^bitsPerComponent, for example 256 for 8 bits, so maxValue - 1 is the
            // largest sample code.
            for (int j = 0; j != bitsPerComponent; j++) maxValue *= 2.0f;

            // Indexed samples are not looked up in a palette. One component is read as gray, and
            // every other count is read as RGB.
            if (clrSpace == ColorSpaceValue.Indexed)
            {
                switch (componentCount)
                {
                    case 1:
                        clrSpace = ColorSpaceValue.DeviceGray;
                        break;
                    case 3:
                        clrSpace = ColorSpaceValue.DeviceRGB;
                        break;
                    default:
                        clrSpace = ColorSpaceValue.DeviceRGB;
                        break;
                }
            }

            switch (clrSpace)
            {
                case ColorSpaceValue.DeviceRGB:
                    {
                        // Maps an n-bit sample to 0..255 as v * 255 / (2^n - 1), so the top
                        // code reaches 255 exactly; for 4 bits, v = 15 gives 255
                        // and v = 0 gives 0. Samples are read MSB-first at
                        // offsets 0, n and 2n, so bits must hold at least 3n characters or
                        // Substring throws.
                        int red = (int)(Convert.ToInt32(bits.Substring(0, bitsPerComponent), 2) * 255 / (maxValue - 1));
                        int green = (int)(Convert.ToInt32(bits.Substring(bitsPerComponent, bitsPerComponent), 2) * 255 / (maxValue - 1));
                        int blue = (int)(Convert.ToInt32(bits.Substring(2 * bitsPerComponent, bitsPerComponent), 2) * 255 / (maxValue - 1));
                        return Color.FromArgb(red, green, blue);
                    }
                case ColorSpaceValue.DeviceGray:
                    {
                        // bits must hold at least bitsPerComponent characters, or Substring
                        // throws.
                        string gray = bits.Substring(0, bitsPerComponent);
                        // The 1-bit case is mapped directly to black or white.
                        if (bitsPerComponent == 1)
                        {
                            int grayValue = 0;
                            if (gray.Equals("1"))
                                grayValue = 255;

                            return Color.FromArgb(grayValue, grayValue, grayValue);
                        }
                        // Same mapping as the RGB branch; for 8 bits, v = 0 gives
                        // 0 and v = 255 gives 255.
                        int grayComponent = (int)(Convert.ToInt32(gray, 2) * 255 / (maxValue - 1));
                        return Color.FromArgb(grayComponent, grayComponent, grayComponent);
                    }

                // Every other color space, CMYK included, gives Color.Gray.
                default:
                    return Color.Gray;
            }
        }

        /// <summary>
        /// Color conversions based on information from http://www.faqs.org/faqs/graphics/colorspace-faq/            
        /// </summary>
        /// <param name="c"></param>
        /// <param name="m"></param>
        /// <param name="y"></param>
        /// <param name="k"></param>
        /// <returns></returns>
        public static Color ConvertFromCMYKtoRGB(double c, double m, double y, double k)
        {
            // The complements give the weight of each ink being absent.
            double C1 = 1 - c;
            double M1 = 1 - m;
            double Y1 = 1 - y;
            double K1 = 1 - k;

            double dr, dg, db;

            // The result is a weighted sum over the ink on/off corners. Each f is a product that
            // takes, for each of c, m, y and k, either the amount or its complement, and it is
            // multiplied into that corner's RGB. This starting term is the no-ink corner, white
            // (1, 1, 1). A channel missing from a corner's lines adds zero for that corner. The
            // all-four-inks corner has no term, so it contributes black. For inputs in [0, 1] the
            // weights sum to 1.
            dr = dg = db = C1 * M1 * Y1 * K1;
            double f;

            // This is the black-only corner: (0, 0, 0, 1) gives 0.1373, 0.1216 and 0.1255, which
            // become 35, 31 and 32.
            f = C1 * M1 * Y1 * k;
            dr += 0.1373 * f;
            dg += 0.1216 * f;
            db += 0.1255 * f;
            // This is the yellow-only corner: (0, 0, 1, 0) gives dr = 1, dg = 0.949 and db = 0,
            // which become (255, 241, 0).
            f = C1 * M1 * y * K1;
            dr += f;
            dg += 0.9490 * f;
            f = C1 * M1 * y * k;
            dr += 0.1098 * f;
            dg += 0.1020 * f;
            f = C1 * m * Y1 * K1;
            dr += 0.9255 * f;
            db += 0.5490 * f;
            f = C1 * m * Y1 * k;
            dr += 0.1412 * f;
            f = C1 * m * y * K1;
            dr += 0.9294 * f;
            dg += 0.1098 * f;
            db += 0.1412 * f;
            f = C1 * m * y * k;
            dr += 0.1333 * f;
            f = c * M1 * Y1 * K1;
            dg += 0.6784 * f;
            db += 0.9373 * f;
            f = c * M1 * Y1 * k;
            dg += 0.0588 * f;
            db += 0.1412 * f;
            f = c * M1 * y * K1;
            dg += 0.6510 * f;
            db += 0.3137 * f;
            f = c * M1 * y * k;
            dg += 0.0745 * f;
            f = c * m * Y1 * K1;
            dr += 0.1804 * f;
            dg += 0.1922 * f;
            db += 0.5725 * f;
            f = c * m * Y1 * k;
            db += 0.0078 * f;
            f = c * m * y * K1;
            dr += 0.2118 * f;
            dg += 0.2119 * f;
            db += 0.2235 * f;
            // Channels are truncated, not rounded. Inputs outside [0, 1] can push a channel
            // outside 0..255, and FromArgb then throws.
            return Color.FromArgb(255, (int)(dr * 255), (int)(dg * 255), (int)(db * 255));
        }

        /// <summary>
        /// A simple dense matrix multiplication
        /// </summary>
        /// <returns></returns>
        private static double[] matrixMult(double[] a, double[] b, int len)
        {
            // a is read as an arows×len matrix and b as a len×bcols matrix, both row-major. For
            // example, lengths 6 and 6 with len 3 give a 2×2 product. Trailing elements that do
            // not fill a row or column are ignored.
            int arows = a.Length / len;
            int bcols = b.Length / len;
            double[] A = new double[arows * bcols];
            for (int m = 0; m < arows; ++m)
                for (int n = 0; n < bcols; ++n)
                    for (int i = 0; i < len; i++)
                        A[m * bcols + n] += a[m * len + i] * b[i * bcols + n];
            return A;
        }

        /// <summary>
        /// Convert CalGray color to RGB
        /// Despite parameters Xb, Yb, and Zb exist for the black point we leave them unchanged, since they are optional
        /// and in case of whitepoint the PDF spec requires Xw = 1.0 / Yw = 1.0 / Zw = 1.0
        /// source: http://en.wikipedia.org/wiki/SRGB
        /// </summary>
        /// <param name="gray"></param>
        /// <param name="calGrayParam"></param>
        /// <returns></returns>
        public static Color CalGraytoRGB(double gray, PDFColorSpaceCalGrayParameters calGrayParam)
        {
            if (calGrayParam == null)
                return Color.FromArgb(255, (byte)(255 * gray), (byte)(255 * gray), (byte)(255 * gray));

            // For example, gamma 2.2 with gray 0.5 gives 0.2176. With the default white point (1,
            // 1, 1) this becomes X = Y = Z = 0.2176, which ciexyzToSRGB then encodes.
            double value = Math.Pow(gray, calGrayParam.gamma);
            double X = calGrayParam.Xw * value;
            double Y = calGrayParam.Yw * value;
            double Z = calGrayParam.Zw * value;
            double[] srgb = new double[3];
            srgb = ciexyzToSRGB(new double[] { X, Y, Z });
            return Color.FromArgb(255, (byte)(srgb[0] * 255), (byte)(srgb[1] * 255), (byte)(srgb[2] * 255));
        }

        /// <summary>
        /// Converts the DeviceN components to a single color value using the given color space
        /// </summary>
        /// <param name="components"></param>
        /// <param name="deviceNSpace"></param>
        /// <returns></returns>
        public static Color DeviceNtoRGB(double[] components, PDFColorSpace deviceNSpace)
        {
            // This method only delegates; Extract's DeviceN branch calls the same color space
            // method directly.
            return (deviceNSpace.DeviceNGetColor(components));
        }

        /// <summary>
        /// Convert CalRGB color to RGB
        /// The algorithm based on the specifications from http://www.color.org/sRGB.pdf (section 4.3)
        /// Code for color sapce convertion functions taken from http://www.easyrgb.com/index.php?X=MATH&H=15#text15
        /// </summary>
        /// <param name="R"></param>
        /// <param name="G"></param>
        /// <param name="B"></param>
        /// <param name="calrgbParameters"></param>
        /// <returns></returns>
        public static Color CieCalRGBtoRGB(double R, double G, double B, PDFColorSpaceCalRGBParameters calrgbParameters)
        {
            // If the desired parameters doesnt exist use default values
            if (calrgbParameters == null)
                return Color.FromArgb(255, (byte)(255 * R), (byte)(255 * G), (byte)(255 * B));

            double[] whitepoint = new double[] { calrgbParameters.Xw, calrgbParameters.Yw, calrgbParameters.Zw };

            // Each gain is used as an exponent on its input. With gains of 1 the inputs pass
            // through unchanged.
            double X = Math.Pow(R, calrgbParameters.Gr);
            double Y = Math.Pow(G, calrgbParameters.Gg);
            double Z = Math.Pow(B, calrgbParameters.Gb);

            // Output j sums Matrix[i][j] times input i, so each row of Matrix holds the weights of
            // one decoded input.
            double tmp1 = calrgbParameters.Matrix[0][0] * X + calrgbParameters.Matrix[1][0] * Y + calrgbParameters.Matrix[2][0] * Z;
            double tmp2 = calrgbParameters.Matrix[0][1] * X + calrgbParameters.Matrix[1][1] * Y + calrgbParameters.Matrix[2][1] * Z;
            double tmp3 = calrgbParameters.Matrix[0][2] * X + calrgbParameters.Matrix[1][2] * Y + calrgbParameters.Matrix[2][2] * Z;
            double[] result = new double[3] { tmp1, tmp2, tmp3 };
            double[] srgb = new double[3];
            srgb = ciexyzToSRGB(result);
            return Color.FromArgb(255, (byte)(srgb[0] * 255), (byte)(srgb[1] * 255), (byte)(srgb[2] * 255));
        }

        /// <summary>
        /// Interpolate from one range to another based on http://en.wikipedia.org/wiki/Interpolation
        /// </summary>
        /// <param name="x"></param>
        /// <param name="xmin"></param>
        /// <param name="xmax"></param>
        /// <param name="ymin"></param>
        /// <param name="ymax"></param>
        /// <returns></returns>
        private static double interpolate(double x, double xmin, double xmax, double ymin, double ymax)
        {
            // Maps x linearly from [xmin, xmax] onto [ymin, ymax]. For example, (5, 0, 10, 0, 100)
            // gives 50. When xmin equals xmax the division gives infinity or NaN.
            return ((ymax - ymin) / (xmax - xmin)) * (x - xmin) + ymin;
        }

        /// <summary>
        /// Convert CIEXYZ color space to sRGB. The algorithm based on http://en.wikipedia.org/wiki/SRGB
        /// </summary>
        /// <param name="xyz"></param>
        /// <returns></returns>
        private static double[] ciexyzToSRGB(double[] xyz)
        {
            double x = xyz[0];
            double y = xyz[1];
            double z = xyz[2];
            double r, g, b;
            // Linear sRGB from XYZ using the standard matrix. For example, X = Y = Z = 0.2176
            // gives r ≈ 0.262, g ≈ 0.206 and b ≈ 0.198.
            r = x * 3.2406 + y * -1.5372 + z * -0.4986;
            g = x * -0.9689 + y * 1.8758 + z * 0.0415;
            b = x * 0.0557 + y * -0.204 + z * 1.0570;
            // Clamping before encoding keeps negative values away from Math.Pow and keeps the
            // result within 0..1 for the callers' multiply by 255.
            r = Math.Min(1.0, Math.Max(0.0, r));
            g = Math.Min(1.0, Math.Max(0.0, g));
            b = Math.Min(1.0, Math.Max(0.0, b));
            // sRGB encoding: a linear segment near zero and a 1/2.4 power above it. Linear 1.0
            // stays 1.0, and 0.001 becomes 0.01292.
            r = r > 0.0031308 ? 1.055 * Math.Pow(r, 1 / 2.4) - 0.055 : 12.92 * r;
            g = g > 0.0031308 ? 1.055 * Math.Pow(g, 1 / 2.4) - 0.055 : 12.92 * g;
            b = b > 0.0031308 ? 1.055 * Math.Pow(b, 1 / 2.4) - 0.055 : 12.92 * b;
            return new double[3] { r, g, b };
        }

        /// <summary>
        /// Convert CIE L*a*b* color to RGB
        /// The algorithm based on http://www.brucelindbloom.com/index.html?Eqn_XYZ_to_Lab.html
        /// </summary>
        /// <param name="L"></param>
        /// <param name="A"></param>
        /// <param name="B"></param>
        /// <returns></returns>
        public static Color CieLABtoRGB(double L, double A, double B, PDFColorSpaceLabParameters labParameters)
        {
            // bring a,b values into right range
            if (A < labParameters.Amin)
                A = labParameters.Amin;
            if (A > labParameters.Amax)
                A = labParameters.Amax;

            if (B < labParameters.Bmin)
                B = labParameters.Bmin;
            if (B > labParameters.Bmax)
                B = labParameters.Bmax;

            // Inverts the L*a*b* definition. For example, L = 100 with a = b = 0 gives fx = fy =
            // fz = 1, so X = Y = Z = 1 before the white point is applied.
            double fy = (L + 16.0) / 116.0;
            double fx = fy + (A / 500.0);
            double fz = fy - (B / 200.0);

            // Below the threshold, the cube is replaced by the linear segment of the definition,
            // which keeps dark values continuous.
            double X = fx >= 0.2068965 ? fx * fx * fx : 0.128418549 * (fx - 0.13793103);
            double Y = fy >= 0.2068965 ? fy * fy * fy : 0.128418549 * (fy - 0.13793103);
            double Z = fz >= 0.2068965 ? fz * fz * fz : 0.128418549 * (fz - 0.13793103);

            // The default white point makes L = 100 with a = b = 0 into XYZ (0.96, 1.0, 0.82).
            X = X * labParameters.Xw;
            Y = Y * labParameters.Yw;
            Z = Z * labParameters.Zw;

            double r = X * 3.2406 + Y * -1.5372 + Z * -0.4986;
            double g = X * -0.9689 + Y * 1.8758 + Z * 0.0415;
            double b = X * 0.0557 + Y * -0.204 + Z * 1.057;

            // Here encoding runs before clamping. A negative linear value takes the 12.92 branch
            // and stays negative until the clamp below.
            r = r > 0.0031308 ? 1.055 * Math.Pow(r, 1 / 2.4) - 0.055 : 12.92 * r;
            g = g > 0.0031308 ? 1.055 * Math.Pow(g, 1 / 2.4) - 0.055 : 12.92 * g;
            b = b > 0.0031308 ? 1.055 * Math.Pow(b, 1 / 2.4) - 0.055 : 12.92 * b;

            // darken result within defined tolerance
            r *= 0.94;
            g *= 1.008;
            b *= 1.14587;

            // The clamp comes after the per-channel factors, so a channel raised above 1 by them
            // is capped at 255.
            r = Math.Min(1.0, Math.Max(0.0, r));
            g = Math.Min(1.0, Math.Max(0.0, g));
            b = Math.Min(1.0, Math.Max(0.0, b));

            return Color.FromArgb(255, (int)(r * 255), (int)(g * 255), (int)(b * 255));
        }

        /// <summary>
        /// Set the alpha level of the color. This is used to make the color transparent or opaque.
        /// </summary>
        /// <param name="alpha"></param>
        public void SetAlpha(double alpha)
        {
            // alpha value operates on nonStroking color only
            m_color = Color.FromArgb((byte)(255 * alpha), m_color);
        }

    }
}
