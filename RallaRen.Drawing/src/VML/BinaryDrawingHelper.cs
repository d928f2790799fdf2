/*
 * Draws one BinaryDrawingEncapsulation as XML. ExtractShapeInformation must run first. It chooses
 * between a custom path, decoded into a VMLPathDecoder with formulas, adjustments, transform,
 * flips, arrow heads and gradient, and a predefined shape handed to BinaryPredefinedShapeHelper.
 * Draw then writes whichever was chosen, and GetTextBoundingBox returns the text box computed for
 * a custom path.
 */
using System;
using System.Xml;
using System.Drawing;

using TAB_OX = DocumentFormat.OpenXml.Drawing;

namespace RallaRen.VML
{
    /// <summary>
    /// An abstraction helper class to draw the drawings by avoiding all the conversions.
    /// </summary>
    public class BinaryDrawingHelper
    {
        private VMLPathDecoder m_pathDecoder;
        private BinaryPredefinedShapeHelper m_binaryPredefShapeHelper;
        /// <summary>
        /// Path tokens after guideline and formula substitution, passed to the decoder on each
        /// Draw.
        /// </summary>
        private string[] m_parameters;
        private RectangleF? m_txtBoxRect;
        private PointF m_coordSize;
        bool m_hasPathInformation;
        
        public BinaryDrawingHelper()
        {
       
        }

        public void Draw(XmlWriter pen)
        {
            if(m_hasPathInformation)
            { 
                m_pathDecoder.Draw(pen, m_parameters,m_coordSize);
                
            }
            else
            {
                m_binaryPredefShapeHelper.DrawShape(pen);
            }
        }
        public void ExtractShapeInformation(BinaryDrawingEncapsulation drawingElement)
        {
           
            // Only a shape with a path and type Other takes the path route; any other type goes to
            // the predefined helper even if a path is present.
            if (drawingElement.EdgePath != null && drawingElement.ShapeType == PredefinedShapeType.Other )
            {
                m_hasPathInformation = true;
                m_pathDecoder = new VMLPathDecoder(false);
                // The order matters. Guidelines are replaced first, then the formulas are
                // evaluated against this decoder's operation map, and only then are adjustment and
                // formula references in the tokens replaced with the computed values.
                m_parameters = m_pathDecoder.ReplaceGuidelines(drawingElement.EdgePath);

                drawingElement.SetFormulaValues(m_pathDecoder);
                m_parameters = m_pathDecoder.ReplaceFormulaElements(m_parameters, drawingElement.Adjustments,
                    drawingElement.FormulaValues);
                if (!String.IsNullOrEmpty(drawingElement.TextBoxRect))
                {
                    // The text box uses the same formula results and is sized against the
                    // coordinate size and the shape's width and height.
                    m_txtBoxRect = VMLPathDecoder.GetTextBB(drawingElement.TextBoxRect, drawingElement.FormulaValues, drawingElement.CoordinateSize,drawingElement.Width,drawingElement.Height);
                }
               
                
                
                
                drawingElement.SetPathDecoderDrawings(m_pathDecoder);
                m_coordSize = drawingElement.CoordinateSize;
                // Width and height become the matrix scale and X and Y its translation, with
                // rotation and flips set alongside.
                m_pathDecoder.matrix.ScaleX = drawingElement.Width;
                m_pathDecoder.matrix.ScaleY = drawingElement.Height;
                m_pathDecoder.matrix.TranslateX = drawingElement.X;
                m_pathDecoder.matrix.TranslateY = drawingElement.Y;
                this.m_pathDecoder.matrix.Rotation = drawingElement.Rotation;
                m_pathDecoder.FlipX = drawingElement.FlipX;
                m_pathDecoder.FlipY = drawingElement.FlipY;
                m_pathDecoder.ArrowHeadInfo = drawingElement.LineCapStyle;
                m_pathDecoder.GradientBrush = drawingElement.Gradbrush;
               
            }
            else
            {
                m_hasPathInformation = false;
                m_binaryPredefShapeHelper = new BinaryPredefinedShapeHelper(drawingElement);
                
            }
        }

        /// <summary>
        /// Null until a custom path with a non-empty text box rectangle has been extracted;
        /// predefined shapes give null.
        /// </summary>
        public RectangleF? GetTextBoundingBox()
        {
            return m_txtBoxRect;
        }
    }
}
