/*
 * Turns a PDF color-space description into a record of its kind and how many components make up
 * one color. The description can be a bare name, an alias looked up in the page resources'
 * ColorSpace dictionary, or an array whose first name picks the family. Calibrated and Lab arrays
 * have their parameter dictionaries parsed. Indexed arrays build a palette table from a stream or
 * a string. Separation and DeviceN arrays keep a base color space and a tint function, and
 * ICCBased is reduced to its Alternate or to a device kind chosen by N. A built instance can then
 * paint indexed pixel data into a 24-bit bitmap, or turn Separation and DeviceN tints into an RGB
 * Color through the base space.
 */
namespace RallaRen
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Globalization;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Holds one resolved color space: its kind, its components per color and, for derived kinds,
    /// the base space, tint function, colorant name, calibration parameters or palette they rely
    /// on.
    /// </summary>
    class PDFColorSpace
    {
        /// <summary>
        /// Returns the stored list itself, not a copy. It stays null unless Indexed parsing, a
        /// resource alias or the protected constructor set it. Each entry is one palette color: an
        /// ArrayList of int component values in the base space's order.
        /// </summary>
        public List<ArrayList> LookUPTable
        {
            get { return lookUpTable; }
        }

        /// <summary>
        /// Set for Indexed, Separation and DeviceN. Palette entries and tint-function outputs are
        /// expressed in this space.
        /// </summary>
        private PDFColorSpace m_baseColorSpace = null;

        private PDFColorSpaceCalGrayParameters m_calGrayParameters = null;
        private PDFColorSpaceLabParameters m_labParameters = null;
        private PDFColorSpaceCalRGBParameters m_calRGBParameters = null;
        /// <summary>
        /// Tint transform for Separation and DeviceN: maps tint values to components of
        /// m_baseColorSpace.
        /// </summary>
        private PDFFunction m_approxFunction = null;
        /// <summary>
        /// Colorant name of a Separation space; SeparationGetColor treats "None" and "All"
        /// specially, ignoring case.
        /// </summary>
        private string m_separationColorantName = null;

        public PDFColorSpaceCalRGBParameters calRGBParameters
        {
            get { return m_calRGBParameters; }
        }

        public PDFColorSpaceCalGrayParameters calGrayParameters
        {
            get { return m_calGrayParameters; }
        }

        private ColorSpaceValue m_colorSpace = ColorSpaceValue.Unknown;
        /// <summary>
        /// Starts at 1, but the PDFObject constructor resets it to 0, so an array of unsupported
        /// kind ends with zero components.
        /// </summary>
        private int m_colorComponentsCount = 1;

        public ColorSpaceValue Value
        {
            get { return m_colorSpace; }
            set { m_colorSpace = value; }
        }

        public int ColorComponentCount
        {
            get { return this.m_colorComponentsCount; }
        }

        /// <summary>
        /// When no Lab parameters were parsed, a fresh default object is built on every call, so
        /// callers never get null, but changes made to that object are not kept.
        /// </summary>
        public PDFColorSpaceLabParameters LabParameters
        {
            get
            {
                if (this.m_labParameters == null)
                    return new PDFColorSpaceLabParameters();
                return m_labParameters;
            }
        }

        public PDFColorSpace BaseColorSpace
        {
            get { return m_baseColorSpace; }
        }

        /// <summary>
        /// Gives plain DeviceGray with one component.
        /// </summary>
        public PDFColorSpace()
        {
            this.m_colorSpace = ColorSpaceValue.DeviceGray;
            this.m_colorComponentsCount = 1;
        }

        /// <summary>
        /// A leading slash is stripped, so "/DeviceRGB" and "DeviceRGB" both give DeviceRGB with 3
        /// components. Indexed, ICCBased and Pattern only record the kind, because a bare name
        /// carries no operands; their count stays at the field default of 1.
        /// </summary>
        public PDFColorSpace(string data, PDFResources resources, PDFDocument doc)
        {
            if (data.StartsWith("/"))
                data = data.Remove(0, 1).Trim();
            switch (data)
            {
                case "DeviceGray":
                    this.m_colorSpace = ColorSpaceValue.DeviceGray;
                    this.m_colorComponentsCount = 1;
                    break;
                case "DeviceRGB":
                    this.m_colorSpace = ColorSpaceValue.DeviceRGB;
                    this.m_colorComponentsCount = 3;
                    break;
                case "DeviceCMYK":
                    this.m_colorSpace = ColorSpaceValue.DeviceCMYK;
                    this.m_colorComponentsCount = 4;
                    break;
                case "Indexed":
                    this.m_colorSpace = ColorSpaceValue.Indexed;
                    break;
                case "ICCBased":
                    this.m_colorSpace = ColorSpaceValue.ICCBased;
                    break;
                case "Pattern":
                    this.m_colorSpace = ColorSpaceValue.Pattern;
                    break;
                default:
                    // Any other name is treated as an alias in the page resources. If that lookup
                    // fails, the kind stays Unknown and nothing is reported from here.
                    GetColorSpaceFromResources(data, resources, doc);
                    break;
            }
        }

        /// <summary>
        /// Only the three device kinds set a count here; any other kind keeps the field default of
        /// 1.
        /// </summary>
        public PDFColorSpace(ColorSpaceValue value)
        {
            this.m_colorSpace = value;
            switch (m_colorSpace)
            {
                case ColorSpaceValue.DeviceGray:
                    this.m_colorComponentsCount = 1;
                    break;
                case ColorSpaceValue.DeviceRGB:
                    this.m_colorComponentsCount = 3;
                    break;
                case ColorSpaceValue.DeviceCMYK:
                    this.m_colorComponentsCount = 4;
                    break;
            }
        }

        /// <summary>
        /// The main parser. A null object gives DeviceGray. A reference is resolved first, then
        /// names and arrays are handled separately; any other object type leaves the kind Unknown
        /// with 0 components.
        /// </summary>
        public PDFColorSpace(PDFObject colorSpaceObj, PDFDocument document, PDFResources pageResources)
        {
            // Counting from 0 means a family this parser does not recognise, or a non-name first
            // element, leaves 0 components.
            this.m_colorComponentsCount = 0;
            if (colorSpaceObj == null)
            {
                this.m_colorSpace = ColorSpaceValue.DeviceGray;
                this.m_colorComponentsCount = 1;
                return;
            }
            if (colorSpaceObj != null && colorSpaceObj.ObjType == PDFObject.ObjectType.IndirectReference)
            {
                colorSpaceObj = document.GetPdfObject(colorSpaceObj);
            }
            if (colorSpaceObj != null && colorSpaceObj.ObjType == PDFObject.ObjectType.Name)
            {
                GetColorSpaceFromName(document, pageResources, colorSpaceObj);
                return;
            }

            if (colorSpaceObj != null && colorSpaceObj.ObjType == PDFObject.ObjectType.Array)
            {
                string colorSpaceType = String.Empty;
                // The first array element names the family; the remaining elements are that
                // family's operands, passed whole to the matching parser.
                PDFObject type = ((ArrayObject)colorSpaceObj)[0];
                if (type.ObjType == PDFObject.ObjectType.Name)
                {
                    colorSpaceType = ((NameObject)type).Val;
                    if (((NameObject)type).Val == "Indexed")
                    {
                        m_colorSpace = ColorSpaceValue.Indexed;
                        // The component count for Indexed is taken from its base space inside the
                        // parser.
                        ParseIndexedColorSpace(document, pageResources, (ArrayObject)colorSpaceObj);
                    }
                    else if (((NameObject)type).Val == "DeviceRGB")
                    {
                        m_colorComponentsCount = 3;
                        m_colorSpace = ColorSpaceValue.DeviceRGB;
                        return;
                    }
                    else if (((NameObject)type).Val == "CalRGB")
                    {
                        m_colorComponentsCount = 3;
                        this.m_colorSpace = ColorSpaceValue.CalRGB;
                        ParseCalRGBParameters(document, (ArrayObject)colorSpaceObj);
                        return;
                    }
                    else if (((NameObject)type).Val == "DeviceGray")
                    {
                        m_colorComponentsCount = 1;
                        m_colorSpace = ColorSpaceValue.DeviceGray;
                        return;
                    }
                    else if (((NameObject)type).Val == "CalGray")
                    {
                        m_colorComponentsCount = 1;
                        this.m_colorSpace = ColorSpaceValue.CalGray;
                        ParseCalGrayParameters(document, (ArrayObject)colorSpaceObj);
                        return;
                    }
                    else if (((NameObject)type).Val == "DeviceCMYK")
                    {
                        m_colorComponentsCount = 4;
                        m_colorSpace = ColorSpaceValue.DeviceCMYK;
                    }
                    else if (((NameObject)type).Val == "Lab")
                    {
                        m_colorComponentsCount = 3;
                        this.m_colorSpace = ColorSpaceValue.Lab;
                        ParseLabParameters(document, (ArrayObject)colorSpaceObj);
                    }
                    else if (((NameObject)type).Val == "ICCBased")
                    {
                        // ICCBased sets both kind and count itself, from the Alternate entry or
                        // from N. If neither is usable, the kind stays Unknown.
                        ParseICCBasedColorSpace(document, pageResources, (ArrayObject)colorSpaceObj);
                    }
                    else
                        if (((NameObject)type).Val == "Separation")
                        {
                            // A Separation color is always a single tint, whatever the base
                            // space's count.
                            this.m_colorComponentsCount = 1;
                            this.m_colorSpace = ColorSpaceValue.Separation;
                            ParseSeparationParameters(document, pageResources, (ArrayObject)colorSpaceObj);
                        }
                        else
                            if (((NameObject)type).Val == "DeviceN")
                            {
                                // The DeviceN count is the number of colorant names and is set by
                                // the parser.
                                this.m_colorSpace = ColorSpaceValue.DeviceN;
                                ParseDeviceNParameters(document, pageResources, (ArrayObject)colorSpaceObj);
                            }
                            else
                            {
                                ErrorHandler.ReportError(new NotSupportedException(string.Format("Color space '{0}' not supported. Image cannot be processed.", colorSpaceType)));
                            }
                }
                else
                {
                    ErrorHandler.ReportError(new NotSupportedException("Cannot detect color space information. Image cannot be processed."));
                }
            }
        }

        /// <summary>
        /// Expects [/DeviceN names alternate tintTransform ...]. For example, [/DeviceN [/Cyan
        /// /Spot] /DeviceCMYK fn] gives 2 components with a DeviceCMYK base. If the function cannot
        /// be built, a substitute from GetDeviceNFallbackFunction is stored, so DeviceNGetColor
        /// still has something to evaluate.
        /// </summary>
        private void ParseDeviceNParameters(PDFDocument pdfDocument, PDFResources pageResources, ArrayObject colorspaceArrayObj)
        {
            m_colorComponentsCount = ((ArrayObject)colorspaceArrayObj[1]).Count;
            // The base is parsed recursively with the same resources, so it may itself be a
            // resource alias or an array form.
            m_baseColorSpace = new PDFColorSpace(colorspaceArrayObj[2], pdfDocument, pageResources);
            try
            {
                m_approxFunction = PDFFunction.Create(colorspaceArrayObj[3], pdfDocument);
            }
            catch (Exception)
            {
                Logger.Warn("DeviceN function not supported. Painting grayscale.");
                m_approxFunction = PDFFunction.GetDeviceNFallbackFunction(colorspaceArrayObj[3], pdfDocument);
            }
        }

        /// <summary>
        /// Expects [/Separation colorantName alternate tintTransform]. Either kind of function
        /// failure is only logged differently, and a substitute function is stored in both cases.
        /// </summary>
        private void ParseSeparationParameters(PDFDocument pdfDocument, PDFResources pageResources, ArrayObject separationParameters)
        {
            m_separationColorantName = ((NameObject)separationParameters[1]).Val;
            m_baseColorSpace = new PDFColorSpace(separationParameters[2], pdfDocument, pageResources);
            try
            {
                m_approxFunction = PDFFunction.Create(separationParameters[3], pdfDocument);
            }
            catch (Exception e)
            {
                if (e.GetType() == typeof(NotImplementedException))
                    Logger.Warn("Separation function not supported. Painting grayscale..");
                else
                    Logger.Warn("Error parsing the Separation function. Painting grayscale..");
                m_approxFunction = PDFFunction.GetDeviceNFallbackFunction(separationParameters[3], pdfDocument);
            }
        }

        /// <summary>
        /// WhitePoint is required. BlackPoint and Gamma are optional and keep the parameter
        /// object's defaults when absent. An exception part-way through is reported, and the partly
        /// filled object is still stored.
        /// </summary>
        private void ParseCalGrayParameters(PDFDocument document, ArrayObject arrayObject)
        {
            PDFColorSpaceCalGrayParameters p = new PDFColorSpaceCalGrayParameters();
            try
            {
                DictionaryObject dict = (DictionaryObject)arrayObject[1];

                ArrayObject arr = (ArrayObject)dict.GetValue("WhitePoint");

                p.Xw = ((NumericObject)arr[0]).Val;
                p.Yw = ((NumericObject)arr[1]).Val;
                p.Zw = ((NumericObject)arr[2]).Val;

                // The white point must have Y exactly 1 and positive X and Z. Otherwise the method
                // returns before storing anything, and m_calGrayParameters stays null.
                if (p.Yw != 1.0 || p.Xw <= 0.0 || p.Zw <= 0.0)
                {
                    Logger.Error("Cal rgb parameters incorrect");
                    return;
                }

                arr = (ArrayObject)dict.GetValue("BlackPoint");
                if (arr != null)
                {
                    p.Xb = ((NumericObject)arr[0]).Val;
                    p.Yb = ((NumericObject)arr[1]).Val;
                    p.Zb = ((NumericObject)arr[2]).Val;
                }

                // For CalGray, Gamma is a single number; a Gamma of any other object type is
                // ignored.
                PDFObject obj = dict.GetValue("Gamma");
                if (obj != null && obj.ObjType == PDFObject.ObjectType.Numeric)
                {
                    p.gamma = ((NumericObject)obj).Val;
                }
            }
            catch (Exception e)
            {
                ErrorHandler.ReportError(new InvalidDataException("Image CalGray colorspace contains invalid parameters", e));
            }
            m_calGrayParameters = p;
        }


        /// <summary>
        /// Works like the CalGray parser, except that Gamma is three numbers (red, green, blue) and
        /// Matrix is nine numbers. An invalid white point again leaves the parameters null, while a
        /// mid-parse exception still stores the partial object.
        /// </summary>
        private void ParseCalRGBParameters(PDFDocument document, ArrayObject arrayObject)
        {
            PDFColorSpaceCalRGBParameters p = new PDFColorSpaceCalRGBParameters();
            try
            {
                DictionaryObject dict = (DictionaryObject)arrayObject[1];

                ArrayObject arr = (ArrayObject)dict.GetValue("WhitePoint");

                p.Xw = ((NumericObject)arr[0]).Val;
                p.Yw = ((NumericObject)arr[1]).Val;
                p.Zw = ((NumericObject)arr[2]).Val;

                if (p.Yw != 1.0 || p.Xw <= 0.0 || p.Zw <= 0.0)
                {
                    Logger.Error("Cal rgb parameters incorrect");
                    return;
                }

                arr = (ArrayObject)dict.GetValue("BlackPoint");
                if (arr != null)
                {
                    p.Xb = ((NumericObject)arr[0]).Val;
                    p.Yb = ((NumericObject)arr[1]).Val;
                    p.Zb = ((NumericObject)arr[2]).Val;
                }

                arr = (ArrayObject)dict.GetValue("Gamma");
                if (arr != null)
                {
                    p.Gr = ((NumericObject)arr[0]).Val;
                    p.Gg = ((NumericObject)arr[1]).Val;
                    p.Gb = ((NumericObject)arr[2]).Val;
                }

                arr = (ArrayObject)dict.GetValue("Matrix");
                if (arr != null)
                {
                    for (int i = 0; i < 3; i++)
                        for (int j = 0; j < 3; j++)
                        {
                            // Row-major fill: element i*3+j goes to Matrix[i][j]. For example,
                            // element 5 lands in Matrix[1][2].
                            p.Matrix[i][j] = ((NumericObject)arr[i * 3 + j]).Val;
                        }
                }
            }
            catch (Exception e)
            {
                ErrorHandler.ReportError(new InvalidDataException("Image CalRGB colorspace contains invalid parameters", e));
            }
            m_calRGBParameters = p;
        }

        /// <summary>
        /// Unlike the calibrated parsers, the white point is not range-checked here. Range values
        /// are truncated toward zero into int, so -128.5 becomes -128. The object is stored even
        /// when parsing throws part-way.
        /// </summary>
        private void ParseLabParameters(PDFDocument document, ArrayObject arrayObject)
        {
            PDFColorSpaceLabParameters p = new PDFColorSpaceLabParameters();
            try
            {
                DictionaryObject dict = (DictionaryObject)arrayObject[1];

                ArrayObject arr = (ArrayObject)dict.GetValue("WhitePoint");

                p.Xw = ((NumericObject)arr[0]).Val;
                p.Yw = ((NumericObject)arr[1]).Val;
                p.Zw = ((NumericObject)arr[2]).Val;
                arr = (ArrayObject)dict.GetValue("BlackPoint");
                if (arr != null)
                {
                    p.Xb = ((NumericObject)arr[0]).Val;
                    p.Yb = ((NumericObject)arr[1]).Val;
                    p.Zb = ((NumericObject)arr[2]).Val;
                }

                arr = (ArrayObject)dict.GetValue("Range");
                if (arr != null)
                {
                    p.Amin = (int)((NumericObject)arr[0]).Val;
                    p.Amax = (int)((NumericObject)arr[1]).Val;
                    p.Bmin = (int)((NumericObject)arr[2]).Val;
                    p.Bmax = (int)((NumericObject)arr[3]).Val;
                }
            }
            catch
            {
                ErrorHandler.ReportError(new InvalidDataException("Image Lab colorspace contains invalid parameters"));
            }
            m_labParameters = p;
        }

        /// <summary>
        /// Accepts full device names and the short forms listed below. A bare CalRGB or CalGray
        /// name sets only the kind, with no parameters. Every other name is looked up as a resource
        /// alias.
        /// </summary>
        private void GetColorSpaceFromName(PDFDocument document, PDFResources pageResources, PDFObject colorSpaceObj)
        {
            string csName = ((NameObject)colorSpaceObj).Val;
            if (csName == "DeviceRGB" || csName == "RGB")
            {
                m_colorSpace = ColorSpaceValue.DeviceRGB;
                this.m_colorComponentsCount = 3;
            }
            else if (csName == "DeviceGray" || csName == "G")
            {
                m_colorComponentsCount = 1;
                m_colorSpace = ColorSpaceValue.DeviceGray;
            }
            else if (csName == "DeviceCMYK" || csName == "K" || csName == "k")
            {
                m_colorComponentsCount = 4;
                m_colorSpace = ColorSpaceValue.DeviceCMYK;
            }
            else if (csName == "CalRGB")
            {
                m_colorComponentsCount = 3;
                this.m_colorSpace = ColorSpaceValue.CalRGB;
            }
            else if (csName == "CalGray")
            {
                m_colorComponentsCount = 1;
                this.m_colorSpace = ColorSpaceValue.CalGray;
            }
            else
            {
                //check the color space in resources
                if (!GetColorSpaceFromResources(csName, pageResources, document))
                {
                    // Reported only when the resource lookup also fails.
                    ErrorHandler.ReportError(new NotSupportedException("Color space '" + csName + "' not supported. Image cannot be processed."));
                }
            }
        }

        /// <summary>
        /// Palette built for Indexed spaces; see LookUPTable for its layout.
        /// </summary>
        private List<System.Collections.ArrayList> lookUpTable;


        /// <summary>
        /// Used by Clone. The outer list is copied, but the inner ArrayList entries are shared with
        /// the source.
        /// </summary>
        protected PDFColorSpace(ColorSpaceValue _colorSpaceValue, Int32 _colorComponentCount, List<System.Collections.ArrayList> _lookUpTable)
        {
            this.m_colorSpace = _colorSpaceValue;
            this.m_colorComponentsCount = _colorComponentCount;
            if (_lookUpTable != null)
                lookUpTable = new List<System.Collections.ArrayList>(_lookUpTable);
        }

        /// <summary>
        /// Parse the ICC Based color space object
        /// </summary>
        public void ParseICCBasedColorSpace(PDFDocument doc, PDFResources pageResources, ArrayObject colorSpaceObject)
        {
            // With no ICC stream operand, the kind becomes DeviceGray while the component count is
            // left as it was.
            if (colorSpaceObject.Count < 2)
            {
                this.m_colorSpace = ColorSpaceValue.DeviceGray;
                return;
            }
            /// ICCBased object is second element
            PDFObject iccStream = doc.GetPdfObject(colorSpaceObject[1]);

            if (iccStream.ObjType == PDFObject.ObjectType.Stream)
            {
                /// Alternate color space is in the dictionary
                PDFObject alternateCs = ((StreamObject)iccStream).StreamDictionary.GetValue("Alternate");
                if (alternateCs != null)
                {
                    /// Make a new object using the alternate color space
                    PDFColorSpace cs = new PDFColorSpace(alternateCs, doc, pageResources);
                    // Only the alternate's kind and count are copied. Its calibration parameters,
                    // palette and base space are not kept here.
                    this.m_colorSpace = cs.Value;
                    this.m_colorComponentsCount = cs.GetComponentCount();
                    return;
                }
                else
                {
                    PDFObject noOfCsObj = ((StreamObject)iccStream).StreamDictionary.GetValue("N");
                    if (noOfCsObj != null && noOfCsObj.ObjType == PDFObject.ObjectType.Numeric)
                    {
                        // Only N values of 1, 3 and 4 map to a device kind. Any other value leaves
                        // the kind and count unchanged.
                        switch ((int)((NumericObject)noOfCsObj).Val)
                        {
                            case 1:
                                /// 1 means it's an grey iccProfile
                                this.m_colorSpace = ColorSpaceValue.DeviceGray;
                                this.m_colorComponentsCount = 1;
                                break;
                            case 3:
                                this.m_colorSpace = ColorSpaceValue.DeviceRGB;
                                this.m_colorComponentsCount = 3;
                                break;
                            case 4:
                                this.m_colorSpace = ColorSpaceValue.DeviceCMYK;
                                this.m_colorComponentsCount = 4;
                                break;
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Parse the Indexed color space object
        /// </summary>
        public void ParseIndexedColorSpace(PDFDocument doc, PDFResources pageResources, ArrayObject colorSpaceObject)
        {
            ///array should have 4 elements
            if (colorSpaceObject.Count != 4)
            {
                return;
            }
            // The table is created before the base space is checked, so a well-formed four-element
            // array yields an empty list, not null, even when a later step gives up.
            lookUpTable = new List<ArrayList>();
            ///second element is the base color space
            m_baseColorSpace = new PDFColorSpace(colorSpaceObject[1], doc, pageResources);
            // An Unknown base ends parsing, leaving the table empty.
            if (m_baseColorSpace.Value == ColorSpaceValue.Unknown)
            {
                return;
            }
            // The count is the base's count. For example, Indexed over DeviceRGB gives 3, which is
            // the size of each palette entry, not of a pixel index.
            m_colorComponentsCount = m_baseColorSpace.m_colorComponentsCount;
            // hival is the highest valid index. It stays 0, meaning one entry, when the operand is
            // not numeric.
            int hival = 0;
            if (colorSpaceObject[2].ObjType == PDFObject.ObjectType.Numeric)
            {
                hival = (int)((NumericObject)colorSpaceObject[2]).Val;
            }

            // A table given by reference is resolved, and if it is a stream it is decompressed
            // before being split.
            if (colorSpaceObject[3].ObjType == PDFObject.ObjectType.IndirectReference)
            {
                /// Color Table can be a stream
                PDFObject colorTable = doc.GetPdfObject(colorSpaceObject[3]);
                if (colorTable.ObjType == PDFObject.ObjectType.Stream)
                {
                    StreamObject streamPointer = (StreamObject)colorTable;
                    int streamLength = doc.GetStreamLength(streamPointer);
                    /// decompress the indexed color table
                    byte[] b = PDFDecompressor.DecompressObject(streamPointer, streamLength);
                    int componentCount = m_baseColorSpace.GetComponentCount();

                    // The data must hold componentCount*(hival+1) values. For example, RGB with
                    // hival 255 needs 768 bytes. The long arithmetic keeps a huge hival from
                    // overflowing int.
                    if (componentCount <= 0 || hival < 0 || b.Length < ((long)componentCount * ((long)hival + 1)))
                    {
                        Logger.Debug("Invalid color Table for indexed color space");
                        return;
                    }

                    // All bytes are cut into consecutive groups, not just hival+1 of them.
                    // Leftover bytes form a short last entry; for example, 7 bytes with 3
                    // components give entries of 3, 3 and 1 values.
                    int i = 0;
                    while (i < b.Length)
                    {
                        ArrayList a = new ArrayList(componentCount);
                        for (int j = 0; j < componentCount; j++)
                        {
                            if (i + j < b.Length)
                                a.Add((int)b[i + j]);
                        }
                        lookUpTable.Add(a);
                        i = i + componentCount;
                    }
                    return;
                }
            }
            else if (colorSpaceObject[3].ObjType == PDFObject.ObjectType.String)
            {
                /// The color table can also be in the form of a hex string
                StringObject sObject = (StringObject)colorSpaceObject[3];
                int componentCount = m_baseColorSpace.GetComponentCount();

                // The same size rule is applied to the string's character count.
                if (componentCount <= 0 || hival < 0 || sObject.value.Length < ((long)componentCount * ((long)hival + 1)))
                {
                    Logger.Debug("Invalid color Table for indexed color space");
                    return;
                }

                int i = 0;
                while (i <= sObject.value.Length - 1)
                {
                    ArrayList a = new ArrayList(componentCount);
                    // Characters per component equals the total length divided by
                    // (hival+1)*componentCount. For example, hival 1 over RGB with 6 characters
                    // gives 1 character each, and 12 characters gives 2 characters each, read as
                    // hex so "FF" is 255.
                    int length = sObject.value.Length / ((hival + 1) * componentCount);
                    for (int j = 0; j < componentCount; j++)
                    {
                        // If the next slice would run past the end, i moves to the end so the
                        // loop stops after this entry.
                        if (i + length <= sObject.value.Length)
                        {
                            // A one-character slice uses the character code itself as the
                            // component value.
                            if (length == 1)
                                a.Add((int)(sObject.value[i]));
                            else
                                a.Add(int.Parse(sObject.value.Substring(i, length), NumberStyles.HexNumber));

                            i = i + length;
                        }
                        else
                            i = sObject.value.Length;
                    }
                    // The entry is added even if the string ran out part-way, so the last entry
                    // can be short.
                    lookUpTable.Add(a);
                }
            }
        }

        /// <summary>
        /// Get the color component count
        /// </summary>
        public int GetComponentCount()
        {
            return this.m_colorComponentsCount;
        }

        /// <summary>
        /// Gets the image for indexed color spaces
        /// </summary>
        public Bitmap GetIndexedColorSpaceImage24(byte[] imageBytes, int width, int height, int bitsPerComponent)
        {
            MemoryStream imageBytesStream = new MemoryStream(imageBytes);

            var bitmapFormat = PixelFormat.Format24bppRgb;

            Bitmap bitmap = new Bitmap(width, height, bitmapFormat);

            Rectangle bitmapRectangle = new Rectangle(0, 0, width, height);

            // This first lock is used only to learn the stride, because 24-bit rows are padded to
            // a multiple of 4 bytes. For example, width 5 needs 15 bytes but has a stride of 16.
            BitmapData bmpData = bitmap.LockBits(bitmapRectangle, ImageLockMode.ReadOnly, bitmapFormat);

            int bitmapBytesStride = bmpData.Stride;

            bitmap.UnlockBits(bmpData);

            // The buffer starts zeroed, so any pixel that is never written stays black.
            byte[] bitmapBytes = new byte[bitmapBytesStride * height];

            for (int i = 0; i < height; i++)
            {
                StringBuilder byteSB = null;
                int[] intArray = null;
                if (bitsPerComponent == 8)
                {
                    intArray = new int[width];
                    for (int idx = 0; idx < width; idx++)
                    {
                        int read = imageBytesStream.ReadByte();
                        intArray[idx] = read == -1 ? 0 : read;
                    }
                }
                else
                {
                    byteSB = new StringBuilder();
                    // Reads ceil(width*bpc/8) bytes per row into a bit string. For example, width
                    // 3 at 4 bits reads 2 bytes, giving 16 bits, of which the last 4 are padding.
                    for (int j = 0; j < (width * bitsPerComponent); j += 8)
                    {
                        int read = imageBytesStream.ReadByte();
                        if (read == -1) read = 0;
                        // Convert.ToString drops leading zeros, so the loop below pads to 8 bits.
                        // For example, 5 becomes "101" and then "00000101".
                        string newIdx = Convert.ToString(read, 2);
                        for (int idx = newIdx.Length; idx != 8; idx++)
                        {
                            byteSB.Append('0');
                        }
                        byteSB.Append(newIdx);
                    }
                }

                for (int j = 0; j < width; j++)
                {
                    int numBits = bitsPerComponent;
                    int bitPos = j * numBits;

                    int pixel;
                    if (bitsPerComponent == 8)
                    {
                        pixel = intArray[j];
                    }
                    else
                    {
                        // Takes this pixel's bits from the row string. For example, at 4 bits per
                        // component, pixel 1 uses bits 4 to 7.
                        pixel = Convert.ToInt32(byteSB.ToString(bitPos, numBits), 2);
                    }

                    // An index past the end of the table is skipped, and that pixel stays black.
                    if (pixel < lookUpTable.Count)
                    {
                        ArrayList arrColor = lookUpTable[pixel];
                        Color color = Color.Empty;

                        // Only 1- and 3-value entries are mapped. Any other size leaves
                        // Color.Empty, whose channels are all 0, so a CMYK palette paints black.
                        switch (arrColor.Count)
                        {
                            case 1:
                                color = Color.FromArgb((int)arrColor[0], (int)arrColor[0], (int)arrColor[0]);
                                break;
                            case 3:
                                color = Color.FromArgb((int)arrColor[0], (int)arrColor[1], (int)arrColor[2]);
                                break;
                        }

                        // 24bpp memory stores blue, green, red in that order.
                        bitmapBytes[bmpData.Stride * i + (j * 3)] = color.B;
                        bitmapBytes[(bmpData.Stride * i + (j * 3) + 1)] = color.G;
                        bitmapBytes[(bmpData.Stride * i + (j * 3) + 2)] = color.R;
                    }
                }
            }

            // A second lock copies the whole buffer, padding included, into the bitmap.
            bmpData = bitmap.LockBits(bitmapRectangle, ImageLockMode.WriteOnly, bitmapFormat);
            Marshal.Copy(bitmapBytes, 0, bmpData.Scan0, bitmapBytes.Length);
            bitmap.UnlockBits(bmpData);
            return bitmap;
        }

        /// <summary>
        /// Creates a copy of the current color space
        /// </summary>
        public PDFColorSpace Clone()
        {
            // The tint function and the palette entries are shared with this instance, while the
            // base space is cloned recursively. CalGray, CalRGB and Lab parameters are not copied,
            // so they are null in the clone.
            PDFColorSpace retColorSpace = new PDFColorSpace(this.m_colorSpace, this.m_colorComponentsCount, this.lookUpTable);
            retColorSpace.m_approxFunction = this.m_approxFunction;
            retColorSpace.m_separationColorantName = this.m_separationColorantName;
            if (this.m_baseColorSpace != null)
            {
                retColorSpace.m_baseColorSpace = this.m_baseColorSpace.Clone();
            }
            return retColorSpace;
        }

        /// <summary>
        /// Throws for any kind other than DeviceN. All tints go through the tint function, and its
        /// outputs are converted by base kind. Device values are scaled by 255 and truncated, so
        /// 0.5 becomes 127. A Lab base, or any other unlisted base, gives black. Any exception
        /// during evaluation is logged and returns Color.Empty.
        /// </summary>
        public Color DeviceNGetColor(Double[] tintValues)
        {
            if (this.m_colorSpace != ColorSpaceValue.DeviceN)
                throw new Exception("Not a DeviceN colorspace!");
            try
            {
                Double[] alternateColorSpaceValue = m_approxFunction.GetFunctionValue(tintValues);
                switch (this.m_baseColorSpace.Value)
                {
                    case ColorSpaceValue.CalGray:
                        return PDFColor.CalGraytoRGB(alternateColorSpaceValue[0], m_baseColorSpace.calGrayParameters);
                    case ColorSpaceValue.DeviceGray:
                        return Color.FromArgb((Int32)(255 * alternateColorSpaceValue[0]), (Int32)(255 * alternateColorSpaceValue[0]), (Int32)(255 * alternateColorSpaceValue[0]));
                    case ColorSpaceValue.CalRGB:
                        return PDFColor.CieCalRGBtoRGB(alternateColorSpaceValue[0], alternateColorSpaceValue[1], alternateColorSpaceValue[2], m_baseColorSpace.calRGBParameters);
                    case ColorSpaceValue.DeviceRGB:
                        return Color.FromArgb((Int32)(255 * alternateColorSpaceValue[0]), (Int32)(255 * alternateColorSpaceValue[1]), (Int32)(255 * alternateColorSpaceValue[2]));
                    case ColorSpaceValue.DeviceCMYK:
                        return PDFColor.ConvertFromCMYKtoRGB(alternateColorSpaceValue[0], alternateColorSpaceValue[1], alternateColorSpaceValue[2], alternateColorSpaceValue[3]);
                    default: // not supported or requires conversions
                        return Color.Black;
                }
            }
            catch (Exception)
            {
                Logger.Warn("Error getting devicen color");
                return Color.Empty;
            }
        }

        /// <summary>
        /// Throws for any kind other than Separation. "None" returns Color.Empty. "All" returns an
        /// inverted gray: tint 1 gives 0 (black), and tint 0.25 gives 255 - 63.75, truncated to
        /// 191. Unlike DeviceNGetColor, this method does not catch exceptions from the function or
        /// the conversion; they reach the caller.
        /// </summary>
        public Color SeparationGetColor(Double tintValue)
        {
            if (this.m_colorSpace != ColorSpaceValue.Separation)
                throw new Exception("Not a Separation colorspace!");

            if (this.m_separationColorantName.Equals("None", StringComparison.InvariantCultureIgnoreCase))
                return Color.Empty;
            if (this.m_separationColorantName.Equals("All", StringComparison.InvariantCultureIgnoreCase))
                return Color.FromArgb((Int32)(255 - (tintValue * 255)), (Int32)(255 - (tintValue * 255)), (Int32)(255 - (tintValue * 255)));

            Double[] alternateColorSpaceValue = m_approxFunction.GetFunctionValue(tintValue);

            switch (this.m_baseColorSpace.Value)
            {
                case ColorSpaceValue.CalGray:
                    return PDFColor.CalGraytoRGB(alternateColorSpaceValue[0], m_baseColorSpace.calGrayParameters);
                case ColorSpaceValue.DeviceGray:
                    return Color.FromArgb((Int32)(255 * alternateColorSpaceValue[0]), (Int32)(255 * alternateColorSpaceValue[0]), (Int32)(255 * alternateColorSpaceValue[0]));
                case ColorSpaceValue.CalRGB:
                    return PDFColor.CieCalRGBtoRGB(alternateColorSpaceValue[0], alternateColorSpaceValue[1], alternateColorSpaceValue[2], m_baseColorSpace.calRGBParameters);
                case ColorSpaceValue.DeviceRGB:
                    return Color.FromArgb((Int32)(255 * alternateColorSpaceValue[0]), (Int32)(255 * alternateColorSpaceValue[1]), (Int32)(255 * alternateColorSpaceValue[2]));
                case ColorSpaceValue.DeviceCMYK:
                    return PDFColor.ConvertFromCMYKtoRGB(alternateColorSpaceValue[0], alternateColorSpaceValue[1], alternateColorSpaceValue[2], alternateColorSpaceValue[3]);
                case ColorSpaceValue.Lab:
                    return PDFColor.CieLABtoRGB(alternateColorSpaceValue[0], alternateColorSpaceValue[1], alternateColorSpaceValue[2], m_baseColorSpace.LabParameters);
                default: // not supported or requires conversions
                    return Color.Black;
            }
        }

        /// <summary>
        /// Finds the alias in the resources' ColorSpace dictionary, resolves a reference, and
        /// parses the result recursively. Every piece of state is then copied over, so the alias
        /// behaves exactly like the space it names. Any exception during lookup or parsing is
        /// swallowed and the method returns false.
        /// </summary>
        bool GetColorSpaceFromResources(string csAlias, PDFResources pageResources, PDFDocument doc)
        {
            try
            {
                PDFObject objColorSpace = pageResources.GetResource("ColorSpace").GetValue(csAlias.Trim());
                if (objColorSpace is IndirectRef)
                {
                    objColorSpace = doc.GetPdfObject(objColorSpace);
                }
                PDFColorSpace cs = new PDFColorSpace(objColorSpace, doc, pageResources);
                this.m_colorSpace = cs.m_colorSpace;
                this.m_colorComponentsCount = cs.m_colorComponentsCount;
                this.m_baseColorSpace = cs.m_baseColorSpace;
                this.m_approxFunction = cs.m_approxFunction;
                this.m_separationColorantName = cs.m_separationColorantName;
                this.m_labParameters = cs.m_labParameters;
                this.m_calRGBParameters = cs.m_calRGBParameters;
                this.m_calGrayParameters = cs.m_calGrayParameters;
                this.lookUpTable = cs.lookUpTable;
                return true;
            }
            catch { }
            return false;
        }
    }
}
