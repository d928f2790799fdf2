/*
 * An embedded picture. Parse takes the anchor, picks the picture bytes from the document's picture
 * list, and reads crop fractions and a rotation from the shape properties. Write enlarges the
 * place-holder rectangle so that, once the crop edges are cut away, the visible part matches the
 * place holder. It writes a drawing element whose CDATA holds an img tag with a clip, an identity
 * transform and the picture as base64 data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace RallaRen
{
    internal class PictureObject : DrawingObject
    {
        byte[] m_pictureBytes;
        ClipHolder m_clip;
        float m_rotateAngle;

        public PictureObject(OBJ obj)
            :
            base(obj)
        {
        }

        public override void Parse(XlsDocument xlsDocument, XlsSheet xlsSheet)
        {
            ShapeContainer shapeContainer = m_drawingRecord as ShapeContainer;
            if (shapeContainer == null) return;

            IEnumerable<ShapeProperties> properties = shapeContainer.GetChildren<ShapeProperties>();

            ExtractAnchor(xlsSheet, shapeContainer);
            // Without an anchor no properties are read, so the picture keeps no bytes.
            if (m_anchor == null) return;

            foreach (ShapeProperties shapeProperties in shapeContainer.GetChildren<ShapeProperties>())
            {
                foreach (ShapeProperty property in shapeProperties.Properties)
                {
                    if (property.pid == ShapePropertyId.pib) //picture BLIP
                    {
                        uint op = property.op;

                        // The property value is a 1-based index. ElementAtOrDefault gives null
                        // when it falls outside the list; a value of 0, for example, maps to index
                        // -1.
                        m_pictureBytes = xlsDocument.PictureDataList.ElementAtOrDefault((int)op - 1);
                    }

                    if (property.pid == ShapePropertyId.cropFromLeft)
                    {
                        // Crop values are converted with Util.FloatFrom1616 and used as fractions
                        // of the full picture size in Write.
                        m_clip.Left = Util.FloatFrom1616(property.op);
                    }

                    if (property.pid == ShapePropertyId.cropFromTop)
                    {
                        m_clip.Top = Util.FloatFrom1616(property.op);
                    }

                    if (property.pid == ShapePropertyId.cropFromRight)
                    {
                        m_clip.Right = Util.FloatFrom1616(property.op);
                    }

                    if (property.pid == ShapePropertyId.cropFromBottom)
                    {
                        m_clip.Bottom = Util.FloatFrom1616(property.op);
                    }

                    if (property.pid == ShapePropertyId.Rotation)
                    {
                        m_rotateAngle = Util.FloatFrom1616(property.op);
                    }
                }
            }
        }

        public override void Write(XmlWriter xmlWriter, XlsDocument xlsDocument, XlsSheet xlsSheet, double xDelay, double yDelay)
        {
            PlaceHolder placeHolder = PlaceHolder.GetPlaceHolder(this);

            float left = placeHolder.X;
            float top = placeHolder.Y;
            float width = placeHolder.Width;
            float height = placeHolder.Height;

            // For a place holder 100 wide with left and right crop 0.1, the full width is 100 /
            // 0.8 = 125.
            width = width / (1 - m_clip.Left - m_clip.Right);
            height = height / (1 - m_clip.Top - m_clip.Bottom);

            xmlWriter.WriteStartElement("drawing");
            // The full picture starts left of the place holder by its cropped width, 0.1 × 125 =
            // 12.5 in that example, and is then shifted by the delay.
            xmlWriter.WriteAttributeString("x", Convert.ToString(left - m_clip.Left * width - xDelay));
            xmlWriter.WriteAttributeString("y", Convert.ToString(top - m_clip.Top * height - yDelay));
            xmlWriter.WriteAttributeString("width", Convert.ToString(width));
            xmlWriter.WriteAttributeString("height", Convert.ToString(height));

            // Unlike x and y, this translation is not shifted by the delays.
            xmlWriter.WriteAttributeString("transform", 
                String.Format("1, 0, 0, 1, {0}, {1}", (left - m_clip.Left * width).ToString(), (top - m_clip.Top * height).ToString())); 
            xmlWriter.WriteAttributeString("pos", "absolute");

            string imgTag = string.Empty;

            imgTag = "<img height=\"" + Convert.ToString(height) + "\" width=\"" + Convert.ToString(width) + "\"";
            // The clip rectangle is in full-picture units. In the example it starts at 12.5 and is
            // 125 − 12.5 − 12.5 = 100 wide, the place holder's width.
            imgTag +=
                " clip=\"" + String.Format("{0}, {1}, {2}, {3}", (m_clip.Left * width).ToString(),
                                                          (m_clip.Top * height).ToString(),
                                                          (width - m_clip.Left * width - m_clip.Right * width).ToString(),
                                                          (height - m_clip.Top * height - m_clip.Bottom * height).ToString()) + "\"";

            imgTag += " transform=\"" + String.Format("{0}, {1}, {2}, {3}, {4}, {5}", 1, 0, 0, 1, 0, 0) + "\"";

            if (m_pictureBytes != null && m_pictureBytes.Length > 0)
            {
                string imgdata = null;

                imgdata = System.Convert.ToBase64String(this.m_pictureBytes);

                // The data URI carries no media type, and without picture bytes the src attribute
                // is left out.
                imgTag += " src=\"data:," + imgdata +
                     "\"";

            }

            imgTag += "/>";

            xmlWriter.WriteCData(imgTag);

            xmlWriter.WriteEndElement();
            xmlWriter.Flush();
        }
    }
}
