/*
 * Describes a shape's fill: its kind (solid, picture, gradient or unknown) and a primary value.
 * Gradients also get a second color, an angle and a focus, and every fill has an opacity on a
 * 0..255 scale that starts at 0xFF. One constructor scans a whole property set, and the other
 * takes a single property. ShapeStyles uses the single-property form and then sets the gradient
 * extras and opacity through the properties.
 */
using System;

namespace RallaRen
{
    /// <summary>
    /// Shape Fill Type
    /// </summary>
    internal enum FillType
    {
        Unknown = 0,
        SolidFill = 1,
        Picture = 2,
        GradientFill = 3,
        // Other names the callers use for a shape with no fill read.
        Nothing = Unknown,
        NoFill = Unknown
    }


    /// <summary>
    /// Shape Fill
    /// </summary>
    internal class ShapeFill
    {
        #region Field
        /// <summary>
        /// Fill Type
        /// </summary>
        public FillType FillType;

        /// <summary>
        /// Fill Value
        /// </summary>
        private uint fillValue;

        /// <summary>
        /// For Gradient Fill type
        /// </summary>
        private uint fillValue2;

        /// <summary>
        /// Angle for the gradient
        /// </summary>
        private uint fillAngle;

        /// <summary>
        /// Focus for the gradient
        /// </summary>
        private uint fillFocus;

        /// <summary>
        /// fill opacity
        /// </summary>
        private uint fillOpacity = 0xFF;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="shapeProperties">shape properties</param>
        public ShapeFill(ShapeProperties shapeProperties)
        {
            // Properties are applied in list order, so a later property can change the kind chosen
            // by an earlier one.
            foreach (ShapeProperty prop in shapeProperties.Properties)
            {
                switch (prop.pid)
                {
                    case ShapePropertyId.Fill_ColorExt:
                        continue;
                    case ShapePropertyId.Fill_Colors:
                        continue;
                    case ShapePropertyId.Fill_ColorsExt:
                        continue;
                    case ShapePropertyId.Fill_Type:
                        // Type code 0 means solid, and codes 1, 4, 5, 6, 7 and 8 mean gradient;
                        // any other code, such as 2 or 3, leaves the kind as it was.
                        if (prop.op == 0)
                        {
                            this.FillType = FillType.SolidFill;
                        }
                        if (prop.op == 1 || prop.op == 4 || prop.op == 5 || prop.op == 7 || prop.op == 6 || prop.op == 8)
                        {
                            this.FillType = FillType.GradientFill;
                        }
                        break;
                    case ShapePropertyId.Fill_Color:
                        // A color marks the fill solid only while the kind is still unknown, so a
                        // gradient or picture kind read earlier is kept and the color becomes its
                        // first value.
                        if (this.FillType == FillType.Unknown)
                        {
                            this.FillType = FillType.SolidFill;
                        }
                        this.fillValue = prop.op;
                        break;
                    case ShapePropertyId.Fill_Color2:
                        this.fillValue2 = prop.op;
                        break;
                    // FillStyle_Color forces solid even over an earlier gradient or picture kind.
                    case ShapePropertyId.FillStyle_Color:
                        this.FillType = FillType.SolidFill;
                        this.fillValue = prop.op;
                        break;
                    case ShapePropertyId.Fill_Blip:
                        // For picture fills the raw operand is stored in fillValue in place of a
                        // color.
                        this.FillType = FillType.Picture;
                        this.fillValue = prop.op;
                        break;
                    case ShapePropertyId.GeoTextBlip:
                        this.FillType = FillType.Picture;
                        this.fillValue = prop.op;
                        break;
                    // Unhandled ids leave the fill untouched; continue and break act the same here
                    // because the switch is the loop body's last statement.
                    default:
                        continue;
                }
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="shapeProperty">shape property</param>
        public ShapeFill(ShapeProperty shapeProperty)
        {
            // Ids not listed here leave the kind Unknown with a zero value.
            switch (shapeProperty.pid)
            {
                case ShapePropertyId.Fill_Color:
                case ShapePropertyId.FillStyle_Color:
                    this.FillType = FillType.SolidFill;
                    this.fillValue = shapeProperty.op;
                    break;
                case ShapePropertyId.Fill_Blip:
                case ShapePropertyId.GeoTextBlip:
                    this.FillType = FillType.Picture;
                    this.fillValue = shapeProperty.op;
                    break;
                case ShapePropertyId.Fill_Type:
                    // Any Fill_Type becomes a gradient here regardless of its code, and the type
                    // code itself is stored as the value. ShapeStyles only passes codes 4 to 8
                    // here and overwrites the value when a color follows.
                    this.FillType = FillType.GradientFill;
                    this.fillValue = shapeProperty.op;
                    break;
            }
        }
        #endregion

        #region Property
        /// <summary>
        /// Fill Color
        /// </summary>
        public uint FillValue
        {
            get
            {
                return this.fillValue;
            }
            set
            {
                this.fillValue = value;
            }
        }

        /// <summary>
        /// Fill Color 2
        /// </summary>
        public uint FillValue2
        {
            get
            {
                return this.fillValue2;
            }
            set
            {
                this.fillValue2 = value;
            }
        }

        /// <summary>
        /// Fill Angle
        /// </summary>
        public uint FillAngle
        {
            get
            {
                return this.fillAngle;
            }
            set
            {
                this.fillAngle = value;
            }
        }

        /// <summary>
        /// Fill Focus
        /// </summary>
        public uint FillFocus
        {
            get
            {
                return this.fillFocus;
            }
            set
            {
                this.fillFocus = value;
            }
        }

        /// <summary>
        /// fill opacity
        /// </summary>
        public uint FillOpacity
        {
            get
            {
                return fillOpacity;
            }
            set
            {
                fillOpacity = value;
            }
        }
        #endregion

    }
}
