/*
 * Static helpers, mostly extension methods, over the OpenXml element tree. Several of them climb
 * Parent links to the enclosing slide, and from there reach its theme, table style, layout or
 * master parts. Others sort elements into OpenXmlElementType and merge list-style level properties
 * into paragraph or run properties. The last one reads an embedded image as base-64 text. Level
 * lookups take a zero-based level: 0 to 8 pick Level1 to Level9 properties, and any higher value
 * picks the defaults.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using System;
using System.Collections.Generic;
using Drawing = DocumentFormat.OpenXml.Drawing;
using Presentation = DocumentFormat.OpenXml.Presentation;

namespace RallaRen
{
    static class OpenXmlUtil
    {
        /// <summary>
        /// Gets the first object of an enumerator, why needed? Empty enumerators// EnumParent does not seem to work
        /// Example GetFirstElementFromEnum(slide.CommonSlideData.ColorMapOverride.Descendants<ColorMap>()); on cat.ppt which does not have any color maps 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="elements"></param>
        /// <returns></returns>
        public static T GetFirstElementFromEnum<T>(this IEnumerable<T> elements) where T : OpenXmlElement
        {
            // Returning inside the loop pulls only one item, so a lazy sequence is not enumerated
            // further.
            foreach (T elm in elements)
                return elm;

            return null;
        }

        public static OpenXmlElement GetParentByType(Type parentType, OpenXmlElement element)
        {
            if (element == null) return element;

            // Moving up the parents chain until encountering an element of the requested type
            while (element != null && !(element.GetType().Equals(parentType)))
                element = element.Parent;

            // The start element is tested first, and matching uses exact type equality, so derived
            // types are passed over. Null comes back if no ancestor matches.
            return element;
        }

        public static ThemePart GetThemePart(this OpenXmlElement element)
        {
            if (element == null) return null;

            // Matches by simple type name, then casts to the presentation Slide. Each parent part
            // of the slide's part is scanned, and the last PresentationPart found supplies the
            // theme, or null if there is none.
            if (element.GetType().Name == "Slide")
            {
                ThemePart theme = null;

                foreach (OpenXmlPart part in ((Slide)element).SlidePart.GetParentParts())
                {
                    if (part.GetType() == typeof(PresentationPart))
                        theme = ((PresentationPart)part).ThemePart;
                }
                return theme;
            }
            // Any other element recurses to its parent, ending with null at the root.
            if (element.Parent != null)
                return GetThemePart(element.Parent);

            return null;
        }

        public static TableStylesPart GetTableStylePart(this OpenXmlElement element)
        {
            if (element == null) return null;

            // The part is read from an annotation on the slide, so the result is null unless an
            // annotation of type TableStylesPart was attached to that slide beforehand.
            if (element.GetType().Equals(typeof(Slide)))
                return (TableStylesPart)((Slide)element).Annotation(typeof(TableStylesPart));

            return GetTableStylePart(element.Parent);

        }

        /// <summary>
        /// Uses exact type equality, so subclasses of the listed types fall through to Unknown. The
        /// presentation TextBody is kept apart from the three drawing-style TextBody types, which
        /// all map to DrawingTextBody.
        /// </summary>
        public static OpenXmlElementType GetElementType(this OpenXmlElement element)
        {
            if (element == null) return OpenXmlElementType.Unknown;

            if (element.GetType().Equals(typeof(Presentation.Slide)))
                return OpenXmlElementType.Slide;
            else if (element.GetType().Equals(typeof(Paragraph)))
                return OpenXmlElementType.Paragraph;
            else if (element.GetType().Equals(typeof(Run)))
                return OpenXmlElementType.Run;
            else if (element.GetType().Equals(typeof(Drawing.Break)))
                return OpenXmlElementType.LineBreak;
            else if (element.GetType().Equals(typeof(Drawing.Table)))
                return OpenXmlElementType.Table;
            else if (element.GetType().Equals(typeof(TableRow)))
                return OpenXmlElementType.TableRow;
            else if (element.GetType().Equals(typeof(DocumentFormat.OpenXml.Drawing.TableCell)))
                return OpenXmlElementType.TableCell;
            else if (element.GetType().Equals(typeof(DocumentFormat.OpenXml.Presentation.TextBody)))
                return OpenXmlElementType.PresentationTextBody;
            else if (element.GetType().Equals(typeof(DocumentFormat.OpenXml.Drawing.TextBody)) || element.GetType().Equals(typeof(DocumentFormat.OpenXml.Office.Drawing.TextBody)) || element.GetType().Equals(typeof(DocumentFormat.OpenXml.Drawing.ChartDrawing.TextBody)))
                return OpenXmlElementType.DrawingTextBody;
            else if (element.GetType().Equals(typeof(Drawing.Field)))
                return OpenXmlElementType.Field;
            else if (element.GetType().Equals(typeof(Presentation.Picture)))
                return OpenXmlElementType.Picture;
            else if (element.GetType().Equals(typeof(Presentation.Shape)))
                return OpenXmlElementType.Shape;
            else if (element.GetType().Equals(typeof(Presentation.ConnectionShape)))
                return OpenXmlElementType.ConnectionShape;
            else if (element.GetType().Equals(typeof(Presentation.GraphicFrame)))
                return OpenXmlElementType.GraphicFrame;
            else if (element.GetType().Equals(typeof(Presentation.GroupShape)))
                return OpenXmlElementType.GroupShape;
            else if (element.GetType().Equals(typeof(Presentation.OleObject)))
                return OpenXmlElementType.OleObject;
            else return OpenXmlElementType.Unknown;
        }

        public static Presentation.SlideLayout GetSlideLayout(Presentation.Slide slide)
        {
            if (slide == null)
                return null;

            // A non-null slide is expected to have a SlidePart and a layout part, since each link
            // is dereferenced without a check.
            return slide.SlidePart.SlideLayoutPart.SlideLayout;
        }

        public static Presentation.SlideMaster GetSlideMaster(Presentation.Slide slide)
        {
            if (slide == null)
                return null;
            
            // Follows the chain slide part, then layout part, then master part.
            return slide.SlidePart.SlideLayoutPart.SlideMasterPart.SlideMaster;
        }

        public static void UpdateParagraphPropertiesFromTextListStyleType(PptXParagraphProperties paragraphProperties, ushort paragraphLevel, Presentation.TextListStyleType textStyleType)
        {
            if (textStyleType == null)
                return;

            // Layers every level from 0 up to paragraphLevel in order, so deeper levels override
            // shallower ones. For example, level 2 applies Level1, then Level2, then Level3
            // properties.
            for (uint i = 0; i <= paragraphLevel; ++i)
            {
                paragraphProperties.UpdateProperties(GetParagraphPropertiesByLevel(textStyleType, i));
            }
        }

        public static void UpdateParagraphPropertiesFromListStyle(PptXParagraphProperties paragraphProperties, ushort paragraphLevel, Drawing.ListStyle listStyle)
        {
            if (listStyle == null)
                return;

            // Unlike the TextListStyleType overload, this applies only the one matching level.
            paragraphProperties.UpdateProperties(GetParagraphPropertiesByLevel(listStyle, paragraphLevel));
        }

        public static void UpdateRunPropertiesFromTextListStyleType(PptXRunProperties runProperties, ushort paragraphLevel, Presentation.TextListStyleType textStyleType)
        {
            if (textStyleType == null)
                return;

            // Runs take the properties of the exact level only, without layering the lower levels.
            runProperties.UpdateProperties(GetParagraphPropertiesByLevel(textStyleType, paragraphLevel));
        }

        public static void UpdateRunPropertiesFromListStyle(PptXRunProperties runProperties, ushort paragraphLevel, Drawing.ListStyle listStyle)
        {
            if (listStyle == null)
                return;

            runProperties.UpdateProperties(GetParagraphPropertiesByLevel(listStyle, paragraphLevel));
        }

        private static Drawing.TextParagraphPropertiesType GetParagraphPropertiesByLevel(Presentation.TextListStyleType textListStyleType, uint paragraphLevel)
        {
            // The level is zero-based, so paragraphLevel 3 returns Level4ParagraphProperties.
            // Values of 9 or more return DefaultParagraphProperties.
            switch (paragraphLevel)
            {
                case 0: return textListStyleType.Level1ParagraphProperties;
                case 1: return textListStyleType.Level2ParagraphProperties;
                case 2: return textListStyleType.Level3ParagraphProperties;
                case 3: return textListStyleType.Level4ParagraphProperties;
                case 4: return textListStyleType.Level5ParagraphProperties;
                case 5: return textListStyleType.Level6ParagraphProperties;
                case 6: return textListStyleType.Level7ParagraphProperties;
                case 7: return textListStyleType.Level8ParagraphProperties;
                case 8: return textListStyleType.Level9ParagraphProperties;
                default: return textListStyleType.DefaultParagraphProperties;
            }
        }

        private static Drawing.TextParagraphPropertiesType GetParagraphPropertiesByLevel(Drawing.ListStyle listStyle, uint paragraphLevel)
        {
            // Same mapping as the TextListStyleType overload: 0 to 8 select Level1 to Level9, and
            // anything larger selects the defaults.
            switch (paragraphLevel)
            {
                case 0: return listStyle.Level1ParagraphProperties;
                case 1: return listStyle.Level2ParagraphProperties;
                case 2: return listStyle.Level3ParagraphProperties;
                case 3: return listStyle.Level4ParagraphProperties;
                case 4: return listStyle.Level5ParagraphProperties;
                case 5: return listStyle.Level6ParagraphProperties;
                case 6: return listStyle.Level7ParagraphProperties;
                case 7: return listStyle.Level8ParagraphProperties;
                case 8: return listStyle.Level9ParagraphProperties;
                default: return listStyle.DefaultParagraphProperties;
            }
        }

        /// <summary>
        /// Finds the part that owns the relationship for the blip's Embed id, then returns that
        /// image's bytes as base-64 text, or an empty string when no related image part matches.
        /// </summary>
        public static string GetImageBytes(DocumentFormat.OpenXml.Drawing.BlipFill blipFill)
        {
            string imageBytesStr = string.Empty;
            Drawing.Blip blip = blipFill.GetFirstChild<Drawing.Blip>();
            // The search starts at the fill's parent and climbs to the nearest slide, slide layout
            // or slide master, because each of these has its own part and relationships.
            OpenXmlElement parent = blipFill.Parent;
            while (parent != null && !(parent.GetType().Equals(typeof(Presentation.Slide)) || parent.GetType().Equals(typeof(Presentation.SlideLayout)) || parent.GetType().Equals(typeof(Presentation.SlideMaster))))
            {
                parent=parent.Parent;
            }
            
            OpenXmlPart parts = null;
            // get the corresponding image from the related part
            if(parent is Slide)
            {
                parts= ((Presentation.Slide)parent).SlidePart;
            }
            else if(parent is SlideLayout)
            {
                parts = ((Presentation.SlideLayout)parent).SlideLayoutPart;
            }
            else if(parent is SlideMaster)
            {
                parts = ((Presentation.SlideMaster)parent).SlideMasterPart;
            }
            // Scans the owning part's related parts by relationship id.
            foreach (IdPartPair part in parts.Parts)
            {
                // Both the relationship id and the ImagePart type must match, so a matching id on
                // any other part type is skipped.
                if (part.RelationshipId.Equals(blip.Embed.Value) && part.OpenXmlPart.GetType().Equals(typeof(ImagePart)))
                {
                    // Opens the image part's stream for reading only, and its Length sizes the
                    // buffer.
                    System.IO.Stream inStm = ((ImagePart)part.OpenXmlPart).GetStream(System.IO.FileMode.Open, System.IO.FileAccess.Read);

                    // convert the image to a base-64 string
                    byte[] imgBytes = new byte[inStm.Length];
                    // Reads repeatedly until the buffer is full or the stream ends.
                    OOXmlUtil.ReadFully(inStm, imgBytes);

                    // Base-64 output is four characters for each three bytes, so a 300-byte image
                    // gives 400 characters.
                    imageBytesStr = Convert.ToBase64String(imgBytes);
                    
                    // Stops at the first match, since a relationship id is unique within one part.
                    break;
                }
            }
            return imageBytesStr;
        }
    }
}
