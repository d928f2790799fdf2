/*
 * Turns a preset shape's VML path string into drawing output. A subclass's InitializePathString
 * supplies m_vmlPath and m_coordSize, and the default constructor then resolves guidelines through
 * a VMLPathDecoder into m_pathParameters. ExtractShapeInformation reads an OpenXML shape element
 * for adjustment values, size, offsets and flips. Draw then copies the fill, stroke and transform
 * state onto the decoder before writing. When m_shape is set, Draw uses its path parameters and
 * coordinate size instead of this object's own, and once a transform is read it also uses its
 * decoder.
 */
using System.Linq;
using System.Xml.Linq;
using System.Xml;
using System;
using RallaRen.VML;
using System.Drawing;

using a = global::DocumentFormat.OpenXml.Drawing;
using a14 = global::DocumentFormat.OpenXml.Office2010.Drawing;
using p = global::DocumentFormat.OpenXml.Drawing;
using p14 = global::DocumentFormat.OpenXml.Office2010.PowerPoint;

namespace RallaRen
{
    abstract class PresetShapeBase : DrawingMLShape
    {
        /// <summary>
        /// Draw replaces this decoder's matrix, brush and stroke on every call, so those settings
        /// do not carry over from one draw to the next.
        /// </summary>
        public RallaRen.VML.VMLPathDecoder PathDecoder;

        protected string m_vmlPath;

        /// <summary>
        /// Coordinate space the path is expressed in, set by InitializePathString alongside
        /// m_vmlPath.
        /// </summary>
        protected PointF m_coordSize;

        /// <summary>
        /// Path parameters resolved from m_vmlPath by InitializeShape; Draw uses them only when
        /// m_shape is null.
        /// </summary>
        string[] m_pathParameters;

        protected VMLShape m_shape = null;

        protected abstract void InitializePathString();

        /// <summary>
        /// Number of adjustment values parsed into m_adjValues; it is reset to 0 when any guide
        /// formula is not a plain value.
        /// </summary>
        protected short m_adjLength;

        protected int[] m_adjValues;

        public PresetShapeBase() : base()
        {
            // Must run before InitializeShape, which reads m_vmlPath; the decoder must also exist
            // before InitializeShape uses it.
            InitializePathString();
            PathDecoder = new VMLPathDecoder(false);
            InitDefaultColors();
            InitializeShape();
            m_adjLength = 0;

        }

        /// <summary>
        /// Sets m_shape so that Draw takes its path from the VMLShape. No path string is
        /// initialized, and PathDecoder stays unset until ExtractShapeInformation copies the
        /// VMLShape's decoder on reading a transform.
        /// </summary>
        public PresetShapeBase(bool dummy) : base()
        {
            m_shape = new VMLShape(null, null);      
            m_adjLength = 0;
            
        }

        protected void InitializeShape()
        {
            m_pathParameters = PathDecoder.ReplaceGuidelines(m_vmlPath);
        }

        public override void Draw(XmlWriter pen, bool leaveMargin)
        {
            PathDecoder.matrix.HasTransform = true;
            // Width and height are rebuilt from the stored half extents: a 200 by 100 pixel shape
            // stores centers 100 and 50 and gets a 200 by 100 matrix here.
            PathDecoder.matrix = new VMLMatrix(m_centerX * 2, m_centerY * 2, m_offsetX,  m_offsetY, m_rot);
            PathDecoder.Brush = new VMLBrush();

            // With no fill mode the brush is marked absent; any other mode fills with m_fill.
            if(m_fillType == a.PathFillModeValues.None)                    
            {            
                PathDecoder.Brush.Exists = false;
            }
            else
            {
                PathDecoder.Brush.Exists = true;
                PathDecoder.Brush.FillColor = m_fill;
            }

            PathDecoder.Stroke = new VMLStroke();
            if(m_isStroked)
            {
                PathDecoder.Stroke.Exists = true;
                PathDecoder.Stroke.Value = m_strokeColor;
                PathDecoder.Stroke.Weight = m_strokeWidth;
            }
            else
            {
                PathDecoder.Stroke.Exists = false;
            }

            if (leaveMargin)
            {
                PathDecoder.PositionAttributtes.Add("leave-margin-sp", System.Boolean.TrueString);
            }
            if (m_shape == null)
            {
                PathDecoder.Draw(pen, m_pathParameters, m_coordSize);
                return;
            }
            PathDecoder.Draw(pen, m_shape.PathParameters, m_shape.CoordinateSize);
        }

        public override void ExtractShapeInformation(DocumentFormat.OpenXml.OpenXmlElement shape)
        {
            if (shape == null)
                return;
            
                // Only the first adjustment list is read, and each guide must have the form "val
                // N": for example "val 50000" splits into two tokens and stores 50000.
                var adjustment = shape.Descendants<p.AdjustValueList>();
                if (adjustment.Count() != 0)
                {
                    var avloperation = adjustment.First();
                    // Starts at -1 so that the pre-increment below writes the first value at index
                    // 0.
                    int count = -1;
                    m_adjLength = 0;
                    var adjustmentguides = avloperation.Descendants<p.ShapeGuide>();
                    if (adjustmentguides.Count() != 0)
                    {
                        m_adjValues = new int[adjustmentguides.Count()];                    
                    }
                    foreach (var adjustmentguide in adjustmentguides)
                    {
                        var formula = adjustmentguide.Formula.Value.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                        if (formula[0] != "val") // Guide formula not supported
                        {
                            ErrorHandler.ReportError(new System.NotSupportedException("Unsupported formula type in adjustment definition " + formula[0]));
                            // A single unsupported formula discards every value read so far by
                            // reporting a length of zero.
                            m_adjLength = 0;
                            break;
                        }
                        m_adjValues[++count] = System.Int32.Parse(formula[1]);
                        m_adjLength++;
                    }
                }
                var presetgeometry = shape.Descendants< p.PresetGeometry>();
                if(presetgeometry.Count() != 0)
                {
                    // Resets the path string and coordinate size from the subclass.
                    InitializePathString();
                }

                var xfrm2ds = shape.Descendants< p.Transform2D>();
                if (xfrm2ds.Count() != 0)
                {
                    var xfrm2d = xfrm2ds.First();

                    SetTransformInformation(xfrm2d);

                    if (xfrm2d.Extents != null)
                    {
                        // Half the extent in pixels is stored as the center, and Draw doubles it
                        // back.
                        m_centerX = DrawingUtil.EMUToPixel(xfrm2d.Extents.Cx) / 2;
                        m_centerY = DrawingUtil.EMUToPixel(xfrm2d.Extents.Cy) / 2;
                    }

                    bool flipH = false;
                    bool flipV = false;

                    // A present flip attribute counts as flipped only when its value is true.
                    if (xfrm2d.HorizontalFlip != null)
                    {
                        flipH = xfrm2d.HorizontalFlip.Value;
                    }

                    if (xfrm2d.VerticalFlip != null)
                    {
                        flipV = xfrm2d.VerticalFlip.Value;
                    }
                    // When a VMLShape is attached, flips go to its decoder, and Draw uses that
                    // decoder from then on.
                    if (m_shape != null)
                        PathDecoder = m_shape.PathDecoder;

                    PathDecoder.FlipX = flipH;
                    PathDecoder.FlipY = flipV;
                
                }
            
        }

    }
}
