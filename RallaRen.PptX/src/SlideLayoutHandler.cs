/*
 * Finds the layout shape and the slide master shape that a slide placeholder inherits from, then
 * passes text body, paragraph and run properties down that chain. The constructor tries the layout
 * shapes in three passes: exact placeholder equality, then equal index, then a type match. It then
 * hands the master search to SlideMasterHandler, with the matched layout placeholder or, if
 * nothing matched, with the slide's own placeholder. Each ExtractProperties call applies the
 * master's values first and the layout shape's after them. Only the three-argument constructor
 * sets up the master handler that every ExtractProperties call uses.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Presentation;
using DrawingML = DocumentFormat.OpenXml.Drawing; // OpenXmlDrawing names the namespace RallaRen.OpenXmlDrawing (RallaRen.Drawing)
using System;

namespace RallaRen
{
    class SlideLayoutHandler
    {
        SlideMasterHandler m_slideMasterHandler;
        Shape m_layoutShape;

        public SlideLayoutHandler()
        {
        }

        public SlideLayoutHandler(Shape layoutShape)
        {
            m_layoutShape = layoutShape;
        }

        public SlideLayoutHandler(SlideLayout slideLayout, PlaceholderShape placeholderShape, SlideMaster slideMaster)
        {
            // Without a layout, only the master is searched. A null placeholder leaves the master
            // handler with no shape, so paragraph and run extraction fall back to the
            // presentation's default text style.
            if (slideLayout == null)
            {
                m_slideMasterHandler = new SlideMasterHandler(slideMaster, null);
                return;
            }

            // If there is no placeholderShape
            if (placeholderShape == null)
            {
                // The master comes from the layout's own master part. The null placeholder again
                // leaves the master handler without a shape.
                m_slideMasterHandler = new SlideMasterHandler(slideLayout.SlideLayoutPart.SlideMasterPart.SlideMaster, null);
                return;
            }

            var layoutShapes = slideLayout.Descendants<Shape>();
            foreach (var layoutShape in layoutShapes)
            {
                var layoutPlaceholderShape = layoutShape.Descendants<PlaceholderShape>().GetFirstElementFromEnum();
                if (layoutPlaceholderShape != null)
                {
                    // If the type is null use "body"
                    if (layoutPlaceholderShape.Type == null)
                    {
                        // This writes Body into the layout element itself, so later handlers see
                        // it too. If the first pass finds no match, every layout placeholder has a
                        // type before the third pass runs.
                        layoutPlaceholderShape.Type = PlaceholderValues.Body;
                    }
                    // Example: a slide placeholder with idx 2 and no type, against a layout
                    // placeholder with idx 2 typed Body above. Equals returns false, because only
                    // the slide's type is null, and the index pass below picks the shape.
                    if (Equals(layoutPlaceholderShape, placeholderShape))
                    {
                        m_layoutShape = layoutShape;
                        m_slideMasterHandler = new SlideMasterHandler(slideLayout.SlideLayoutPart.SlideMasterPart.SlideMaster, layoutPlaceholderShape);
                        break;
                    }
                }
            }

            // A match in any pass fills m_slideMasterHandler, which then serves as the found flag.
            if (m_slideMasterHandler != null)
            {
                return;
            }

            foreach (var layoutShape in layoutShapes)
            {
                var layoutPlaceholderShape = layoutShape.Descendants<PlaceholderShape>().GetFirstElementFromEnum();
                // If the indices are the same then it should match
                if (layoutPlaceholderShape != null && placeholderShape.Index != null && layoutPlaceholderShape.Index != null && placeholderShape.Index.HasValue && layoutPlaceholderShape.Index.HasValue && placeholderShape.Index.Value == layoutPlaceholderShape.Index.Value)
                {
                    // The first layout shape with the same idx wins, whatever the two types are.
                    m_layoutShape = layoutShape;
                    m_slideMasterHandler = new SlideMasterHandler(slideLayout.SlideLayoutPart.SlideMasterPart.SlideMaster, layoutPlaceholderShape);
                    break;
                }
            }

            if (m_slideMasterHandler != null)
            {
                return;
            }
            
            foreach (var layoutShape in layoutShapes)
            {
                var layoutPlaceholderShape = layoutShape.Descendants<PlaceholderShape>().GetFirstElementFromEnum();
                // Compare the placeholder types of the shapes in the layout and slide in order to find a match if not exact
                if (layoutPlaceholderShape != null && placeholderShape.Type != null && layoutPlaceholderShape.Type != null && placeholderShape.Type.HasValue && layoutPlaceholderShape.Type.HasValue && DrawingUtil.CheckPlaceholderMatch(layoutPlaceholderShape.Type, placeholderShape.Type))
                {
                    // DrawingUtil.CheckPlaceholderMatch decides which types count as matching, and
                    // the first accepted shape wins.
                    m_layoutShape = layoutShape;
                    m_slideMasterHandler = new SlideMasterHandler(slideLayout.SlideLayoutPart.SlideMasterPart.SlideMaster, layoutPlaceholderShape);
                    break;
                }
            }

            // When no layout shape matched, m_layoutShape stays null and the master is searched
            // with the slide's own placeholder.
            if (m_slideMasterHandler != null)
            {
                return;
            }

            // There are multiple shapes like notes with the notes placeholder type that are not in the layout
            // and there should just be a match to the master
            m_slideMasterHandler = new SlideMasterHandler(slideLayout.SlideLayoutPart.SlideMasterPart.SlideMaster, placeholderShape);
        }

        /// <summary>
        /// The master's bodyPr goes in first and the layout's second, so insets, anchor and other
        /// values the layout sets replace the master's. Wrap is the exception: it can only be
        /// turned off. Table cell margins are applied only by the first UpdateProperties call.
        /// </summary>
        public void ExtractProperties(PptXTextBodyProperties bodyProperties)
        {
            m_slideMasterHandler.ExtractProperties(bodyProperties);

            if (m_layoutShape == null || m_layoutShape.TextBody == null)
            {
                return;
            }


            // A matched layout shape without a text body has already returned above, leaving only
            // the master's properties.
            bodyProperties.UpdateProperties(m_layoutShape.TextBody.Descendants<DrawingML.BodyProperties>().GetFirstElementFromEnum());
        }

        public void ExtractProperties(PptXParagraphProperties paragraphProperties, UInt16 paragraphLevel)
        {
            // The master supplies the level style first, then the layout shape's first lstStyle is
            // applied for the same level.
            m_slideMasterHandler.ExtractProperties(paragraphProperties, paragraphLevel);
            if (m_layoutShape == null)
            {
                return;
            }

            var layoutShapeListStyle = m_layoutShape.Descendants<DrawingML.ListStyle>().GetFirstElementFromEnum();
            OpenXmlUtil.UpdateParagraphPropertiesFromListStyle(paragraphProperties, paragraphLevel, layoutShapeListStyle);
        }

        public void ExtractProperties(PptXRunProperties runProperties, UInt16 paragraphLevel)
        {
            m_slideMasterHandler.ExtractProperties(runProperties, paragraphLevel);
            if (m_layoutShape == null)
            {
                return;
            }

            var layoutShapeListStyle = m_layoutShape.Descendants<DrawingML.ListStyle>().GetFirstElementFromEnum();
            OpenXmlUtil.UpdateRunPropertiesFromListStyle(runProperties, paragraphLevel, layoutShapeListStyle);
        }

        /// <summary>
        /// Decides whether a layout placeholder equals a slide placeholder by which of type, idx
        /// and size are present on both. Example: both typed body with idx 1 and no size, so the
        /// third rule returns true. If only one of them has sz, no rule matches, because the last
        /// rule needs size on both.
        /// </summary>
        bool Equals(PlaceholderShape slideLayoutPlaceholderShape, PlaceholderShape slidePlaceholderShape)
        {
            if (slideLayoutPlaceholderShape == null || slidePlaceholderShape == null)
            {
                return false;
            }

            // For a placeholder in the layout that doesn't have a placeholder shape type
            if (slidePlaceholderShape.Type == null && slideLayoutPlaceholderShape.Type == null && slidePlaceholderShape.Index != null && slideLayoutPlaceholderShape.Index != null)
            {
                return (slideLayoutPlaceholderShape.Index.Value == slidePlaceholderShape.Index.Value);
            }

            // For placeholders that give a type but no index
            if (slidePlaceholderShape.Index == null && slideLayoutPlaceholderShape.Index == null && slidePlaceholderShape.Type != null && slideLayoutPlaceholderShape.Type != null)
            {
                // With both types set and no indexes, size must be equal on both or absent on
                // both. A size on one side only falls through and ends false.
                if (slidePlaceholderShape.Size != null && slideLayoutPlaceholderShape.Size != null)
                {
                    return slidePlaceholderShape.Type.Value == slideLayoutPlaceholderShape.Type.Value && slidePlaceholderShape.Size.Value == slideLayoutPlaceholderShape.Size.Value;
                }
                else if (slidePlaceholderShape.Size == null && slideLayoutPlaceholderShape.Size == null)
                {
                    return slidePlaceholderShape.Type.Value == slideLayoutPlaceholderShape.Type.Value;
                }
            }

            if (slidePlaceholderShape.Size == null && slideLayoutPlaceholderShape.Size == null && slidePlaceholderShape.Type != null && slideLayoutPlaceholderShape.Type != null && slidePlaceholderShape.Index != null && slideLayoutPlaceholderShape.Index != null)
            {
                return (slidePlaceholderShape.Type.Value == slideLayoutPlaceholderShape.Type.Value && slidePlaceholderShape.Index.Value == slideLayoutPlaceholderShape.Index.Value);
            }

            // A typed slide placeholder matches an untyped layout one on idx alone.
            if (slidePlaceholderShape.Type != null && slideLayoutPlaceholderShape.Type == null && slidePlaceholderShape.Index != null && slideLayoutPlaceholderShape.Index != null)
            {
                return slidePlaceholderShape.Index.Value == slideLayoutPlaceholderShape.Index.Value;
            }

            // Otherwise type, size and idx must all be present and equal.
            return slidePlaceholderShape.Type != null && slideLayoutPlaceholderShape.Type != null && slidePlaceholderShape.Size != null && slideLayoutPlaceholderShape.Size != null && slidePlaceholderShape.Index != null && slideLayoutPlaceholderShape.Index != null && (slidePlaceholderShape.Type.Value == slideLayoutPlaceholderShape.Type.Value && slidePlaceholderShape.Size.Value == slideLayoutPlaceholderShape.Size.Value && slidePlaceholderShape.Index.Value == slideLayoutPlaceholderShape.Index.Value);
        }
    }
}
