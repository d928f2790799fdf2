/*
 * Collects the drawing and text-layout settings of one shape from its Office Drawing property
 * lists: fill, border, opacity, text margins, vertical anchoring, wrapping, rotation and text
 * flow. The constructor records the document and shape kind and creates an empty border.
 * ExtractStyles walks every property of every list in order, so later lists override earlier ones,
 * and then folds 90, 180 and 270 degree text rotations into a text-flow direction. Until
 * ExtractStyles runs, fill is null and the margins, alignment, wrapping and flow hold their
 * defaults.
 */
using System;
using System.Collections.Generic;

namespace RallaRen
{
    /// <summary>
    /// Shape Type
    /// </summary>
    internal enum ShapeType
    {
        Rect,
        Ellipse,
        Line,
        Arrow,
        TextBox,
        Others
    }

    /// <summary>
    /// store shape styles
    /// </summary>
    internal class ShapeStyles
    {
        #region Field
        /// <summary>
        /// document type
        /// </summary>
        private DocType docType;

        /// <summary>
        /// Shape Type
        /// </summary>
        private ShapeType shapeType;

        /// <summary>
        /// Fill
        /// </summary>
        private ShapeFill fill = null;

        /// <summary>
        /// Border
        /// </summary>
        private ShapeBorder border = null;

        /// <summary>
        /// shape rotation angle
        /// </summary>
        private double m_shapeRotationAngle = 0.0;

        /// <summary>
        /// text rotation angle
        /// </summary>
        private double m_textRotationAngle = 0.0;

        /// <summary>
        /// text flow
        /// </summary>
        private TextFlowEnum m_textFlow = TextFlowEnum.Horizontal;

        /// <summary>
        /// Top margin of the text
        /// </summary>
        private double topMargin = 4.8;

        /// <summary>
        /// Left margin
        /// </summary>
        private double leftMargin = 9.6;

        /// <summary>
        /// Right margin
        /// </summary>
        private double rightMargin = 9.6;

        /// <summary>
        /// Bottom margin
        /// </summary>
        private double bottomMargin = 4.8;

        /// <summary>
        /// wrap text or keep in a line
        /// </summary>
        private bool wrapText = true;

        /// <summary>
        /// Vertical align of text in a shape
        /// </summary>
        private VerticalTextAlign verticalTextAlign = VerticalTextAlign.Top;

        /// <summary>
        /// FillStyleProperties
        /// </summary>
        private FillStyleProperties fillStyleProperties = new FillStyleProperties();

        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="docType">Document Type</param>
        /// <param name="shapeType">Shape Type</param>
        public ShapeStyles(DocType docType, ShapeType shapeType)
        {
            this.docType = docType;
            this.shapeType = shapeType;
            // Border is always present so line width and border fill can be stored without a null
            // check; fill, by contrast, may stay null.
            this.border = new ShapeBorder();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Extract Shape Styles from the shape properties
        /// </summary>
        /// <param name="shapePropertiesList">List of shape properties</param>
        public void ExtractStyles(List<ShapeProperties> shapePropertiesList)
        {
            // Each case overwrites the previous value, so when a property appears in several lists
            // the last one read wins.
            foreach (ShapeProperties shapeProperties in shapePropertiesList)
            {
                foreach (ShapeProperty shapeProperty in shapeProperties.Properties)
                {
                    switch (shapeProperty.pid)
                    {
                        case ShapePropertyId.Fill_Color:
                            // An existing gradient keeps its kind, angle and focus and only takes
                            // the new first color. Otherwise a new solid fill replaces whatever
                            // was there, discarding any opacity or second color set on the old
                            // one.
                            if (this.fill == null || this.fill.FillType != FillType.GradientFill)
                            {
                                this.fill = new ShapeFill(shapeProperty);
                            }
                            else
                            {
                                this.fill.FillValue = shapeProperty.op;
                            }
                            break;
                        case ShapePropertyId.Fill_Type:
                            // Only gradient type codes 4 through 8 start a new fill; codes 0 to 3
                            // and codes above 8 are ignored here. The new fill holds the type code
                            // as its value until a later Fill_Color overwrites it.
                            if (shapeProperty.op > 3 && shapeProperty.op < 9)
                            {
                                this.fill = new ShapeFill(shapeProperty);
                            }
                            break;
                        case ShapePropertyId.Fill_Color2:
                            // Second color, angle, focus and opacity attach to the current fill.
                            // They are dropped when no fill has been read yet, so they only take
                            // effect when they follow the fill's own property.
                            if (this.fill != null)
                            {
                                this.fill.FillValue2 = shapeProperty.op;
                            }
                            break;
                        case ShapePropertyId.Fill_Angle:
                            if (this.fill != null)
                            {
                                this.fill.FillAngle = shapeProperty.op;
                            }
                            break;
                        case ShapePropertyId.Fill_Focus:
                            if (this.fill != null)
                            {
                                this.fill.FillFocus = shapeProperty.op;
                            }
                            break;
                        case ShapePropertyId.Fill_Blip:
                            this.fill = new ShapeFill(shapeProperty);
                            break;

                        // Multiplying in 64 bits keeps large operands from overflowing before the
                        // division; a full 0x10000 gives 255.
                        case ShapePropertyId.Fill_Opacity:
                            // The operand is 16.16 fixed point, scaled to 0..255 like the 0xFF
                            // default; 0x4000 (a quarter) gives 63.
                            uint fillOpacity = (uint)((ulong)shapeProperty.op * 0xFF / 0x10000);
                            if (this.fill != null)
                            {
                                this.fill.FillOpacity = fillOpacity;
                            }
                            break;

                        // Line width and the four text margins arrive in EMUs and are divided by
                        // EmuToPx to give pixels.
                        case ShapePropertyId.LineWidth:
                            this.border.Width = shapeProperty.op / PptDocument.EmuToPx;
                            break;
                        case ShapePropertyId.FillStyle_Color:
                            // FillStyle_Color and GeoTextBlip set the border's fill, not the
                            // shape's; the single-property ShapeFill makes the first solid and the
                            // second a picture.
                            this.border.Fill = new ShapeFill(shapeProperty);
                            break;
                        case ShapePropertyId.GeoTextBlip:
                            this.border.Fill = new ShapeFill(shapeProperty);
                            break;
                        case ShapePropertyId.Anchor:
                            // Anchor codes 0, 3, 6 and 8 map to top, 1 and 4 to center, and 2, 5,
                            // 7 and 9 to bottom; any other code keeps the previous alignment.
                            switch (shapeProperty.op)
                            {
                                case 0:
                                case 3:
                                case 6:
                                case 8:
                                    this.verticalTextAlign = VerticalTextAlign.Top;
                                    break;
                                case 1:
                                case 4:
                                    this.verticalTextAlign = VerticalTextAlign.Center;
                                    break;
                                case 2:
                                case 5:
                                case 7:
                                case 9:
                                    this.verticalTextAlign = VerticalTextAlign.Bottom;
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case ShapePropertyId.TextLeft:
                            this.leftMargin = shapeProperty.op / PptDocument.EmuToPx;
                            break;
                        case ShapePropertyId.TextRight:
                            this.rightMargin = shapeProperty.op / PptDocument.EmuToPx;
                            break;
                        case ShapePropertyId.TextTop:
                            this.topMargin = shapeProperty.op / PptDocument.EmuToPx;
                            break;
                        case ShapePropertyId.TextBottom:
                            this.bottomMargin = shapeProperty.op / PptDocument.EmuToPx;
                            break;
                        case ShapePropertyId.Rotation:
                        {
                            // The operand is converted through FloatFrom1616 and kept as the shape
                            // angle; it takes no part in the text-flow folding below.
                            m_shapeRotationAngle = OfficeBinaryUtil.FloatFrom1616(shapeProperty.op);
                            break;
                        }
                        case ShapePropertyId.WrapText:
                            // Only code 2 turns wrapping off, and other codes do not turn it back
                            // on, so once off it stays off for this call.
                            if (shapeProperty.op == 2)
                            {
                                this.wrapText = false;
                            }
                            break;
                        case ShapePropertyId.FillStyle:
                            // The whole operand is handed to FillStyleProperties, whose instance
                            // is created with the object and so is never null.
                            this.fillStyleProperties.ExtractProperties(shapeProperty.op);
                            break;
                        case ShapePropertyId.TextRotationAngle:
                            // The operand counts quarter turns: 1 gives 90, 2 gives 180 and 3
                            // gives 270 degrees.
                            m_textRotationAngle = shapeProperty.op * 90;
                            break;
                        case ShapePropertyId.TextFlow:
                            // Raw operands are cast to MSOTXFL; values outside 0..5 reach default
                            // and keep the current flow.
                            switch ((MSOTXFL)shapeProperty.op)
                            {
                                case MSOTXFL.msotxflBtoT:
                                    m_textFlow = TextFlowEnum.BottomToTop;
                                    break;
                                case MSOTXFL.msotxflTtoBA:
                                case MSOTXFL.msotxflTtoBN:
                                case MSOTXFL.msotxflVertN:
                                    m_textFlow = TextFlowEnum.TopToBottom;
                                    break;
                                case MSOTXFL.msotxflHorzN:
                                case MSOTXFL.msotxflHorzA:
                                    m_textFlow = TextFlowEnum.Horizontal;
                                    break;
                                default:
                                    break;
                            }
                            break;
                        default:
                            break;
                    }
                }
            }

            // After every property is read, text rotations within about one degree of 180, 90 or
            // 270 are folded into the flow direction, and the angle is reset to 0 or 180; other
            // angles pass through unchanged. Flow and rotation may come from different lists, so
            // this runs once at the end.
            if (m_textRotationAngle > 179.0 && m_textRotationAngle < 181.0)
            {
                // At 180 degrees a vertical flow reverses direction with no angle left, while
                // horizontal text keeps its 180 degree angle.
                if (m_textFlow == TextFlowEnum.BottomToTop)
                {
                    m_textFlow = TextFlowEnum.TopToBottom;
                    m_textRotationAngle = 0.0;
                }
                else if (m_textFlow == TextFlowEnum.TopToBottom)
                {
                    m_textFlow = TextFlowEnum.BottomToTop;
                    m_textRotationAngle = 0.0;
                }
            }
            else if (m_textRotationAngle >= 89.0 && m_textRotationAngle <= 91.0)
            {
                // At 90 degrees horizontal text becomes top-to-bottom with no angle, top-to-bottom
                // becomes horizontal at 180, and bottom-to-top becomes plain horizontal.
                if (m_textFlow == TextFlowEnum.Horizontal)
                {
                    m_textFlow = TextFlowEnum.TopToBottom;
                    m_textRotationAngle = 0.0;
                }
                else if (m_textFlow == TextFlowEnum.TopToBottom)
                {
                    m_textFlow = TextFlowEnum.Horizontal;
                    m_textRotationAngle = 180.0;
                }
                else if (m_textFlow == TextFlowEnum.BottomToTop)
                {
                    m_textFlow = TextFlowEnum.Horizontal;
                    m_textRotationAngle = 0.0;
                }
            }
            else if (m_textRotationAngle >= 269.0 && m_textRotationAngle <= 271.0)
            {
                // This mirrors the 90 degree case; for example, an operand of 3 on horizontal text
                // gives 270, which becomes bottom-to-top with angle 0.
                if (m_textFlow == TextFlowEnum.Horizontal)
                {
                    m_textFlow = TextFlowEnum.BottomToTop;
                    m_textRotationAngle = 0.0;
                }
                else if (m_textFlow == TextFlowEnum.BottomToTop)
                {
                    m_textFlow = TextFlowEnum.Horizontal;
                    m_textRotationAngle = 180.0;
                }
                else if (m_textFlow == TextFlowEnum.TopToBottom)
                {
                    m_textFlow = TextFlowEnum.Horizontal;
                    m_textRotationAngle = 0.0;
                }
            }
        }
        #endregion

        #region Property
        /// <summary>
        /// document type
        /// </summary>
        public DocType DocType
        {
            get
            {
                return this.docType;
            }
        }

        /// <summary>
        /// Shape Type
        /// </summary>
        public ShapeType ShapeType
        {
            get
            {
                return this.shapeType;
            }
        }

        /// <summary>
        /// Fill
        /// </summary>
        public ShapeFill Fill
        {
            get
            {
                return this.fill;
            }
            set
            {
                this.fill = value;
            }
        }

        /// <summary>
        /// Border
        /// </summary>
        public ShapeBorder Border
        {
            get
            {
                return this.border;
            }
            set
            {
                this.border = value;
            }
        }

        /// <summary>
        /// Top margin of the text
        /// </summary>
        public double TopMargin
        {
            get
            {
                return this.topMargin;
            }
        }

        /// <summary>
        /// Bottom margin
        /// </summary>
        public double BottomMargin
        {
            get
            {
                return this.bottomMargin;
            }
        }

        /// <summary>
        /// Left margin
        /// </summary>
        public double LeftMargin
        {
            get
            {
                return this.leftMargin;
            }
        }

        /// <summary>
        /// Right margin
        /// </summary>
        public double RightMargin
        {
            get
            {
                return this.rightMargin;
            }
        }

        /// <summary>
        /// wrap text or keep in a line
        /// </summary>
        public bool WrapText
        {
            get
            {
                return this.wrapText;
            }
        }

        /// <summary>
        /// FillStyleProperties
        /// </summary>
        public FillStyleProperties FillStyleProperties
        {
            get
            {
                return this.fillStyleProperties;
            }
        }

        /// <summary>
        /// Vertical align of text in a shape
        /// </summary>
        public VerticalTextAlign VerticalTextAlign
        {
            get
            {
                return this.verticalTextAlign;
            }
        }

        /// <summary>
        /// shape rotation angle
        /// </summary>
        public double ShapeRotation
        {
            get
            {
                return this.m_shapeRotationAngle;
            }
        }

        /// <summary>
        /// text rotation angle
        /// </summary>
        public double TextRotation
        {
            get
            {
                return this.m_textRotationAngle;
            }
        }

        /// <summary>
        /// text flow
        /// </summary>
        public TextFlowEnum TextFlow
        {
            get
            {
                return this.m_textFlow;
            }
        }
        #endregion
    }
}
