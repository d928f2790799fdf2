/*
 * Writes an absolutely positioned rectangle with an optional solid fill into the fixed-document
 * output. Position, size and z-index come from the constructor, and the fill colour from SetFill.
 * Write adds placement attributes to the element the caller has open, then a rect child with its
 * bounding box and fill.
 */
using System;
using System.Globalization;
using System.Xml;
using RallaRen.DocumentConversion;
using RallaRen.LayoutEngine;

namespace RallaRen
{
    class RectShape : DrawingObject
    {
        private float m_x;
        private float m_y;
        private float m_width;
        private float m_height;

        string m_fillColor = string.Empty;
        string m_strokeColor = string.Empty;

        public RectShape(float x, float y, float width, float height, long zIndex)
        {
            m_x = x;
            m_y = y;
            m_width = width;
            m_height = height;
            m_zIndex = zIndex;
        }

        public RectShape(ShapeContainer shapeContainer)
        {
        }

        public void SetFill(String fill)
        {
            m_fillColor = fill;
        }

        public void SetStroke(String stroke)
        {
            m_strokeColor = stroke;
        }

        public override void Write(XmlWriter xmlWriter)
        {
            xmlWriter.WriteAttributeString("z-index", m_zIndex.ToString());
            xmlWriter.WriteAttributeString("pos", "absolute");
            // Invariant culture keeps the decimal separator a period regardless of the current
            // locale.
            xmlWriter.WriteAttributeString("x", m_x.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("y", m_y.ToString(CultureInfo.InvariantCulture));
            // center-x and center-y are half the width and height; for example, a width of 100
            // gives 50.
            xmlWriter.WriteAttributeString("center-x", (m_width / 2f).ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("center-y", (m_height / 2f).ToString(CultureInfo.InvariantCulture));

            xmlWriter.WriteStartElement("rect");
            // bb lists x, y, width and height separated by a comma and a space, for example 10,
            // 20, 100, 50.
            xmlWriter.WriteAttributeString("bb", m_x.ToString(CultureInfo.InvariantCulture) + ", " + m_y.ToString(CultureInfo.InvariantCulture) + ", " + m_width.ToString(CultureInfo.InvariantCulture) + ", " + m_height.ToString(CultureInfo.InvariantCulture));

            // Only colour strings of six or eight hex digits produce a fill; any other length,
            // including the empty default, writes none. With eight digits alpha comes first:
            // 80FF0000 gives a 128, r 255, g 0, b 0.
            if ((m_fillColor.Length == 6) || (m_fillColor.Length == 8))
            {
                // write fill element
                xmlWriter.WriteStartElement("fill");

                xmlWriter.WriteStartElement("color");
                
                if (m_fillColor.Length == 8)
                {
                    xmlWriter.WriteAttributeString("a",
                        Byte.Parse(m_fillColor.Substring(0, 2),
                            NumberStyles.HexNumber).ToString());

                    // Dropping the alpha pair leaves the six digits that the r, g and b parsing
                    // below expects.
                    m_fillColor = m_fillColor.Substring(2);
                }

               xmlWriter.WriteAttributeString("r",
                    Byte.Parse(m_fillColor.Substring(0, 2),
                        NumberStyles.HexNumber).ToString());

                xmlWriter.WriteAttributeString("g",
                    Byte.Parse(m_fillColor.Substring(2, 2),
                        NumberStyles.HexNumber).ToString());

                xmlWriter.WriteAttributeString("b",
                    Byte.Parse(m_fillColor.Substring(4, 2),
                        NumberStyles.HexNumber).ToString());

                xmlWriter.WriteEndElement();

                xmlWriter.WriteEndElement();
            }


            xmlWriter.WriteEndElement();
        }

        public override void Parse()
        {
            
        }

        /// <summary>
        /// Has no anchor: the getter returns null and assigned values are discarded.
        /// </summary>
        public override PptObjectAnchor Anchor
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
    }
}
