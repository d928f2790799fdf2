/*
 * Turns a group shape container into a VML group wrapped in a Word picture element.
 * ExtractProperties has to run first: it reads the shape record's id and flips, builds a
 * coordinate origin and size from the group record, resolves the fill and stroke colors and
 * fetches the anchor, then adjusts the anchor and rotation for quarter-turn angles and single-axis
 * flips. BuildOpenXmlElement uses only that stored state and converts the anchor's pixels to
 * points for the style string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace RallaRen
{
    /// <summary>
    /// Class to handle group shapes.
    /// </summary>
    class BinaryShapeGroup : BinaryShape
    {
        /// <summary>
        /// Group coordinate origin as "left,top", paired with the inherited m_coordSize, which
        /// holds "width,height".
        /// </summary>
        string m_coordOrigin;

        public BinaryShapeGroup()
        {

        }

        #region overridden methods
        public override void ExtractProperties(ShapeContainer shapeContainer, GuestType guestType, IHostInfo hostInfo)
        {
            m_properties = new BinaryShapeProperties(shapeContainer, guestType);
            Shape shapeRecord = shapeContainer.GetChild<Shape>();
            if (shapeRecord != null)
            {
                m_shapeId = shapeRecord.ShapeId;
                m_flipX = shapeRecord.FlipH;
                m_flipY = shapeRecord.FlipV;
            }
            GroupShapeRecord groupShapeRecord = shapeContainer.GetChild<GroupShapeRecord>();
            // For a group record with Left 100, Top 50, Right 600 and Bottom 450, this gives
            // origin "100,50" and size "500,400".
            m_coordOrigin = groupShapeRecord.Left.ToString() + "," + groupShapeRecord.Top.ToString();
            m_coordSize = (groupShapeRecord.Right - groupShapeRecord.Left).ToString() + "," + (groupShapeRecord.Bottom - groupShapeRecord.Top).ToString();

            m_fill = GetColor(this.m_properties.FillInfo.ColorValue, hostInfo);
            m_fillOpacity = this.m_properties.FillInfo.ColorOpacity;
            m_stroke = GetColor(this.m_properties.StrokeInfo.ColorValue, hostInfo);
            m_strokeWidth = this.m_properties.StrokeInfo.Width.ToString();

            // Opacity is put in front as lowercase, unpadded hex only when the fill is partly
            // transparent, so opacity 128 on "FF0000" gives "80FF0000", while 10 would add just
            // "a".
            if (!String.IsNullOrEmpty(m_fill) && m_fillOpacity != 255 && m_fillOpacity != 0)
            {
                m_fill = System.Convert.ToString(m_fillOpacity, 16) + m_fill;
            }
            m_rotation = m_properties.GeometryInfo.Rotation;
            if (m_properties.HasMetroBlob == true && shapeRecord.Instance != 100)
            {
                m_officeVersion = ShapeOfficeVersion.Version2007;
            }
            // The anchor must be read before it is normalized, and normalizing uses the rotation
            // stored just above.
            ExtractShapeAnchor(shapeContainer, hostInfo);

            NormalizeShapeAnchor();
            // A flip on exactly one axis mirrors the rotation, so 30 becomes 330. This runs after
            // normalization, so the anchor swap is based on the angle before mirroring.
            if (((this.m_flipX == true && this.m_flipY == false) || (this.m_flipX == false && this.m_flipY == true)))
            {
                if (this.m_rotation != 0)
                {
                    this.m_rotation = 360 - this.m_rotation;
                    // Written back into the shared properties so that callers reading
                    // GeometryInfo.Rotation, such as the position writer, see the mirrored angle.
                    this.m_properties.GeometryInfo.Rotation = this.m_rotation;
                }
            }
        }


        /// <summary>
        /// Method to extract shape anchor from shape container.
        /// </summary>
        /// <param name="shapeContainer"></param>
        private void ExtractShapeAnchor(ShapeContainer shapeContainer, IHostInfo hostInfo)
        {
            m_anchor = WordBinaryUtil.GetShapeAnchor(shapeContainer, hostInfo);
        }

        /// <summary>
        /// Function to normalize the shape anchor if required.
        /// </summary>
        private void NormalizeShapeAnchor()
        {
            // Negative angles are shifted once by 360, so -30 becomes 330, but anything below -360
            // stays negative and misses the swap ranges.
            if (m_rotation < 0)
            {
                m_rotation += 360;
            }
            // For angles in [45,135) or [225,315), width and height trade places: a 200 by 100 box
            // becomes 100 wide and 200 tall, and its top-left corner is the old bottom-left corner
            // rotated 90 degrees about the box center.
            if ((m_rotation >= 45 && m_rotation < 135) || (m_rotation >= 225 && m_rotation < 315))
            {
                float width = m_anchor.Right - m_anchor.Left;
                float height = m_anchor.Bottom - m_anchor.Top;
                System.Drawing.PointF tempPointF = new System.Drawing.PointF(m_anchor.Left, m_anchor.Bottom);
                OfficeBinaryUtil.RotatePoint(90, ref tempPointF, m_anchor.Left + (width / 2), m_anchor.Top + (height / 2));
                m_anchor = new ShapeAnchor(tempPointF.X, tempPointF.Y, tempPointF.X + height, tempPointF.Y + width);
            }
        }


        /// <summary>
        /// Function to get the color as string as rgb(red,green,blue);
        /// </summary>
        /// <param name="colorValue">Uint color value to be converted.</param>
        /// <returns></returns>
        private string GetColor(uint? colorValue, IHostInfo hostInfo)
        {
            // A null color yields an empty string, and any other value goes to the Word color
            // lookup.
            if (colorValue.HasValue == false || colorValue.HasValue == false)
            {
                return String.Empty;
            }
            return WordBinaryUtil.GetRgbColor(colorValue.Value, hostInfo);
        }

        /// <summary>
        /// Builds a Picture holding one VML group whose id is "_x0000_s" followed by the shape id,
        /// so shape id 1025 gives "_x0000_s1025".
        /// </summary>
        public override OpenXmlElement BuildOpenXmlElement()
        {
            Picture picture = new Picture();
            DocumentFormat.OpenXml.Vml.Group group = new DocumentFormat.OpenXml.Vml.Group()
            {
                Id = new StringValue("_x0000_s" + this.m_shapeId),
            };

            string adjustments = String.Empty;
            foreach (string adj in m_adjustments)
            {
                adjustments += adj + ",";
            }
            if (adjustments.Length > 0)
            {
                adjustments = adjustments.Remove(adjustments.Length - 1);
            }

            bool floatFlag = true;
            string style = String.Empty;

            // Anchor values are divided by PtToPx and written with invariant culture, so the
            // decimal separator is always a dot. A width of 133 pixels gives 100pt, and a zero or
            // negative size is left out.
            float shapeWidth = (float)((m_anchor.Right - m_anchor.Left) / BinaryDrawingConverter.PtToPx);
            if (shapeWidth > 0)
            {
                style += "width:" + shapeWidth.ToString(CultureInfo.InvariantCulture) + "pt;";
            }

            float shapeHeight = (float)((m_anchor.Bottom - m_anchor.Top) / BinaryDrawingConverter.PtToPx);
            if (shapeHeight > 0)
            {
                style += "height:" + shapeHeight.ToString(CultureInfo.InvariantCulture) + "pt;";
            }

            // Margins are always written, even when zero or negative; a Left of 13.3 gives a
            // margin-left of about 10pt.
            float marginLeft = (float)(m_anchor.Left / BinaryDrawingConverter.PtToPx);
            style += "margin-left:" + marginLeft.ToString(CultureInfo.InvariantCulture) + "pt;";

            float marginTop = (float)(m_anchor.Top / BinaryDrawingConverter.PtToPx);
            style += "margin-top:" + marginTop.ToString(CultureInfo.InvariantCulture) + "pt;";

            if (m_rotation != 0)
            {
                style += "rotation:" + m_rotation.ToString(CultureInfo.InvariantCulture) + ";";
            }

            // Both flips give "flip:x y;", a horizontal flip alone gives "flip:x ;" and a vertical
            // flip alone gives "flip:y;".
            if (m_flipX == true || m_flipY == true)
            {
                style += "flip:" + (this.m_flipX == true ? "x " : "") + (this.m_flipY == true ? "y" : "") + ";";
            }
            style += "position:" + (floatFlag == false ? "static" : "absolute") + ";";

            group.Style = new StringValue(style);
            group.CoordinateOrigin = this.m_coordOrigin;
            group.CoordinateSize = this.m_coordSize;

            if (group.GetType() == typeof(DocumentFormat.OpenXml.Vml.Group))
            {
                picture.Append(group);
            }

            return picture;
        }
        #endregion
    }
}
