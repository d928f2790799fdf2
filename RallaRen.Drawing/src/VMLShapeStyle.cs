/*
 * Turns a VML shape's CSS-like style string into placement, size, rotation, flip, visibility and
 * text-wrap settings. The constructor only stores the string; Parse must run before the properties
 * hold anything but defaults. Lengths go through DrawingUtil.ParseValue, which turns pt, in and mm
 * into 96-dpi pixels. ComputeRelativeSize then uses the percentages gathered by Parse to derive
 * Width from the Word page size. ParseTextWrap sets ActualPosition again from a wrap element,
 * replacing whatever Parse put there.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using DocumentFormat.OpenXml;

namespace RallaRen
{
    public class VMLShapeStyle
    {
        /// <summary>
        /// Wrap distances in pixels from the mso-wrap-distance-* entries; they stay 0 when the
        /// entry is missing or cannot be parsed.
        /// </summary>
        public float WrapDistanceLeft = 0;
        public float WrapDistanceRight = 0;
        public float WrapDistanceTop = 0;
        public float WrapDistanceBottom = 0;
        public VMLShapeStylePosition Position { get; set; }

        /// <summary>
        /// Filled from either the plain name (left) or the margin- form (margin-left); when both
        /// appear, the later entry in the style wins.
        /// </summary>
        public float MarginLeft { get; set; }
        public float MarginRight { get; set; }
        public float MarginTop { get; set; }
        public float MarginBottom { get; set; }

        public float Width { get; set; }
        public float Height { get; set; }

        public long ZIndex { get; set; }
        public string Style { get; set; }

        public float Angle { get; set; }

        public bool FlipX { get; set; }
        public bool FlipY { get; set; }

        public bool IsInvisible { get; set; }

        /// <summary>
        /// Raw values under the keys h-align, v-align, h-relative-to and v-relative-to, copied
        /// unchanged from the mso-position-* entries.
        /// </summary>
        private Dictionary<string, string> m_positionAttributes;
        /// <summary>
        /// Width and height percentages and what they are relative to (page or margin), collected
        /// by Parse and read by ComputeRelativeSize.
        /// </summary>
        private RelativeAnchor m_relativeAnchor;

        /// <summary>
        /// Placement taken from text wrapping, kept apart from the CSS Position; it starts as
        /// Absolute.
        /// </summary>
        public VMLShapeStylePosition ActualPosition { get; set; }
        public Dictionary<string, string> PositionAttributes { get { return m_positionAttributes; } }

        public VMLShapeStyle(string _Style)
        {
            Style = _Style;
            Angle = 0;
            FlipX = FlipY = false;
            IsInvisible = false;
            m_positionAttributes = new Dictionary<string, string>(10);
            ActualPosition = VMLShapeStylePosition.Absolute;
            // A style with no position entry therefore stays Inline.
            Position = VMLShapeStylePosition.Inline;
        }

        public void Parse()
        {
            char[] seperator = { ';' };
            // Empty pieces are dropped, so a trailing or doubled ';' is harmless.
            var values = Style.Split(seperator, System.StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < values.Length; i++)
            {
                var styleParts = values[i].Split(new char[] { ':' });

                // An entry without exactly one ':' (for example "left" alone, or a value that
                // itself contains ':') is reported and skipped, and parsing goes on with the next
                // entry.
                if (styleParts.Length != 2)
                {
                    ErrorHandler.ReportError(new InvalidParameterException("Invalid CSS style instruction '" + values[i] + "'"));
                    continue;
                }

                string cssItem = styleParts[0];
                string itemValue = styleParts[1];

                // Names are matched exactly, with no trimming or case folding, and the switch has
                // no default, so any unknown name is ignored.
                switch (cssItem)
                {
                    case "pos":
                    case "position":
                        {
                            // Any value not listed falls back to Inline.
                            switch (itemValue)
                            {
                                case "absolute":
                                    {
                                        Position = VMLShapeStylePosition.Absolute;
                                        break;
                                    }

                                case "fixed":
                                    {
                                        Position = VMLShapeStylePosition.Fixed;
                                        break;
                                    }

                                case "relative":
                                    {
                                        Position = VMLShapeStylePosition.Relative;
                                        break;
                                    }

                                case "static":
                                    {
                                        Position = VMLShapeStylePosition.Static;
                                        break;
                                    }
                                default:
                                    {
                                        Position = VMLShapeStylePosition.Inline;
                                        break;
                                    }
                            }

                            break;
                        }

                    case "left":
                    case "margin-left":
                        {
                            // Example: "72pt" becomes 96 pixels, "1in" becomes 96, and a value
                            // without a unit is kept as it is.
                            MarginLeft = DrawingUtil.ParseValue(itemValue);
                            break;
                        }

                    case "right":
                    case "margin-right":
                        {
                            MarginRight = DrawingUtil.ParseValue(itemValue);
                            break;
                        }

                    case "top":
                    case "margin-top":
                        {
                            MarginTop = DrawingUtil.ParseValue(itemValue);
                            break;
                        }

                    case "bottom":
                    case "margin-bottom":
                        {
                            MarginBottom = DrawingUtil.ParseValue(itemValue);
                            break;
                        }

                    case "width":
                        {
                            Width = DrawingUtil.ParseValue(itemValue);
                            break;
                        }

                    case "height":
                        {
                            Height = DrawingUtil.ParseValue(itemValue);
                            break;
                        }

                    case "z-index":
                        {
                            // This must be a whole number; unlike the wrap distances, a parse
                            // failure here is not caught.
                            ZIndex = long.Parse(itemValue);
                            break;
                        }

                    case "flip":
                        {
                            // A value can hold both letters, as in "xy". Flags are only ever set
                            // to true here, never cleared.
                            if (itemValue.Contains("x"))
                                FlipX = true;

                            if (itemValue.Contains("y"))
                                FlipY = true;

                            break;
                        }
                    case "rotation":
                        {
                            // A plain number is taken as degrees, while an "fd" suffix divides by
                            // 65536: "2949120fd" gives 45.
                            Angle = DrawingUtil.ParseValue(itemValue);
                            break;
                        }

                    case "visibility":
                        {
                            // Only the exact value "hidden" hides the shape; any other value
                            // leaves the flag as it was.
                            if( itemValue == "hidden")
                            {
                                IsInvisible = true;
                            }
                            break;
                        }
                    case "mso-position-horizontal":
                        // Dictionary.Add throws if this key was already added, which happens when
                        // the entry repeats in one style or when Parse runs twice on the same
                        // instance.
                        m_positionAttributes.Add("h-align", itemValue);
                        if (itemValue == "column" || itemValue == "character")
                        {
                            // Unsupported values are still stored; they are only logged.
                            Logger.Debug("We don't support " + itemValue + " horizontal alignment");
                        }
                        break;
                    case "mso-position-vertical":
                        m_positionAttributes.Add("v-align", itemValue);
                        if (itemValue == "line")
                        {
                            Logger.Debug("We don't support " + itemValue + " verical alignment");
                        }
                        break;
                    case "mso-position-horizontal-relative":
                        m_positionAttributes.Add("h-relative-to", itemValue);
                        break;
                    case "mso-position-vertical-relative":
                        m_positionAttributes.Add("v-relative-to", itemValue);
                        break;
                    // This overrides Position, so the outcome depends on whether this entry comes
                    // before or after a position entry. An unknown value only logs and leaves
                    // Position unchanged.
                    case "mso-wrap-style":
                        if(itemValue =="square")
                        {
                            Logger.Warn("Unsupported text wrap style within a shape: '" + itemValue + "'. Using Absolute positioning instead.");
                            Position = VMLShapeStylePosition.Absolute;
                        }
                        else if (itemValue == "topandbottom")
                        {
                            // Top-and-bottom wrapping keeps the shape in the text flow as Inline
                            // and records the wrap in ActualPosition.
                            Position = VMLShapeStylePosition.Inline;
                            ActualPosition = VMLShapeStylePosition.TopAndBottom;
                        }
                        else if(itemValue == "tight")
                        {
                            Position = VMLShapeStylePosition.Absolute;
                        }
                        else
                        {
                            Logger.Warn("Unsupported text wrap style within a shape: '" + itemValue + "'.");
                        }
                        break;
                    case "mso-height-relative":
                        if(itemValue == "margin")
                        {
                            m_relativeAnchor.Height.RelativeTo = RelativeValues.Margin;
                        }
                        else if( itemValue == "page")
                        {
                            m_relativeAnchor.Height.RelativeTo = RelativeValues.Page;
                        }
                        else
                        {
                            Logger.Debug("Text box defined with mso-height-relative:" + itemValue + " is not supported");
                        }
                        break;
                    case "mso-height-percent":
                        // The value is parsed with the current culture, unlike ParseValue's
                        // invariant culture. On success, RelativeTo is forced to Page, so an
                        // earlier mso-height-relative:margin is replaced, but a later one wins.
                        if(double.TryParse(itemValue, out m_relativeAnchor.Height.Value))
                        {
                            m_relativeAnchor.Height.HasValue = true;
                            m_relativeAnchor.Height.RelativeTo = RelativeValues.Page;
                        }
                        break;
                    case "mso-width-relative":
                        if (itemValue == "margin")
                        {
                            m_relativeAnchor.Width.RelativeTo = RelativeValues.Margin;
                        }
                        else if (itemValue == "page")
                        {
                            m_relativeAnchor.Width.RelativeTo = RelativeValues.Page;
                        }
                        else
                        {
                            Logger.Debug("Text box defined with mso-width-relative:" + itemValue + " is not supported");
                        }
                        break;
                    case "mso-width-percent":
                        // Same rule as the height percentage: success marks HasValue and forces
                        // Page, so the order of the entries decides the final reference.
                        if (double.TryParse(itemValue, out m_relativeAnchor.Width.Value))
                        {
                            m_relativeAnchor.Width.HasValue = true;
                            m_relativeAnchor.Width.RelativeTo = RelativeValues.Page;
                        }
                        break;
                    case "mso-wrap-distance-left":
                        // Any parse failure falls back to 0 instead of ending the whole Parse.
                        try { WrapDistanceLeft = DrawingUtil.ParseValue(itemValue); } catch { WrapDistanceLeft = 0; }
                        break;
                    case "mso-wrap-distance-right":
                        try { WrapDistanceRight = DrawingUtil.ParseValue(itemValue); } catch { WrapDistanceRight = 0; }
                        break;
                    case "mso-wrap-distance-top":
                        try { WrapDistanceTop = DrawingUtil.ParseValue(itemValue); } catch { WrapDistanceTop = 0; }
                        break;
                    case "mso-wrap-distance-bottom":
                        try { WrapDistanceBottom = DrawingUtil.ParseValue(itemValue); } catch { WrapDistanceBottom = 0; }
                        break;
                }
            }

            // Runs after the loop, so the order of the entries does not matter. A right-aligned
            // shape takes its right offset as its left margin; with no right entry, MarginLeft
            // becomes 0.
            if(m_positionAttributes.ContainsKey("h-align") && m_positionAttributes["h-align"] == "right" )
            {
                MarginLeft = MarginRight;
            }
        }
        internal void ComputeRelativeSize(DocumentFormat.OpenXml.Vml.Shape m_shape)
        {
            // Absolutely positioned shapes keep the Width taken from the style.
            if( Position == VMLShapeStylePosition.Absolute )
            {
                return;
            }

            OpenXmlElement baseElement = OOXmlUtil.GetBaseElement(m_shape);
            if (baseElement == null)
            {
                return;
            }

            // Only shapes that sit in a Word main document have a page size to measure against.
            if (!(baseElement is DocumentFormat.OpenXml.Wordprocessing.Document))
            {
                return;
            }

            // The first SectionProperties in document order supplies the page size and margins.
            var sectionProp = OOXmlUtil.GetMainDocumentPart(baseElement).Document.Descendants<DocumentFormat.OpenXml.Wordprocessing.SectionProperties>();
            var sectionPropFirst = sectionProp.Count() != 0 ? sectionProp.First() : null;

            if(sectionPropFirst == null || sectionPropFirst.ChildElements == null)
            {
                return;
            }

            var pageSize = sectionPropFirst.ChildElements.First<DocumentFormat.OpenXml.Wordprocessing.PageSize>();
            var margin = sectionPropFirst.ChildElements.First<DocumentFormat.OpenXml.Wordprocessing.PageMargin>();

            // Twips become pixels by dividing by 15 (1440 twips per inch over 96 pixels per inch),
            // with integer division: 12240 twips gives 816 pixels. Margins of 1440 on each side
            // give 192.
            PointF pageWidth = new PointF() { X = (float)(pageSize.Width.Value / 15u), Y = (float)(pageSize.Height.Value / 15u) };
            PointF marginWidth = new PointF() { X = (float)((margin.Left.Value + margin.Right.Value) / 15u), Y = (float)((margin.Top.Value + margin.Bottom.Value) / 15) };

            // Only Width is computed here. The stored value is in thousandths, so 500 means half.
            if (m_relativeAnchor.Width.HasValue)
            {
                switch(m_relativeAnchor.Width.RelativeTo)
                {
                    case RelativeValues.Page:
                        // Example: a page 816 pixels wide with a value of 500 gives 408.
                        Width = (float)(pageWidth.X * m_relativeAnchor.Width.Value / 1000);
                        break;
                    case RelativeValues.Margin:
                        // Example: (816 - 192) * 500 / 1000 = 312.
                        Width = (float) ((pageWidth.X - marginWidth.X) * m_relativeAnchor.Width.Value / 1000);
                        break;
                }
            }
        }

        public void ParseTextWrap(OpenXmlElement styledElement)
        {
            // The reset comes first, so an element with no wrap child ends as Absolute even if
            // Parse set TopAndBottom.
            ActualPosition = VMLShapeStylePosition.Absolute;
            // The first wrap element found anywhere under the element is used.
            var textWrap = styledElement.Descendants<DocumentFormat.OpenXml.Vml.Wordprocessing.TextWrap>().FirstOrDefault();
            if (textWrap == null || textWrap.Type == null || !textWrap.Type.HasValue)
                return;
            if (textWrap.Type.Value == DocumentFormat.OpenXml.Vml.Wordprocessing.WrapValues.TopAndBottom)
            {
                ActualPosition = VMLShapeStylePosition.TopAndBottom;
            }
            else if (textWrap.Type.Value == DocumentFormat.OpenXml.Vml.Wordprocessing.WrapValues.Tight)
            {
                Logger.Warn("Unsupported wrap style: '" + textWrap.Type.Value.ToString() + "'. Using TopAndBottom wrapping instead.");
                // Tight wrapping is logged and then stored as Square.
                ActualPosition = VMLShapeStylePosition.Square;
            }
            else if (textWrap.Type.Value == DocumentFormat.OpenXml.Vml.Wordprocessing.WrapValues.Square)
            {
                // Any other wrap type leaves ActualPosition at Absolute.
                ActualPosition = VMLShapeStylePosition.Square;
            }
        }
    }
}
