using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using RallaRen.DocumentConversion;

namespace RallaRen
{

    /// <summary>
    /// Holds the drawing state that is saved and restored around the content; Clone produces an
    /// independent copy for each save.
    /// </summary>
    class GraphicState
    {
        private readonly PDFDocument m_doc;
        private double m_miterLimit;
        private int m_lineCapStyle;
        private int m_lineJoinStyle;

        /*
       *	Last graphic state parameters dictionary used.
       */
        private GraphicStateParameters m_graphicStateParameters;
        public GraphicStateParameters GraphicStateParameters
        {
            get { return m_graphicStateParameters;  }
            // Setting parameters pushes their alpha onto the current stroke and fill colours;
            // setting null leaves the alpha already applied on those colours.
            set
            {
                m_graphicStateParameters = value;
                if (m_graphicStateParameters != null)
                {
                    if (m_stroke != null)
                    {
                        m_stroke.SetAlpha(m_graphicStateParameters.CA);
                    }
                    if (m_color != null)
                    {
                        m_color.SetAlpha(m_graphicStateParameters.ca);
                    }
                }
            }
        }

        private int m_textRenderingMode;

        /*
        * Graph information that contains a transform matrix.
        * This matrix is not to be confused with transform matrices made
        * by .NET as it keeps track of the inversion of the .NET transform
        * space.
        */
        private Matrix m_matrix = new Matrix();

        /*
           * Contains the current color space we're using for fonts.
           */
        private PDFColorSpace m_colorSpace =
            new PDFColorSpace(ColorSpaceValue.DeviceGray);

        /*
        * Stores Properties about the currently set font.
        */
        private FontInfo m_fontInfo;

        /*
        * Color space for strokes
        */
        private PDFColorSpace m_strokeColorSpace =
            new PDFColorSpace(ColorSpaceValue.DeviceGray);

        /*
        * Current color for filling
        */
        private PDFColor m_color = new PDFColor(Color.Black);

        /*
        * Current color for strokes
        */
        private PDFColor m_stroke = new PDFColor(Color.Black);

        /*
        * The current scaling for the language.
        */
        private float m_scaling = 1f;

        /*
      * A string containing the dash array.
      */
        private string m_dashArray = string.Empty;

        /*
        * The current width of the lines.
        */
        private double m_lineWidth = 1;


        public GraphicState(PDFDocument doc)
        {
            m_doc = doc;
        }

        public GraphicState Clone()
        {
            GraphicState clone = new GraphicState(m_doc);
            // Colours and spaces are deep-cloned because the alpha setters mutate them, and
            // sharing would leak alpha back into the saved state.
            clone.CurrentColorSpace = this.CurrentColorSpace.Clone();
            clone.CurrentColor = this.CurrentColor.Clone();
            clone.CurrentStrokeColorSpace = CurrentStrokeColorSpace.Clone();
            clone.CurrentStrokeColor = CurrentStrokeColor.Clone();

            // The matrix is copied by its elements, so transforms applied to the clone leave the
            // original untouched.
            clone.CurrentTransform = new Matrix(CurrentTransform.Elements[0], CurrentTransform.Elements[1],
                                                CurrentTransform.Elements[2], CurrentTransform.Elements[3],
                                                CurrentTransform.Elements[4], CurrentTransform.Elements[5]);

            clone.LineWidth = LineWidth;
            clone.TextRenderingMode = TextRenderingMode;
            // FontInfo is shared by reference, not copied.
            clone.m_fontInfo = this.FontInfo;
            clone.m_scaling = this.Scaling;
            clone.DashArray = this.DashArray;
            clone.LineJoinStyle = this.LineJoinStyle;
            clone.LineCapStyle = this.LineCapStyle;
            clone.MiterLimit = this.MiterLimit;
            // Assigning through the property reapplies the copied alpha to the cloned colours.
            clone.GraphicStateParameters = this.GraphicStateParameters == null ? null : new GraphicStateParameters(this.GraphicStateParameters);
            clone.IsInTransparencyGroupMode = IsInTransparencyGroupMode;
            return clone;
        }

        public void MarkForTransparencyGroup()
        {
            IsInTransparencyGroupMode = true;
        }

        /*
        * Get/Set the current transformation matrix. This matrix is the
        * concatenation of the default transformation matrix (Used to
        * convert from PDF coordinates to .NET Coordinates) and any
        * additional matrices applied by the PDF engine (for example,
        * using the cm operator).
        * @param tran	the new transformation matrix.
        */
        public Matrix CurrentTransform
        {
            set { m_matrix = value; }
            get { return m_matrix; }
        }

        /*
        * Retrieves the color space currently set for the strokes.
        */
        public PDFColorSpace CurrentStrokeColorSpace
        {
            set { m_strokeColorSpace = value; }
            get { return m_strokeColorSpace; }
        }

        /*
       * Retrieves the color for the strokes.
       */
        public PDFColor CurrentStrokeColor
        {
            set 
            { 
                // The incoming colour object itself is mutated by SetAlpha, so callers should not
                // pass a colour they share elsewhere.
                m_stroke = value;
                if (m_graphicStateParameters != null)
                {
                    m_stroke.SetAlpha(m_graphicStateParameters.CA);
                }
            }
            get { return m_stroke; }
        }

        /*
        * Retrieves the current color space set for the non-stroked
        * backgrounds(ex: images and fill colors)
        */
        public PDFColorSpace CurrentColorSpace
        {
            set { m_colorSpace = value; }
            get { return m_colorSpace; }
        }

        /*
        * Retrieves the color currently set for the background.
        */
        public PDFColor CurrentColor
        {
            set
            {
                m_color = value;
                if (m_graphicStateParameters != null)
                {
                    m_color.SetAlpha(m_graphicStateParameters.ca);
                }
            }
            get { return m_color; }
        }

        /*
         * Get/Set the current line width
         * @param width	the new line width in inches.
         */
        public double LineWidth
        {
            set { m_lineWidth = value; }
            get { return m_lineWidth; }
        }

        /*
        * Get/Set the current rendering mode.
        * @param mode the new text rendering mode.
        */
        public int TextRenderingMode
        {
            set { m_textRenderingMode = value; }
            get { return m_textRenderingMode; }
        }

        /*
        * Gets/Sets the current font information
        * @param info new font information
        */
        public FontInfo FontInfo
        {
            set { m_fontInfo = value; }
            get { return m_fontInfo; }
        }

        /*
        * Get/Set the current horizontal glyph scaling
        * @param percent			the new glyph scaling.
        */
        public float Scaling
        {
            set { m_scaling = value; }
            get { return m_scaling; }
        }

        /*
        * Get/Set the current dash array.
        * @param dashArray		the new dash array.
        */
        public string DashArray
        {
            set { m_dashArray = value; }
            get { return m_dashArray; }
        }

        /*
        * Get/Set the current line cap style.
        * @param val	the new cap style
        */
        public int LineCapStyle
        {
            set { m_lineCapStyle = value; }
            get { return m_lineCapStyle; }
        }

        /*
        * Get/Set the current line join style.
        * @param style	the new line join style.
        */
        public int LineJoinStyle
        {
            set { m_lineJoinStyle = value; }
            get { return m_lineJoinStyle; }
        }

        /*
        * Get/Set the current miter limit
        * The miter limit is the maximum ratio of the miter length to the line
        * width. When the limit is exceeded, the join is converted from a miter
        * to a bevel.
        * @return miter limit
        */
        public double MiterLimit
        {
            set { m_miterLimit = value; }
            get { return m_miterLimit; }
        }

        public bool IsInTransparencyGroupMode { get; private set; }

        public void ProcessGsOperator(string argument, PDFResources resources)
        {
            // The operand is the ExtGState name with whitespace removed; only entries stored as
            // indirect references are looked up.
            String crtOperand = argument.ToString().Trim();
            IndirectRef extGStateIRef = null;

            //We search for the ExtGState resource dictionary
            DictionaryObject extGStateDict = resources.GetResource("ExtGState");
            if (extGStateDict != null)
            {
                //If we found and ExtGState resource dictionary, we search for the actual graphics state parameters dictionary
                extGStateIRef = extGStateDict.GetValue(crtOperand) as IndirectRef;
                if (extGStateIRef != null)
                {
                    DictionaryObject graphicsStateParametersDictionary = m_doc.GetPdfObject(extGStateIRef) as DictionaryObject;

                    // Throws if the reference does not resolve to a dictionary.
                    PDFObject smask = graphicsStateParametersDictionary.GetValue("SMask");
                    // Only an indirect SMask triggers the warning; the mask itself is never
                    // applied, and constant alpha is used in its place.
                    if (smask != null &&
                        smask.ObjType == PDFObject.ObjectType.IndirectReference)
                    {
                        Logger.Warn(string.Format("Graphics state dictionary '{0}' contains 'SMask' parameter which is not supported. Constant alpha parameters ('ca' and 'CA') will be used instead.",
                            graphicsStateParametersDictionary));
                    }

                    GraphicStateParameters graphicStateParameters = new GraphicStateParameters(graphicsStateParametersDictionary);
                    // Inside a transparency group, once earlier parameters exist, the alpha is
                    // forced to half, whatever ca and CA say; the first gs in a group keeps its
                    // own values.
                    if (IsInTransparencyGroupMode && GraphicStateParameters != null)
                    {
                        graphicStateParameters.ca = 0.5;
                        graphicStateParameters.CA = 0.5;
                    }
                    GraphicStateParameters = graphicStateParameters;
                }
            }
        }
    }
}
