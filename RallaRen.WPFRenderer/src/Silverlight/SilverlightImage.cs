/*
 * Renders a raster image element from its attributes: either a native format decoded by WPF, or a
 * JBIG2 bitmap decoded through JBIG4NET and then recoloured. Draw must run before VisualElement is
 * used. It reads size, flip and position attributes, loads base64 bytes from an inline data:,
 * source or from the ResourceMap, and sets a single render transform. A failure while loading
 * swaps in an UnsupportedImage placeholder, which VisualElement then returns instead of the image.
 * ComputeOffset and AddClip work on the image after it has been drawn.
 */
using RallaRen.DocumentConversion.Output.Xml;
using O2S.Components.JBIG4NET;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;
using System.IO;

namespace RallaRen.Silverlight
{
    public class SilverlightImage : ShapeBase
    {
        private readonly ResourceMap m_resources;
        private Image m_image;
        /// <summary>
        /// Set when loading fails in Draw, which switches VisualElement over to the placeholder
        /// border.
        /// </summary>
        private bool m_isUnsupported;
        private ImageType m_imageType;
        public ImageType ImageType
        {
            get { return m_imageType; }
        }
        /// <summary>
        /// Position read again from the x and y attributes in Draw, separately from
        /// LayoutOptions.Anchor. It is used only when the layout is absolute.
        /// </summary>
        private double m_x;
        private double m_y;

        public Image Image
        {
            get { return m_image; }
        }

        private Border m_placeHolderBorder = new Border();

        public SilverlightImage(Dictionary<string, string> _attributes, ResourceMap resMap) : base(_attributes) 
        {
            m_resources = resMap;
            m_image = new Image();
        }

        /// <summary>
        /// Set from the flipX and flipY attributes. When true, Draw mirrors the image across its
        /// own width or height.
        /// </summary>
        private bool flipY = false;
        private bool flipX = false;

        /// <summary>
        /// draw the image
        /// </summary> 
        public override void Draw()
        {
            // Fill stretches the bitmap to the Width and Height given by the attributes, so those
            // values set the displayed size rather than the bitmap's pixel size.
            m_image.Stretch = Stretch.Fill;

            if (m_attributes.ContainsKey("x"))
            {
                double.TryParse(m_attributes["x"], out m_x);
            }

            if (m_attributes.ContainsKey("y"))
            {
                double.TryParse(m_attributes["y"], out m_y);
            }

            // image type
            if (m_attributes.ContainsKey("type") && m_attributes["type"] == "jbig2")
            {
                m_imageType = ImageType.JBIG2;
            }
            else
            {
                m_imageType = ImageType.Native;
            }

            if (m_attributes.ContainsKey("width"))
            {
                m_image.Width = Convert.ToDouble(m_attributes["width"]);
            }

            if (m_attributes.ContainsKey("height"))
            {
                m_image.Height = Convert.ToDouble(m_attributes["height"]);
            }

            if (m_attributes.ContainsKey("flipY"))
            {
                flipY = Convert.ToBoolean(m_attributes["flipY"]);
            }

            if (m_attributes.ContainsKey("flipX"))
            {
                flipX = Convert.ToBoolean(m_attributes["flipX"]);
            }

            string alt = string.Empty;
            if (m_attributes.ContainsKey("alt"))
            {
                alt = m_attributes["alt"];
            }

            // Every exception from here on, including a missing src, an unknown resource name or
            // bad base64, is caught below and turned into the placeholder.
            try
            {
                // look for source attribute
                if (m_attributes.ContainsKey("src"))
                {
                    String base64String = null;
                    byte[] bytes = null;
                    BitmapImage src = new BitmapImage();
                    var resName = m_attributes["src"];
                    // A source longer than the six-character data:, prefix is treated as inline
                    // base64; otherwise it names a resource whose Src holds the base64 text. When
                    // neither matches, base64String stays null and FromBase64String throws, which
                    // also ends in the placeholder.
                    if (resName.Length > 6 && resName.StartsWith("data:,"))
                    {
                        base64String = resName.Substring("data:,".Length);
                    }
                    else if (m_resources.ContainsKey(resName))
                    {
                        base64String = ((ImageResource)m_resources[resName]).Src;
                    }
                    bytes = Convert.FromBase64String(base64String);
                    // Stored before decoding, so it holds the raw bytes even if the image data
                    // later fails to decode.
                    ParsedImageBytes = bytes;
                    switch (m_imageType)
                    {
                        case ImageType.Native:
                            {
                                MemoryStream stream = new MemoryStream(bytes);
                                stream.Seek(0, SeekOrigin.Begin);
                                src.BeginInit();
                                src.StreamSource = stream;
                                src.EndInit();
                                m_image.Source = src;
                                break;
                            }
                        case ImageType.JBIG2:
                            {
                                byte[] globalData = null;

                                // process global data
                                if (m_attributes.ContainsKey("jbig2-global-data-src"))
                                {
                                    String base64GlobalDataString = null;
                                    var globalDataResName = m_attributes["jbig2-global-data-src"];
                                    if (globalDataResName.Length > 6 && globalDataResName.StartsWith("data:,"))
                                    {
                                        base64GlobalDataString = globalDataResName.Substring(6);
                                    }
                                    else if (m_resources.ContainsKey(globalDataResName))
                                    {
                                        base64GlobalDataString = ((ImageResource)m_resources[globalDataResName]).Src;
                                    }
                                    globalData = System.Convert.FromBase64String(base64GlobalDataString);
                                }

                                // globalData stays null when no jbig2-global-data-src is given,
                                // and the decoder then receives only the page bytes.
                                System.Drawing.Bitmap bmp = (new JBig2Decoder()).ConvertToBitmap(globalData, bytes);

                                if (bmp == null)
                                {
                                    throw new System.IO.InvalidDataException("Invalid jbig2 image data");
                                }

                                // By default, palette index 0 is painted white and index 1 black.
                                // The colour attributes replace these with 8-digit hex values.
                                System.Drawing.Color fgColor = System.Drawing.Color.White;
                                System.Drawing.Color bkColor = System.Drawing.Color.Black;
                                if (m_attributes.ContainsKey("back-color"))
                                {
                                    bkColor = GetDrawingColorFromHexa(m_attributes["back-color"]);
                                }
                                if (m_attributes.ContainsKey("fore-color"))
                                {
                                    fgColor = GetDrawingColorFromHexa(m_attributes["fore-color"]);
                                }

                                // Bitmap.Palette returns a copy, so the edited palette must be
                                // assigned back before the new colours take effect.
                                ColorPalette palette = bmp.Palette;
                                palette.Entries[0] = fgColor;
                                palette.Entries[1] = bkColor;

                                bmp.Palette = palette;

                                // Re-encodes the bitmap as PNG so WPF's BitmapImage can load it.
                                // The stream is rewound because Save leaves the position at the
                                // end.
                                MemoryStream bitmapStream = new MemoryStream();
                                bmp.Save(bitmapStream, ImageFormat.Png);
                                bitmapStream.Seek(0, SeekOrigin.Begin);
                                var imageBitmap = new BitmapImage();
                                imageBitmap.BeginInit();
                                imageBitmap.StreamSource = bitmapStream;
                                imageBitmap.EndInit();
                                m_image.Source = imageBitmap;
                                
                                break;
                            }

                    }
                }
                else
                {
                    throw new Exception();
                }
            }
            catch (Exception)
            {
                // The placeholder gets the image's width, height and alt text. It copies
                // m_image.RenderTransform as it stands now, before the flip and position transform
                // below is built.
                m_isUnsupported = true;

                // create a placeholder
                UnsupportedImage upi = new UnsupportedImage();
                upi.Draw(new Size(m_image.Width, m_image.Height), alt);
                m_placeHolderBorder = (Border)upi.VisualElement;
                m_placeHolderBorder.RenderTransform = m_image.RenderTransform;
            }

            // apply clip if needed
            if (m_attributes.ContainsKey("clip") && !string.IsNullOrEmpty(m_attributes["clip"]))
            {
                Rect clip = ParseBoundingBox(m_attributes["clip"]);
                SetCrop(ref m_image, clip);
            }

            //Draw rotation
            Matrix TransformMatrix = new Matrix();
            MatrixTransform MatrixTrans = new MatrixTransform();

            TransformGroup transGrp = new TransformGroup();
            // Scaling by -1 and then translating back by the size keeps a flipped image inside its
            // box: with Width 100 and flipX, x=10 goes to -10 and then to 90.
            if (flipX || flipY)
            {
                ScaleTransform scaleTrans = new ScaleTransform();
                TranslateTransform tranTrans = new TranslateTransform();
                if (flipY)
                {
                    tranTrans.Y = m_image.Height;
                    scaleTrans.ScaleY = -1;
                }
                if (flipX)
                {
                    tranTrans.X = m_image.Width;
                    scaleTrans.ScaleX = -1;
                }
                transGrp.Children.Add(scaleTrans);
                transGrp.Children.Add(tranTrans);
            }
            // Only absolute layout moves the image to (x, y); inline images keep a zero offset.
            if (this.LayoutOptions.Position == Position.Absolute)
            {
                TransformMatrix.OffsetX = m_x;
                TransformMatrix.OffsetY = m_y;
            }

            MatrixTrans.Matrix = TransformMatrix;
            transGrp.Children.Add(MatrixTrans);
            // TransformGroup.Value multiplies the children in the order added (flip scale, flip
            // translation, position), and the product is stored as one MatrixTransform.
            m_image.RenderTransform = new MatrixTransform { Matrix = transGrp.Value };

        }

        /// <summary>
        /// Applies only the linear part of the shape's Transform, ignoring its offsets, to the four
        /// corners of fe. fe must be an Image, or the cast throws. Returns how far the corners
        /// reach left and up of the origin, never negative. For a 100x50 image and a 90° matrix
        /// (M12=1, M21=-1), the corners become (0,0), (0,100), (-50,100) and (-50,0), giving (50,
        /// 0).
        /// </summary>
        public override Point ComputeOffset(FrameworkElement fe)
        {
            Point[] vertices = new Point[4];
            
            Matrix rotMatrix = new Matrix();
            Image img = (Image)fe;

            //Vertices of the image rectangle 
            vertices[0] = new Point(0, 0);  // top-left
            vertices[1] = new Point(img.Width, 0); // top-right
            vertices[2] = new Point(img.Width, img.Height);    // bottom-right
            vertices[3] = new Point(0, img.Height);     // bottom-left

            //transform components
            rotMatrix.M11 = this.Transform.Matrix.M11;
            rotMatrix.M12 = this.Transform.Matrix.M12;
            rotMatrix.M21 = this.Transform.Matrix.M21;
            rotMatrix.M22 = this.Transform.Matrix.M22;

            // apply the rotation to all the vertices 
            for (int i = 0; i < 4; i++)
            {
                vertices[i] = rotMatrix.Transform(vertices[i]);
            }

            // the offsets for the rotated textbox where the x and y are translated negatively
            double offsetXR = 0; 
            double offsetYR = 0;
         
            for (int i = 0; i < 4; i++)
            {
                if (vertices[i].X < offsetXR)
                {
                    offsetXR = vertices[i].X;
                }
                if (vertices[i].Y < offsetYR)
                {
                    offsetYR = vertices[i].Y;
                }
            }


            // calculate the offset for the rotated image
            if (offsetXR < 0)
            {
                offsetXR = -offsetXR;
            }
            if (offsetYR < 0)
            {
                offsetYR = -offsetYR;
            }
            return new Point(offsetXR, offsetYR);
        }

        public override FrameworkElement VisualElement
        {
            get 
            {
                if (m_isUnsupported)
                    return m_placeHolderBorder;
                else
                    return m_image; 
            }
        }

        /// <summary>
        /// The image has no child elements, so both loading overloads do nothing.
        /// </summary>
        public override void LoadVisualChildren()
        {

        }

        public override void LoadVisualChildren(Canvas front, Canvas back)
        {

        }

        /// <summary>
        /// Assigning Clip replaces any crop rectangle that Draw set from the clip attribute, so
        /// calling this after Draw overrides that crop.
        /// </summary>
        public override void AddClip(SilverlightPath clipPath)
        {
            m_image.Clip = CopyPathGeom(clipPath);
        }

		/// <summary>
		/// Builds a closed path through the bounding box's top-left, top-right, bottom-right and
		/// bottom-left corners; the closing edge back to the start is implied by IsClosed.
		/// </summary>
		private void SetCrop(ref Image img, Rect clipPath) 
        {
            PathFigure fig = new PathFigure();
            fig.IsClosed = true;
            fig.StartPoint = new Point(clipPath.X,clipPath.Y);
            LineSegment seg1 = new LineSegment();
            LineSegment seg2 = new LineSegment();
            LineSegment seg3 = new LineSegment();
            seg1.Point = new Point(clipPath.Right, clipPath.Top);
            seg2.Point = new Point(clipPath.Right, clipPath.Bottom);
            seg3.Point = new Point(clipPath.Left, clipPath.Bottom);
            PathSegmentCollection seglist = new PathSegmentCollection();
            seglist.Add(seg1);
            seglist.Add(seg2);
            seglist.Add(seg3);
            fig.Segments = seglist;

            PathFigureCollection figcollection = new PathFigureCollection();
            figcollection.Add(fig);
            PathGeometry geom = new PathGeometry();
            geom.Figures = figcollection;
            img.Clip = geom;
        }

        /// <summary>
        /// Reads an 8-digit hex string as alpha, red, green and blue pairs: "FF00FF00" gives A=255,
        /// R=0, G=255, B=0. A string shorter than eight characters makes Substring throw.
        /// </summary>
        private Color GetColorFromHexa(string hexaColor)
        {
            return Color.FromArgb(
                Convert.ToByte(hexaColor.Substring(0, 2), 16),
                Convert.ToByte(hexaColor.Substring(2, 2), 16),
                Convert.ToByte(hexaColor.Substring(4, 2), 16),
                Convert.ToByte(hexaColor.Substring(6, 2), 16));
        }

        /// <summary>
        /// Uses the same ARGB hex layout as GetColorFromHexa, but produces a System.Drawing colour
        /// for the JBIG2 palette.
        /// </summary>
        private System.Drawing.Color GetDrawingColorFromHexa(string hexaColor)
        {
            return System.Drawing.Color.FromArgb(
                (int)Convert.ToByte(hexaColor.Substring(0, 2), 16),
                (int)Convert.ToByte(hexaColor.Substring(2, 2), 16),
                (int)Convert.ToByte(hexaColor.Substring(4, 2), 16),
                (int)Convert.ToByte(hexaColor.Substring(6, 2), 16));
        }

        /// <summary>
        /// Bytes decoded from the last src read by Draw. It stays null until a source string has
        /// decoded from base64.
        /// </summary>
        public byte[] ParsedImageBytes { get; private set; }
    }
}
