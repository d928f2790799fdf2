/*
 * Converts a group shape into an absolutely positioned drawing element whose children are written
 * inside it. The constructor rejects elements that are not group shapes and groups marked hidden.
 * It also looks on the slide for a motion animation that targets the group's shape id; if one
 * exists, Write moves the box to where that animation's path ends. Convert adds each child element
 * and advances the z-index counter once per child, so it must run before Write, which writes the
 * counter's final value. The box comes from the group transform, rescaled by the child coordinate
 * space.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Presentation;
using PptXConvert.PropertiesConverter;
using TransformGroup = DocumentFormat.OpenXml.Drawing.TransformGroup;

namespace RallaRen
{
    internal class GroupShapeConverter : PptXObjectConverter
    {
        /// <summary>
        /// Null when the element is not a group shape or is hidden; m_valid is then false and
        /// Convert and Write return early.
        /// </summary>
        private readonly GroupShape m_groupShape;
        private long q; // the z-index of the group, then of its next child
        /// <summary>
        /// The first motion animation on the slide whose target shape id equals this group's id;
        /// null when none matches.
        /// </summary>
        private readonly AnimateMotion m_shapeMotionAnimation;
        /// <summary>
        /// Fetched only when a motion animation was found, and Write applies the motion offset only
        /// when both fields are set.
        /// </summary>
        private readonly SlideSize m_slideSize;

        public GroupShapeConverter(OpenXmlElement element, long zIndex, IPptXObjectConverter parent)
            : base(
                element, parent)
        {
            if (element.GetType() != typeof(GroupShape))
            {
                m_valid = false;
                return;
            }


            var grpShape = element as GroupShape;
            // The group is skipped only when the Hidden attribute is present, has a value and is
            // true; a missing or false attribute keeps it valid.
            if (grpShape?.NonVisualGroupShapeProperties?.NonVisualDrawingProperties?.Hidden != null
                && grpShape.NonVisualGroupShapeProperties.NonVisualDrawingProperties.Hidden.HasValue
                && grpShape.NonVisualGroupShapeProperties.NonVisualDrawingProperties.Hidden)
            {
                m_valid = false;
                return;
            }

            m_groupShape = element as GroupShape;
            q = zIndex;

            // The first drawing-properties element in document order supplies the id matched
            // against animation targets.
            var nonVisualDrawingProperties = m_groupShape.Descendants<NonVisualDrawingProperties>().FirstOrDefault();
            if (nonVisualDrawingProperties != null)
            {
                var shapeId = nonVisualDrawingProperties.Id;
                if (!string.IsNullOrEmpty(shapeId))
                {
                    var animateMotions =
                        GetParent<SlideConverter>().Slide.Descendants<AnimateMotion>();

                    foreach (var animateMotion in animateMotions)
                    {
                        var shapeTarget = animateMotion.Descendants<ShapeTarget>().FirstOrDefault();
                        if (shapeTarget != null)
                        {
                            var targetId = shapeTarget.ShapeId;
                            // Ids are compared as strings; an empty target id never matches, and
                            // the search stops at the first match.
                            if (!string.IsNullOrEmpty(targetId) && (string)targetId == (string)shapeId)
                            {
                                m_shapeMotionAnimation = animateMotion;
                                break;
                            }
                        }
                    }
                }
            }

            if (m_shapeMotionAnimation != null)
            {
                m_slideSize = GetParent<PresentationConverter>().SlideSize;
            }
        }

        public override void Convert()
        {
            if (!m_valid)
            {
                return;
            }

            // Example: a zIndex of 5 and three child elements leave q at 8, which Write later
            // emits as the z-index.
            foreach (var element in m_groupShape.Elements())
            {
                AddChildren(element);
                q++;
            }

            base.Convert();
        }

        public override void Write(XmlWriter xmlWriter)
        {
            if (!m_valid)
            {
                return;
            }

            // All attributes below must be written before base.Write adds the child elements, or
            // they would not land on this element.
            xmlWriter.WriteStartElement("drawing");

            xmlWriter.WriteAttributeString("pos", "absolute");

            float xOffset = 0;
            float yOffset = 0;

            // Offsets stay 0 unless there is both an animation and a slide size and the path gives
            // a final point. A point lacking X or Y leaves only that axis at 0.
            if (m_shapeMotionAnimation != null && m_slideSize != null)
            {
                var motionPath = new PptXAnimateMotionPath(m_shapeMotionAnimation.Path);
                if (motionPath.OrderedPathActions != null)
                {
                    // The final LineTo, CurveTo or MoveTo point is the animation's resting position. Path
                    // coordinates are fractions of the slide size; for example, X=0.25 on a
                    // 960-pixel-wide slide adds 240 pixels.
                    var motionPathEnd =
                        motionPath.OrderedPathActions.LastOrDefault(
                            m => m.Type == AnimateMotionActionType.LineTo || m.Type == AnimateMotionActionType.CurveTo || m.Type == AnimateMotionActionType.MoveTo);
                    if (motionPathEnd != null)
                    {
                        if (motionPathEnd.X.HasValue)
                        {
                            xOffset = motionPathEnd.X.Value * DrawingUtil.EMUToPixel(m_slideSize.Cx);
                        }

                        if (motionPathEnd.Y.HasValue)
                        {
                            yOffset = motionPathEnd.Y.Value * DrawingUtil.EMUToPixel(m_slideSize.Cy);
                        }
                    }
                }
            }

            // The motion offset is added after the box is computed, so the group scaling never
            // affects it.
            var bbox = CalculateDrawingBoundingBox(m_groupShape);
            bbox.X += xOffset;
            bbox.Y += yOffset;

            xmlWriter.WriteAttributeString("x", bbox.X.ToString());
            xmlWriter.WriteAttributeString("y", bbox.Y.ToString());
            xmlWriter.WriteAttributeString("width", bbox.Width.ToString());
            xmlWriter.WriteAttributeString("height", bbox.Height.ToString());
            // The centre values are half the box size, measured from the box's own corner, not
            // from the slide origin.
            xmlWriter.WriteAttributeString("center-x", (bbox.Width / 2).ToString());
            xmlWriter.WriteAttributeString("center-y", (bbox.Height / 2).ToString());

            // Support for roation and flips
            TransformGroup t = OOXmlUtil.GetTransformGroup(m_groupShape);

            // Without a transform, no rotation or flips are written. Flips are written only when
            // true, so a false flip and a missing one give the same output.
            if (t != null)
            {
                if (t.Rotation != null)
                {
                    // The DrawingML angle is converted to degrees before being written.
                    float rot = DrawingUtil.OOST_AngleToDegrees(t.Rotation.Value);
                    xmlWriter.WriteAttributeString("rot", rot.ToString());
                }

                if ((t.VerticalFlip != null) && t.VerticalFlip.HasValue && t.VerticalFlip.Value)
                {
                    xmlWriter.WriteAttributeString("flip-v", "true");
                }

                if ((t.HorizontalFlip != null) && t.HorizontalFlip.HasValue && t.HorizontalFlip.Value)
                {
                    xmlWriter.WriteAttributeString("flip-h", "true");
                }
            }

            xmlWriter.WriteAttributeString("z-index", q.ToString());

            base.Write(xmlWriter);

            xmlWriter.WriteEndElement();
        }


        /// <summary>
        /// Starts from the group's own offset and extents in pixels, then walks the list from
        /// OOXmlUtil.GetTransformGroupList. For each entry the per-axis scale is extents divided by
        /// child extents. Only the first entry rescales and shifts the position, while every entry
        /// rescales the size.
        /// </summary>
        private RectangleF CalculateDrawingBoundingBox(OpenXmlElement groupShape)
        {
            var bbox = new RectangleF();

            TransformGroup t = OOXmlUtil.GetTransformGroup(groupShape);
            if (t != null)
            {
                if (t.Offset != null)
                {
                    bbox.Location = new PointF(DrawingUtil.EMUToPixel(t.Offset.X), DrawingUtil.EMUToPixel(t.Offset.Y));
                }

                if (t.Extents != null)
                {
                    bbox.Size = new SizeF(DrawingUtil.EMUToPixel(t.Extents.Cx), DrawingUtil.EMUToPixel(t.Extents.Cy));
                }
            }

            var groups = OOXmlUtil.GetTransformGroupList(groupShape);
            for (var i = 0; i < groups.Count; i++)
            {
                // These defaults give a scale of 1 and no shift when an entry lacks extents, a
                // child offset or child extents.
                var shapeSize = new PointF(1, 1);
                var shapeOffset = new PointF(0, 0);
                var childSize = new PointF(1, 1);

                var group = groups[i];
                if (group.Extents != null)
                {
                    shapeSize = new PointF(DrawingUtil.EMUToPixel(group.Extents.Cx),
                        DrawingUtil.EMUToPixel(group.Extents.Cy)
                    );
                }

                if (group.ChildOffset != null)
                {
                    shapeOffset = new PointF(DrawingUtil.EMUToPixel(group.ChildOffset.X),
                        DrawingUtil.EMUToPixel(group.ChildOffset.Y)
                    );
                }

                if (group.ChildExtents != null)
                {
                    childSize = new PointF(DrawingUtil.EMUToPixel(group.ChildExtents.Cx),
                        DrawingUtil.EMUToPixel(group.ChildExtents.Cy)
                    );
                }

                var scale = new PointF(shapeSize.X / childSize.X,
                    shapeSize.Y / childSize.Y
                );

                // Example: extents of 200 px over child extents of 100 px give a scale of 2, so an
                // x of 50 with a child offset of 10 becomes 50*2 - 2*10 = 80.
                if (i == 0)
                {
                    bbox.X *= scale.X;
                    bbox.X -= scale.X * shapeOffset.X;
                    bbox.Y *= scale.Y;
                    bbox.Y -= scale.Y * shapeOffset.Y;
                }

                // Width uses the X scale
                bbox.Width *= scale.X;
                // Height uses the Y scale, so groups whose two axes scale differently get the
                // correct height.
                bbox.Height *= scale.Y;

                // A position that goes negative is clamped to 0 after each entry, so the box never
                // starts left of or above the origin.
                if (bbox.Y < 0)
                {
                    bbox.Y = 0;
                }

                if (bbox.X < 0)
                {
                    bbox.X = 0;
                }
            }

            return bbox;
        }
    }
}
