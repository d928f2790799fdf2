using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;

namespace RallaRen
{
    /// <summary>
    /// Base for shapes read from DrawingML; subclasses fill the fields in ExtractShapeInformation
    /// and emit them in Draw, usually through WriteDrawings.
    /// </summary>
    abstract class DrawingMLShape
    {
        /// <summary>
        /// Type of filling
        /// </summary>
		protected PathFillModeValues m_fillType; // brush mode: fill|stroke|darken|lighten

        /// <summary>
        /// Color filling
        /// </summary>
		protected System.Drawing.Color m_fill; // fillcolor

        /// <summary>
        /// Does the shape have stroke or not
        /// </summary>
		protected bool m_isStroked; // stroked = yes|no

        /// <summary>
        /// Color stroke
        /// </summary>
		protected System.Drawing.Color m_strokeColor;	// strokecolor

        /// <summary>
        /// Stroke weight (in EMU/pixels)
        /// </summary>
		protected float m_strokeWidth; // strokeweight

        /// <summary>
        /// Indicates the structure of dash used for drawing lines
        /// </summary>
		protected PresetLineDashValues? m_strokeDashArray;

        /// <summary>
        /// Max width of they shape (EMU/pixel)
        /// </summary>
        protected long m_maxWidth;

        /// <summary>
        /// Max height of the shape (EMU/pixel)
        /// </summary>
        protected long m_maxHeight;

        /// <summary>
        /// Scale factor in the width for a shape inside a group
        /// </summary>
        protected float m_scaleFactorX;

        /// <summary>
        /// Scale factor in the height for a shape inside a group
        /// </summary>
        protected float m_scaleFactorY;

        /// <summary>
        /// Offset from the left of the page for the shape
        /// </summary>
        protected float m_offsetX;

        /// <summary>
        /// Offset from the top of the page for the shape
        /// </summary>
        protected float m_offsetY;

        /// <summary>
        /// Center of the shape (from the left)
        /// </summary>
		protected float m_centerX;

        /// <summary>
        /// Center of the shape (from the top)
        /// </summary>
		protected float m_centerY;

        /// <summary>
        /// Rotation factor from 0 to 360 degree
        /// </summary>
        protected float m_rot;	// Clockwise rotation in degrees

        protected bool m_flipX;			// Indicates if the shape is flipped horizontally (Right to left)
        protected bool m_flipY;			// Indicates if the shape is flipped vertically (Bottop to Top)
        protected bool m_ignoreShapeStyle; // Whether to disable the usage of the shape style

        /// <summary>
        /// Extract information about the shape inside a DrawingML element
        /// </summary>
        /// <param name="shape">OOXML element that represent the shape</param>
        public abstract void ExtractShapeInformation(OpenXmlElement shape);

        /// <summary>
        /// Writes the shape as layout XML through the given writer.
        /// </summary>
        public abstract void Draw(XmlWriter pen, bool leaveSpace);

        /// <summary>
        /// Each part of the transform is optional; a missing offset, rotation or flip keeps
        /// whatever value the field already holds rather than resetting it.
        /// </summary>
        protected void SetTransformInformation(Transform2D transform)
        {
            if (transform.Offset != null)
            {
                m_offsetX = DrawingUtil.EMUToPixel(transform.Offset.X);
                m_offsetY = DrawingUtil.EMUToPixel(transform.Offset.Y);
            }

            if (transform.Rotation != null)
            {
                // The stored angle is converted to degrees before use, so m_rot is not in the raw
                // units of the file.
                m_rot = DrawingUtil.OOST_AngleToDegrees((int)transform.Rotation);
            }
            // HasValue is checked as well as null, because the attribute can be present without a
            // parsed value.
            if (transform.HorizontalFlip != null && transform.HorizontalFlip.HasValue) // drawingML
                m_flipX = transform.HorizontalFlip;
            if (transform.VerticalFlip != null && transform.VerticalFlip.HasValue) // drawingML
                m_flipY = transform.VerticalFlip;
        }

        /// <summary>
        /// Adjust the offsets, scale factors gathered from a
        /// scope or group to fit the requirements of the shape 
        /// inside it
        /// </summary>
        /// <param name="rot">Rotation factor</param>
        /// <param name="grpPrLst">A list of the group properties enclosing the shape</param>
        public void AdjustToGroup(float rot, List<GroupProperties> grpPrLst)
        {
            // Groups are applied in list order, scaling first and then translating, so the list
            // must run from the innermost group outward. For example, offset 10 in a group with
            // s.X = 2 and t.X = 5 becomes 25. The rot argument is not read here.
            for (int i = 0; i < grpPrLst.Count; i++)
            {
                m_offsetX = m_offsetX * grpPrLst[i].Scale.X;
                m_offsetY = m_offsetY * grpPrLst[i].Scale.Y;

                // The centre is only scaled, never translated, because it measures half the size
                // of the shape and not a position on the page.
                m_centerX = m_centerX * grpPrLst[i].Scale.X;
                m_centerY = m_centerY * grpPrLst[i].Scale.Y;

                m_offsetX = m_offsetX + grpPrLst[i].Translation.X;
                m_offsetY = m_offsetY + grpPrLst[i].Translation.Y;
            }
        }//AdjustToGroup

        /// <summary>
        /// Re-adjust the measures inside the shape
        /// </summary>
        /// <param name="cx">Width of the shape</param>
        /// <param name="cy">Height of the shape</param>
        public void AdjustExtents(float cx, float cy)
        {
            // Width and Height are derived as twice the centre, so a 100 by 40 extent gives a
            // centre of 50 by 20.
            m_centerX = cx / 2.0f;
            m_centerY = cy / 2.0f;
        }//AdjustExtents

        /// <summary>
        /// Give default values for the colors in the shape
        /// </summary>
        protected void InitDefaultColors()
        {
            // Only the stroke and fill mode are reset here; m_fill and m_isStroked keep their
            // previous values.
            m_strokeWidth = 1;
            m_strokeColor = System.Drawing.Color.Black;
            m_strokeDashArray = null;
            // None makes WriteDrawings skip the fill element until a fill mode is set.
            m_fillType = PathFillModeValues.None;
        }//InitDefaultColors

        /// <summary>
        /// Get Rotation in degree
        /// </summary>
        public float Rotation
        {
            get { return m_rot; }
            set { m_rot = value; }
        }

        public float OffsetX
        {
            get { return m_offsetX; }
            set { m_offsetX = value; }
        }

        public float OffsetY
        {
            get { return m_offsetY; }
            set { m_offsetY = value; }
        }

        public System.Drawing.Color Fill
        {
            set { m_fill = value; }
        }

        public System.Drawing.Color StrokeColor
        {
            set { m_strokeColor = value; }
        }

        public float StrokeWidth
        {
            set { m_strokeWidth = value; }
        }

        public PresetLineDashValues? StrokeDashArray
        {
            set { m_strokeDashArray = value; }
        }

        public PathFillModeValues FillType
        {
            get { return m_fillType; }
            set { m_fillType = value; }
        }

        public bool IsStroked
        {
            set { m_isStroked = value; }
        }

        /// <summary>
        /// Valid only after AdjustExtents, or after AdjustToGroup has scaled the centre.
        /// </summary>
        public float Width { get { return 2 * m_centerX; } }

        public float Height { get { return 2 * m_centerY; } }

        public bool IgnoreShapeStyle { get { return m_ignoreShapeStyle; } }

        /// <summary>
        /// getter of shape name
        /// </summary>
        public virtual String ShapeName { get { return "none"; } }

        /// <summary>
        /// Writes a fill element only when the fill mode is not None, and a stroke element only
        /// when the shape is stroked; if neither applies, nothing is written.
        /// </summary>
        protected void WriteDrawings(XmlWriter pen)
        {
            if (m_fillType != PathFillModeValues.None)
            {
                // Color is a struct, so this comparison is always true.
                if (m_fill != null)
                {
                    pen.WriteStartElement("fill");

                    pen.WriteStartElement("color");
                    
                    // For a Color field this test always holds, so the white fallback in the else
                    // branch is not reached.
                    if (m_fill.GetType() == typeof(System.Drawing.Color))
                    {
                        pen.WriteAttributeString("r", m_fill.R.ToString());
                        pen.WriteAttributeString("g", m_fill.G.ToString());
                        pen.WriteAttributeString("b", m_fill.B.ToString());
                    }
                    else
                    {
                        Logger.Debug("Fill value " + m_fill.GetType()?.ToString() + " not supported. Painting with a white color brush");
                        pen.WriteAttributeString("r", "255");
                        pen.WriteAttributeString("g", "255");
                        pen.WriteAttributeString("b", "255");
                    }
                    
                    pen.WriteEndElement();

                    pen.WriteEndElement();
                }//end if
            }//end if

            // Inside stroke, the element order is dash-array (when set), then color, then weight.
            if (m_isStroked)
            {
                pen.WriteStartElement("stroke");

                //just write it if it has a value
                if (m_strokeDashArray.HasValue) 
                {
                    pen.WriteStartElement("dash-array");
                    // The dash pattern is expanded relative to the stroke width, so the width must
                    // be final before this call.
                    pen.WriteAttributeString("val", OOXmlUtil.ExpandPresetDash((PresetLineDashValues)m_strokeDashArray, m_strokeWidth));
                    pen.WriteEndElement();
                }

                pen.WriteStartElement("color");
                pen.WriteAttributeString("r", m_strokeColor.R.ToString());
                pen.WriteAttributeString("g", m_strokeColor.G.ToString());
                pen.WriteAttributeString("b", m_strokeColor.B.ToString());
                pen.WriteEndElement();

                pen.WriteStartElement("weight");
                // Formatted with the invariant culture, so a fractional weight is always written with
                // a dot as the decimal separator.
                pen.WriteAttributeString("val", m_strokeWidth.ToString(System.Globalization.CultureInfo.InvariantCulture));
                pen.WriteEndElement();

                pen.WriteEndElement();
            }//end if
        }//WriteDrawings
    }//DrawingMLShape
}
