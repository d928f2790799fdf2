/*
 * Drives the drawing of one slide. Parse finds the top group container under the slide's drawing
 * record and builds the group object tree; Write numbers the leaf objects for z-order and writes
 * the tree; WriteBackground adds background attributes from the fill of the slide's background
 * shape. The WriteTextBoxes flag is read by text box objects during their own Parse, so it must be
 * set before Parse runs.
 */
using System;
using RallaRen.DocumentConversion;
using RallaRen.PreviewGen.Common;

namespace RallaRen
{
    internal class SlideDrawingConverter : PptObject
    {
        private SlideRecord m_slide;
        private PptGroupObject m_mainPptGroup;
        /// <summary>
        /// Read by PptTextBoxObject.Parse through its parent chain; false skips all text box
        /// parsing.
        /// </summary>
        private bool writeTextBoxes;

        public SlideDrawingConverter(SlideRecord _slide, PptObject _parent)
        {
            m_parent = _parent;
            m_slide = _slide;
        }

        public override void Parse()
        {
            // A slide without a group container keeps the main group null.
            GroupContainer groupContainer = m_slide.GetChild<PPDrawing>().GetChild<DrawingGroupContainer>().GetChild<GroupContainer>();
            if (groupContainer == null)
            {
                return;
            }

            m_mainPptGroup = new PptGroupObject(groupContainer);
            m_mainPptGroup.Parent = this;
            m_mainPptGroup.Parse();
        }

        public override void Write(System.Xml.XmlWriter xmlWriter)
        {
            // Z-order is assigned just before writing, using depth-first order across nested
            // groups. Nothing is written when Parse found no main group.
            if (m_mainPptGroup == null)
            {
                return;
            }
            long zIndex = 0;
            AddZIndexInformation(m_mainPptGroup, ref zIndex);
            m_mainPptGroup.Write(xmlWriter);
        }

        /// <summary>
        /// Writes attributes onto whatever element the caller has open, so it must be called after
        /// a start element and before any content is written.
        /// </summary>
        public void WriteBackground(System.Xml.XmlWriter xmlWriter, SlideRecord slide)
        {
            ShapeContainer shapeContainer = slide.BackgroundShape;
            if (shapeContainer == null)
            {
                return ;
            }

            ShapeFill shapeFill = null;
            if (shapeContainer != null)
            {
                shapeFill = new ShapeFill(shapeContainer.GetChild<ShapeProperties>());
            }

            // A missing fill or an explicit no-fill writes nothing.
            if (shapeFill == null || (shapeFill != null && shapeFill.FillType == FillType.Nothing))
            {
                return;
            }

            switch (shapeFill.FillType)
            {
                case FillType.SolidFill:
                    {
                        // A solid fill writes the resolved color only when it is non-empty.
                        string color = Util.GetRgb(shapeFill.FillValue, slide);
                        if (!string.IsNullOrEmpty(color))
                        {
                            xmlWriter.WriteAttributeString("background", color);
                        }
                    }
                    break;
                case FillType.GradientFill:
                    {
                        // A gradient collapses to one color: the channel-wise integer average of
                        // both ends, with a missing end defaulting to white. For example, FFFFFF
                        // and 000000 give 127 per channel, written as 7f7f7f.
                        string color1 = Util.GetRgb(shapeFill.FillValue, slide);
                        if (string.IsNullOrEmpty(color1))
                        {
                            color1 = "FFFFFF";
                        }
                        RGBColor rgbColor1 = new RGBColor(color1);

                        string color2 = Util.GetRgb(shapeFill.FillValue2, slide);
                        if (string.IsNullOrEmpty(color2))
                        {
                            color2 = "FFFFFF";
                        }
                        RGBColor rgbColor2 = new RGBColor(color2);
                        int red = (rgbColor1.RedByte + rgbColor2.RedByte) / 2;
                        int green = (rgbColor1.GreenByte + rgbColor2.GreenByte) / 2;
                        int blue = (rgbColor1.BlueByte + rgbColor2.BlueByte) / 2;
                        string newColor = String.Format("{0:x2}{1:x2}{2:x2}", red, green, blue);
                        if (!string.IsNullOrEmpty(newColor))
                        {
                            xmlWriter.WriteAttributeString("background", newColor);
                        }
                    }
                    break;
                case FillType.Picture:
                    {
                        byte[] pictureData = null;
                        UInt32 uOffset = shapeFill.FillValue;
                        // The fill value is mapped to a picture offset, which keys the document's
                        // picture resources; the stored base64 data is decoded and written back as
                        // a data URI.
                        long offset = GetParent<PptDocument>().PictureOffset(uOffset);
                        PictureResource picture = GetParent<PptDocument>().PptResources.GetPictureResources(offset);
                        if (picture != null)
                        {
                            pictureData = Convert.FromBase64String(picture.Data);                            
                        }

                        // A missing resource or empty data writes no attribute.
                        if (pictureData == null)
                        {
                            break;
                        }

                        if (pictureData != null)
                        {
                            if (pictureData.Length > 0)
                            {
                                xmlWriter.WriteAttributeString("background-image", "data:," + Convert.ToBase64String(pictureData));
                            }
                        }
                    }
                    break;
            }
        }

        public SlideRecord Slide
        {
            get { return m_slide; }
        }

        public bool WriteTextBoxes
        {
            get { return writeTextBoxes; }
            set { writeTextBoxes = value; }
        }

        /// <summary>
        /// Numbers the objects depth-first: every entry, group or not, takes the next number, but
        /// only non-group objects store it. For example, items A, then group G holding B and C,
        /// then D give A 1, B 3, C 4 and D 5, with 2 used up by G.
        /// </summary>
        private void AddZIndexInformation(PptGroupObject group, ref long zIndex)
        {
            foreach (DrawingObject drawing in group.DrawingObjects)
            {
                zIndex++;
                if (drawing is PptGroupObject)
                {
                    AddZIndexInformation((PptGroupObject)drawing, ref zIndex);
                }
                else
                {
                    drawing.ZIndex = zIndex;
                }
            }
        }
    }
}
