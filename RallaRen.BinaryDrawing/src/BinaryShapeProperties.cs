/*
 * Collects the drawing properties of one binary shape by walking every ShapeProperty in the given
 * ShapeProperties records, in list order. Each known property id is translated into fields of the
 * fill, stroke, geometry and text-margin holder objects, plus a few flags. Both constructors
 * funnel into ExtractProperties, and the container constructor leaves everything at its initial
 * value when the container is null. Later records overwrite scalar values, but the fill and line
 * style booleans keep only the first occurrence, and fill colors accumulate as text. Shape classes
 * such as BinaryShapeGroup read the results through the getters after construction.
 */
using RallaRen.VML;
using DocumentFormat.OpenXml;
using System.Collections.Generic;
using System.Text;

namespace RallaRen
{
    /// <summary>
    /// Class to extract the properties of a binary shape
    /// </summary>
    public class BinaryShapeProperties
    {
        #region Vertical alignment info class
        ///<summary>
        /// Vertical align of text
        ///</summary>
        public enum VerticalTextAlign
        {
            /// <summary>
            /// Align top
            /// </summary>
            Top = 0,
            /// <summary>
            /// Align center
            /// </summary>
            Center = 1,
            /// <summary>
            /// Align bottom
            /// </summary>
            Bottom = 2
        }
        #endregion

        private VerticalTextAlign m_verticalTextAlign;
        /// <summary>
        /// The holder objects are created with the instance, so the getters return non-null objects
        /// with default values even when the container is null or a property never appears.
        /// </summary>
        private TextMargin m_margin = new TextMargin();
        private ShapeFillInfo m_fillInfo = new ShapeFillInfo();
        private ShapeStrokeInfo m_strokeInfo = new ShapeStrokeInfo();
        private GeometryInfo m_geometryInfo = new GeometryInfo();
        /// <summary>
        /// True if fillstyle properties are already extracted,only from FillStyleBooleanProperties.
        /// </summary>
        private bool m_fillExtractDone = false;
        /// <summary>
        /// True if strokestyle properties are already extracted,only from StrokeStyleBooleanProperties.
        /// </summary>
        private bool m_strokeExtractDone = false;
        /// <summary>
        /// The hyperlink object
        /// </summary>
        private HyperlinkObject m_hyperlinkObject;
        /// <summary>
        /// True to wrap text
        /// </summary>
        protected bool m_wrapText = true;
        /// <summary>
        /// True if Metro blob parts are present
        /// </summary>
        protected bool m_hasMetroBlob = false;
        /// <summary>
        /// The master shape..Primarily used in Powerpoint
        /// </summary>
        private uint m_masterShape;

        /// <summary>
        /// Null unless a pHyperlink property is present.
        /// </summary>
        internal HyperlinkObject HyperlinkObject
        {
            get
            {
                return m_hyperlinkObject;
            }
        }

        /// <summary>
        /// Gets the text margin.
        /// </summary>
        public TextMargin TextMargin
        {
            get
            {
                return m_margin;
            }
        }

        /// <summary>
        /// Gets the text align
        /// </summary>
        public VerticalTextAlign TextAlign
        {
            // Defaults to Top, the enum's zero value, when no anchorText property is present.
            get
            {
                return m_verticalTextAlign;
            }
        }

        /// <summary>
        /// Gets true if text has to be wrapped
        /// </summary>
        public bool WrapText
        {
            // True by default. A WrapText property with op 2 turns it off, and no later property
            // turns it back on.
            get
            {
                return m_wrapText;
            }
        }

        /// <summary>
        /// Gets true if the Metro blob data is present
        /// </summary>
        public bool HasMetroBlob
        {
            // Set by the mere presence of a Metroblob property, whatever its value.
            get
            {
                return m_hasMetroBlob;
            }
        }

        /// <summary>
        /// Gets stroke information
        /// </summary>
        public ShapeStrokeInfo StrokeInfo
        {
            get
            {
                return m_strokeInfo;
            }
        }

        /// <summary>
        /// Gets fill information
        /// </summary>
        public ShapeFillInfo FillInfo
        {
            get
            {
                return m_fillInfo;
            }
        }

        /// <summary>
        /// Gets the geometric information
        /// </summary>
        public GeometryInfo GeometryInfo
        {
            // The same GeometryInfo object is handed out each time, so a change made by a caller,
            // such as BinaryShapeGroup writing a mirrored rotation, is seen by every later reader.
            get
            {
                return m_geometryInfo;
            }
        }

        /// <summary>
        /// Gets the master shape..Primarily used in Powerpoint
        /// </summary>
        public uint MasterShape
        {
            get
            {
                // Zero unless a pSp property is seen; the last one wins.
                return m_masterShape;
            }
        }

        /// <summary>
        /// Initializes an new instance of the <see cref="BinaryShapeProperties"/> class.
        /// </summary>
        /// <param name="shapeProperties">List containing shape properties</param>
        /// <param name="hostType">Type of host</param>
        public BinaryShapeProperties(List<ShapeProperties> shapeProperties, GuestType hostType)
        {
            // Extraction runs inside the constructor, so the object is complete once built.
            ExtractProperties(shapeProperties);
        }

        /// <summary>
        /// Initializes an new instance of the <see cref="BinaryShapeProperties"/> class.
        /// </summary>
        /// <param name="shapeContainer">Reference for shape container which contains
        /// the shape properties</param>
        /// <param name="hostType">Type of host</param>
        public BinaryShapeProperties(ShapeContainer shapeContainer, GuestType hostType)
        {
            if (shapeContainer == null)
            {
                // A null container leaves every holder at its initial value instead of throwing.
                return;
            }

            ExtractProperties(shapeContainer.GetChildren<ShapeProperties>());
        }

        /// <summary>
        /// Gets the fillcolorstring
        /// </summary>
        /// <param name="p">fillColor opcomplex</param>
        /// <returns></returns>
        private string getFillColorString(byte[] p)
        {
            // Renders a shade-color blob as text, with one ";offsetf #color" segment per entry.
            StringBuilder gradientFillColors = new StringBuilder();
            // The header is three 16-bit values read with BitConverter at bytes 0, 2 and 4: the
            // entry count, a size, and the stride used to step between entries.
            ushort numElements = System.BitConverter.ToUInt16(p, 0), ColSize = System.BitConverter.ToUInt16(p, 2), offsetSize = System.BitConverter.ToUInt16(p, 4);

            gradientFillColors.Append(";");
            for (int i = 0; i < (int)numElements; i++)
            {
                // Entry i starts at byte 6 plus i times the stride and holds a 32-bit color
                // followed by a 32-bit signed offset. With a stride of 8, entry 1 spans bytes 14
                // to 21.
                int pos = 6 + i * offsetSize;
                RGBColor c = new RGBColor(System.BitConverter.ToUInt32(p, pos));

                int offset = System.BitConverter.ToInt32(p, pos + 4);
                // An entry with offset 32768 therefore appends "32768f #", the color's eight-digit
                // hex and a semicolon.
                gradientFillColors.Append(offset);
                gradientFillColors.Append("f #");
                gradientFillColors.Append(c.HexCode8Digits);
                gradientFillColors.Append(";");
            }
            // A count of zero returns just ";".
            return gradientFillColors.ToString();
        }

        /// <summary>
        /// Extracts the shape properties
        /// </summary>
        /// <param name="shapeProperties">List containing shape properties</param>
        public void ExtractProperties(List<ShapeProperties> shapeProperties)
        {
            ShapeFillType fillType = 0;
            // Records and their properties are walked in order, and scalar settings are
            // overwritten by later occurrences, so the last value of a property wins unless noted.
            foreach (ShapeProperties shapeProperty in shapeProperties)
            {
                foreach (ShapeProperty property in shapeProperty.Properties)
                {
                    ShapePropertyId pId = property.pid;
                    switch (pId)
                    {
                        case ShapePropertyId.anchorText:
                            // Op values 1 and 4 give Center; 2, 5, 7 and 9 give Bottom; any other
                            // value, including 0, gives Top.
                            switch (property.op)
                            {
                                case 1:
                                case 4:
                                    m_verticalTextAlign = VerticalTextAlign.Center;
                                    break;
                                case 2:
                                case 5:
                                case 7:
                                case 9:
                                    m_verticalTextAlign = VerticalTextAlign.Bottom;
                                    break;
                                default:
                                    m_verticalTextAlign = VerticalTextAlign.Top;
                                    break;
                            }
                            break;
                        case ShapePropertyId.fillBackColor:
                            if (m_fillInfo != null)
                            {
                                // The op is appended to fillColors as text, so when shade colors
                                // are also present, the order in the final string follows the
                                // order in which the two properties appear.
                                m_fillInfo.fillColors += property.op;
                            }
                            break;
                        case ShapePropertyId.fillToLeft:
                            // Fill-to offsets, focus and back opacity are stored as raw ops, with
                            // no conversion.
                            m_fillInfo.FillToLeft = property.op;
                            break;
                        case ShapePropertyId.fillToTop:
                            m_fillInfo.FillToTop = property.op;
                            break;
                        case ShapePropertyId.fillShadeColors:
                            // Only non-empty blobs are parsed, and each occurrence appends more
                            // text instead of replacing what is there.
                            if (m_fillInfo != null && property.opComplex.Length != 0)
                            {
                                m_fillInfo.fillColors += getFillColorString(property.opComplex);
                            }
                            break;
                        case ShapePropertyId.fillBackOpacity:
                            FillInfo.FillBackOpacity = property.op;
                            break;
                        case ShapePropertyId.fillAngle:
                            int angle = 0;
                            if (m_fillInfo != null)
                            {
                                // The angle starts as the FloatFrom1616 result scaled by 255 and
                                // cast to byte, which drops the fraction.
                                angle = (byte)(OfficeBinaryUtil.FloatFrom1616(property.op) * 255);
                            }
                            //Convert the angle to value expected by OOXML
                            if ((angle % 45) == 0)
                            {
                                // When that value is a multiple of 45, including 0, 90 is added,
                                // so 0 becomes 90 and 45 becomes 135.
                                angle += 90;
                            }
                            else
                            {
                                // Otherwise the raw op divided by 65536 is rounded to the nearest
                                // integer, with halves going to the even neighbor. A result of 90
                                // then becomes 180, 45 becomes 225, and any other result is kept.
                                angle = System.Convert.ToInt32(property.op / (double)(1 << 16));
                                if (angle == 90)
                                {
                                    angle = angle + 90;
                                }
                                else if (angle == 45)
                                {
                                    angle = angle + 180;
                                }
                            }
                            // The radial correction applies only if a fillType of shaperadial was
                            // processed earlier in the loop, so property order changes the result;
                            // an angle of 90 becomes 0.
                            if (this.FillInfo.FillType.Equals(ShapeFillType.shaperadial.ToString()))
                            {
                                angle -= 90;
                            }
                            this.FillInfo.FillAngle = angle;
                            break;

                        case ShapePropertyId.fillFocus:
                            if (m_fillInfo != null)
                            {
                                m_fillInfo.FillFocus = property.op;
                            }
                            break;
                        case ShapePropertyId.fillStyleBooleans:
                            // Only the first fillStyleBooleans across all records is applied;
                            // later ones are ignored.
                            if (m_fillExtractDone == false)
                            {
                                m_fillInfo.Style.ExtractProperties(property.op);
                                m_fillExtractDone = true;
                            }
                            break;
                        case ShapePropertyId.lineStyleBooleans:
                            // Line style booleans follow the same rule: the first one wins.
                            if (m_strokeExtractDone == false)
                            {
                                m_strokeInfo.Style.ExtractProperties(property.op);
                                m_strokeExtractDone = true;
                            }
                            break;
                        case ShapePropertyId.fillType:
                            // The cast value is kept locally for every op, but FillType receives
                            // the enum name only for ops 4 through 8; other ops leave the previous
                            // string in place.
                            fillType = (ShapeFillType)property.op;
                            if (property.op > 3 && property.op < 9)
                            {
                                m_fillInfo.FillType = fillType.ToString();
                            }
                            break;
                        case ShapePropertyId.fillColor:
                            // Fill and line colors keep the raw op. Conversion to a color string
                            // happens later, for example in BinaryShapeGroup.GetColor.
                            m_fillInfo.ColorValue = property.op;
                            break;
                        case ShapePropertyId.fillOpacity:
                            // Opacity is the FloatFrom1616 value times 255, cast to byte, so a
                            // result of 0.5 gives 127 after truncation.
                            m_fillInfo.ColorOpacity = (byte)(OfficeBinaryUtil.FloatFrom1616(property.op) * 255);
                            break;
                        case ShapePropertyId.lineColor:
                            m_strokeInfo.ColorValue = property.op;
                            break;
                        case ShapePropertyId.lineWidth:
                            // The line width and the four text margins below are the raw op
                            // divided by OfficeBinaryUtil.EmuToPx, computed in double.
                            m_strokeInfo.Width = (double)property.op / OfficeBinaryUtil.EmuToPx;
                            break;
                        case ShapePropertyId.lineOpacity:
                            m_strokeInfo.ColorOpacity = (byte)(OfficeBinaryUtil.FloatFrom1616(property.op) * 255);
                            break;
                        case ShapePropertyId.dxTextLeft:
                            m_margin.Left = (double)property.op / OfficeBinaryUtil.EmuToPx;
                            break;
                        case ShapePropertyId.dxTextRight:
                            m_margin.Right = (double)property.op / OfficeBinaryUtil.EmuToPx;
                            break;
                        case ShapePropertyId.dyTextTop:
                            m_margin.Top = (double)property.op / OfficeBinaryUtil.EmuToPx;
                            break;
                        case ShapePropertyId.dyTextBottom:
                            m_margin.Bottom = (double)property.op / OfficeBinaryUtil.EmuToPx;
                            break;
                        case ShapePropertyId.rotation:
                            // Rotation is stored as the FloatFrom1616 value of the op, with no
                            // range normalization here.
                            m_geometryInfo.Rotation = OfficeBinaryUtil.FloatFrom1616(property.op);
                            break;
                        case ShapePropertyId.geoBottom:
                            m_geometryInfo.GeoBottom = property.op;
                            break;
                        case ShapePropertyId.geoRight:
                            m_geometryInfo.GeoRight = property.op;
                            break;
                        case ShapePropertyId.adjustValue:
                            // Adjust values 1 to 10 go to slots 0 to 9. In an unchecked context,
                            // the cast to int turns ops above int.MaxValue into negative numbers.
                            m_geometryInfo.AddAdjustment(0, (int)property.op);
                            break;
                        case ShapePropertyId.adjust2Value:
                            m_geometryInfo.AddAdjustment(1, (int)property.op);
                            break;
                        case ShapePropertyId.adjust3Value:
                            m_geometryInfo.AddAdjustment(2, (int)property.op);
                            break;
                        case ShapePropertyId.adjust4Value:
                            m_geometryInfo.AddAdjustment(3, (int)property.op);
                            break;
                        case ShapePropertyId.adjust5Value:
                            m_geometryInfo.AddAdjustment(4, (int)property.op);
                            break;
                        case ShapePropertyId.adjust6Value:
                            m_geometryInfo.AddAdjustment(5, (int)property.op);
                            break;
                        case ShapePropertyId.adjust7Value:
                            m_geometryInfo.AddAdjustment(6, (int)property.op);
                            break;
                        case ShapePropertyId.adjust8Value:
                            m_geometryInfo.AddAdjustment(7, (int)property.op);
                            break;
                        case ShapePropertyId.adjust9Value:
                            m_geometryInfo.AddAdjustment(8, (int)property.op);
                            break;
                        case ShapePropertyId.adjust10Value:
                            m_geometryInfo.AddAdjustment(9, (int)property.op);
                            break;
                        case ShapePropertyId.pVertices:
                            // Vertices and segment info keep the whole property object, so its
                            // data is interpreted by whoever reads GeometryInfo.
                            m_geometryInfo.Vertices = property;
                            break;
                        case ShapePropertyId.pSegmentInfo:
                            m_geometryInfo.SegmentInfo = property;
                            break;
                        case ShapePropertyId.WrapText:
                            if (property.op == 2)
                            {
                                m_wrapText = false;
                            }
                            break;
                        case ShapePropertyId.Metroblob:
                            m_hasMetroBlob = true;
                            break;
                        case ShapePropertyId.lineStartArrowhead:
                            // Only the three listed line-end kinds, compared by their numeric enum
                            // values, set the start-arrow flag. Other ops leave it unchanged, and
                            // it is never cleared.
                            if (property.op == (uint)DocumentFormat.OpenXml.Drawing.LineEndValues.Triangle || property.op == (uint)DocumentFormat.OpenXml.Drawing.LineEndValues.Stealth || property.op == (uint)DocumentFormat.OpenXml.Drawing.LineEndValues.Arrow)
                            {
                                m_strokeInfo.HasStartArrow = true;
                            }
                            break;
                        case ShapePropertyId.lineEndArrowhead:
                            if (property.op == (uint)DocumentFormat.OpenXml.Drawing.LineEndValues.Triangle || property.op == (uint)DocumentFormat.OpenXml.Drawing.LineEndValues.Stealth || property.op == (uint)DocumentFormat.OpenXml.Drawing.LineEndValues.Arrow)
                            {
                                m_strokeInfo.HasEndArrow = true;
                            }
                            break;
                        case ShapePropertyId.pSp:
                            m_masterShape = property.op;
                            break;
                        case ShapePropertyId.pHyperlink:
                            // Each pHyperlink builds a new object from its complex data and
                            // replaces any earlier one.
                            m_hyperlinkObject = new HyperlinkObject(property.opComplex);
                            break;
                    }
                }
            }
        }
    }
}
