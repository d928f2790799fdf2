/*
 * Finds the shape on a slide master that a placeholder inherits from, and applies that shape's
 * text body properties and the master's text styles. The constructor scans master shapes in
 * document order and keeps the first that matches the given placeholder. With a null placeholder
 * or no match, no shape is kept. Paragraph and run extraction first apply a level style, then the
 * found shape's own list style. The level style is the master's title, body or other style for a
 * found shape, and the presentation's default text style otherwise.
 */
using DocumentFormat.OpenXml.Presentation;
using DrawingML = DocumentFormat.OpenXml.Drawing; // OpenXmlDrawing names the namespace RallaRen.OpenXmlDrawing (RallaRen.Drawing)
using System;
using System.Linq;

namespace RallaRen
{
    class SlideMasterHandler
    {
        SlideMaster m_slideMaster;
        Shape m_masterShape;

        public SlideMasterHandler()
        {
        }

        /// <summary>
        /// Constructor
        /// Inserting the slideMaster into the constructor will be used to find the shape instance
        /// </summary>
        /// <param name="slideMaster">The master object to be used for finding the correponding shape instance</param>
        public SlideMasterHandler(SlideMaster slideMaster, PlaceholderShape placeholderShape)
        {
            m_slideMaster = slideMaster;

            var masterShapes = m_slideMaster.Descendants<Shape>();
            foreach (var masterShape in masterShapes)
            {
                var masterPlaceholderShape = masterShape.Descendants<PlaceholderShape>().GetFirstElementFromEnum();
                // If the type is null use "body"
                if (masterPlaceholderShape != null && masterPlaceholderShape.Type == null)
                {
                    // This is written into the master element itself, so later handlers see Body
                    // too. It also means every visited master placeholder has a type, so the index
                    // test below is reached only when the given placeholder has none.
                    masterPlaceholderShape.Type = PlaceholderValues.Body;
                }

                if (masterPlaceholderShape != null && placeholderShape != null)
                {
                    // Equals is tried on each shape before the looser type and index tests for
                    // that same shape.
                    if (Equals(masterPlaceholderShape, placeholderShape))
                    {
                        m_masterShape = masterShape;
                        break;
                    }
                    if (masterPlaceholderShape.Type != null && placeholderShape.Type != null)
                    {
                        if (masterPlaceholderShape.Type.HasValue && placeholderShape.Type.HasValue && masterPlaceholderShape.Type.Value == placeholderShape.Type.Value)
                        {
                            m_masterShape = masterShape;
                            break;
                        }
                        // With types on both sides, only equal types match, and continue skips the
                        // index test, so a different type never matches on idx alone.
                        continue;
                    }
                    // Example: a placeholder with idx 3 and no type skips the type test. A master
                    // title shape with idx 3 fails Equals, which wants a Body master for an
                    // untyped placeholder, but matches here.
                    if (masterPlaceholderShape.Index != null && placeholderShape.Index != null && masterPlaceholderShape.Index.HasValue && placeholderShape.Index.HasValue && masterPlaceholderShape.Index.Value == placeholderShape.Index.Value)
                    {
                        m_masterShape = masterShape;
                        break;
                    }
                }
            }
        }

        public void ExtractProperties(PptXTextBodyProperties bodyProperties)
        {
            // No master shape, or one without txBody, leaves the body properties untouched.
            if (m_masterShape == null || m_masterShape.TextBody == null)
            {
                return;
            }
            bodyProperties.UpdateProperties(m_masterShape.TextBody.Descendants<DrawingML.BodyProperties>().GetFirstElementFromEnum());
        }

        public void ExtractProperties(PptXParagraphProperties paragraphProperties, UInt16 paragraphLevel)
        {
            if (m_masterShape == null)
            {
                // Without a master shape, the presentation's default text style gives the level
                // style. With one, GetTextStyleType picks the master's style.
                OpenXmlUtil.UpdateParagraphPropertiesFromTextListStyleType(paragraphProperties, paragraphLevel, paragraphProperties.Parent.GetParent<PresentationConverter>().Presentation.DefaultTextStyle);
            }
            else
            {
                OpenXmlUtil.UpdateParagraphPropertiesFromTextListStyleType(paragraphProperties, paragraphLevel, GetTextStyleType());
            }

            // GetListStyle returns null when no shape was found.
            OpenXmlUtil.UpdateParagraphPropertiesFromListStyle(paragraphProperties, paragraphLevel, GetListStyle());
        }

        public void ExtractProperties(PptXRunProperties runProperties, UInt16 paragraphLevel)
        {
            if (m_masterShape == null)
            {
                OpenXmlUtil.UpdateRunPropertiesFromTextListStyleType(runProperties, paragraphLevel, runProperties.Parent.GetParent<PresentationConverter>().Presentation.DefaultTextStyle);
                // Only the path without a master shape also takes a font size from the theme.
                UpdateFontSize(runProperties);
            }
            else
            {
                OpenXmlUtil.UpdateRunPropertiesFromTextListStyleType(runProperties, paragraphLevel, GetTextStyleType());
            }

            OpenXmlUtil.UpdateRunPropertiesFromListStyle(runProperties, paragraphLevel, GetListStyle());
        }
        private void UpdateFontSize(PptXRunProperties runProperties)
        {
            // If any step of this chain is null, nothing is set. Otherwise the first defRPr among
            // the theme's descendants supplies the size.
            var defaultRunProperties = runProperties.Parent?.GetParent<PresentationConverter>()?.Presentation?.PresentationPart?.ThemePart?.Theme?.Descendants<DrawingML.DefaultRunProperties>();
            if (defaultRunProperties != null)
            {
                var fontSize = defaultRunProperties.FirstOrDefault(x => x.LocalName == "defRPr")?.FontSize;
                if (fontSize != null && fontSize.HasValue)
                {
                    runProperties.SetFontSize(fontSize);
                }
            }
        }

        DrawingML.ListStyle GetListStyle()
        {
            if (m_masterShape == null)
            {
                return null;
            }

            return m_masterShape.Descendants<DrawingML.ListStyle>().GetFirstElementFromEnum();
        }

        TextListStyleType GetTextStyleType()
        {
            if (m_masterShape == null)
            {
                return m_slideMaster.TextStyles.BodyStyle;
            }

            var placeholderShape = m_masterShape.Descendants<PlaceholderShape>().GetFirstElementFromEnum();
            // Type is set here because the constructor gave Body to every untyped master
            // placeholder it visited, including the matched one. Title maps to the title style;
            // slide number, date and footer map to the other style; every other type,
            // CenteredTitle among them, maps to the body style.
            switch (placeholderShape.Type.Value)
            {
                case PlaceholderValues.Title:
                    {
                        return m_slideMaster.TextStyles.TitleStyle;
                    }
                case PlaceholderValues.SlideNumber:
                case PlaceholderValues.DateAndTime:
                case PlaceholderValues.Footer:
                    {
                        return m_slideMaster.TextStyles.OtherStyle;
                    }
                default:
                    {
                        return m_slideMaster.TextStyles.BodyStyle;
                    }
            }
        }

        /// <summary>
        /// Compares a master placeholder with a layout or slide placeholder. Example: a layout
        /// ctrTitle without idx matches a master title without idx. When both have a type and an
        /// idx, either an equal type or an equal idx is enough. With idx on only one side, the
        /// result is false.
        /// </summary>
        bool Equals(PlaceholderShape slideMasterPlaceholderShape, PlaceholderShape slideLayoutPlaceholderShape)
        {
            // If either object doesn't exist then we can't call properties on it.
            if (slideMasterPlaceholderShape == null || slideLayoutPlaceholderShape == null)
            {
                return false;
            }

            if (slideLayoutPlaceholderShape.Type != null && slideMasterPlaceholderShape.Type != null)
            {
                if (slideLayoutPlaceholderShape.Index == null && slideMasterPlaceholderShape.Index == null)
                {
                    if (slideLayoutPlaceholderShape.Type.Value == PlaceholderValues.CenteredTitle && slideMasterPlaceholderShape.Type.Value == PlaceholderValues.Title)
                    {
                        return true;
                    }
                    return (slideLayoutPlaceholderShape.Type.Value == slideMasterPlaceholderShape.Type.Value);
                }
                else if (slideLayoutPlaceholderShape.Index != null && slideMasterPlaceholderShape.Index != null)
                {
                    return (slideLayoutPlaceholderShape.Type.Value == slideMasterPlaceholderShape.Type.Value || slideMasterPlaceholderShape.Index.Value == slideLayoutPlaceholderShape.Index.Value);
                }
            }

            // For a master shape that doesn't have a type inherit from body
            return (slideLayoutPlaceholderShape.Type == null && slideMasterPlaceholderShape.Type != null && slideMasterPlaceholderShape.Type.Value == PlaceholderValues.Body && slideMasterPlaceholderShape.Index != null && slideLayoutPlaceholderShape.Index != null && slideMasterPlaceholderShape.Index.Value == slideLayoutPlaceholderShape.Index.Value);
        }
    }
}
