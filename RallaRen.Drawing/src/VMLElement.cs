/*
 * Supplies shared behaviour for VML drawing elements by turning VML group elements into DrawingML
 * transform groups. The walk starts at the drawing itself and descends. For each group it reads
 * the style for size and margins, and the coordinate size and origin for the child space.
 */
using System.Collections.Generic;
using System.IO.Packaging;
using System.Xml.Linq;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;

using V = DocumentFormat.OpenXml.Vml;

using RallaRen.VML;
using System.Drawing;

using DocumentFormat.OpenXml.Vml;
using RallaRen.DocumentConversion.Output.Xml;

namespace RallaRen
{
    internal abstract class VMLElement : DrawingElementBase
    {
        public VMLElement(OpenXmlElement _rootDrawingElement, IHostDocumentContentHandler _foreignDocumentHandler)
            : base(_rootDrawingElement, _foreignDocumentHandler)
        {
        }

        /// <summary>
        /// Walks down through first children only and inserts each group at the front, so the
        /// deepest group comes first. Sizes and origins are converted from pixels to EMU.
        /// </summary>
        protected override List<TransformGroup> GetTransformGroupList(OpenXmlElement drawing)
        {
            List<TransformGroup> transformGroup = new List<TransformGroup>();

            OpenXmlElement OOGroupShape = drawing;

            while (OOGroupShape != null)
            {
                if (OOGroupShape is V.Group)
                {
                    TransformGroup tGroup = new TransformGroup();
                    // The style is read as a string, and its width, height and left and top
                    // margins become the outer extents and offset.
                    VMLShapeStyle style = new VMLShapeStyle((string)((V.Group)OOGroupShape).Style);

                    // The coordinate size and origin describe the child coordinate space and map
                    // to the child extents and child offset.
                    PointF childExtends = DrawingUtil.ParseCoordinates(((V.Group)OOGroupShape).CoordinateSize);
                    PointF childOffset = DrawingUtil.ParseCoordinates(((V.Group)OOGroupShape).CoordinateOrigin);

                    // The style must be parsed before its width, height and margins are read.
                    style.Parse();

                    Extents extents = new Extents()
                    {
                        Cx = DrawingUtil.PixelToEMU(style.Width),
                        Cy = DrawingUtil.PixelToEMU(style.Height)
                    };

                    Offset offset = new Offset()
                    {
                        X = DrawingUtil.PixelToEMU(style.MarginLeft),
                        Y = DrawingUtil.PixelToEMU(style.MarginTop)
                    };

                    ChildExtents ChildExtents = new ChildExtents()
                    {
                        Cx = DrawingUtil.PixelToEMU(childExtends.X),
                        Cy = DrawingUtil.PixelToEMU(childExtends.Y)
                    };

                    ChildOffset ChildOffset = new ChildOffset()
                    {
                        X = DrawingUtil.PixelToEMU(childOffset.X),
                        Y = DrawingUtil.PixelToEMU(childOffset.Y)
                    };

                    tGroup.Extents = extents;
                    tGroup.Offset = offset;
                    tGroup.ChildOffset = ChildOffset;
                    tGroup.ChildExtents = ChildExtents;

                    // Inserting at the front reverses the walk order. For example, a drawing that
                    // is group A with first child group B yields B then A.
                    transformGroup.Insert(0, tGroup);
                }
                // Only the first child is followed, so a nested group that is not a first child is
                // skipped. Non-group elements on the chain are passed through, and the loop ends
                // at an element with no children.
                OOGroupShape = OOGroupShape.FirstChild;
            }

            return transformGroup;
        }
    }
}
