/*
 * Wraps a paragraph's lines in a para element that holds a canvas element for the content,
 * followed by a size element. WriteContainerBegin writes the paragraph's attributes and opens para
 * and canvas. The caller writes the lines in between, and WriteContainerEnd closes the canvas,
 * writes the size worked out from those lines and closes para. A negative first-line indent is
 * shifted into the margins: it is added to the para's margin-left, the canvas gets the same amount
 * back as a positive margin-left, and the written width grows by that amount.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace RallaRen.LayoutEngine
{
    internal class ParagraphContainer : LayoutPartContainer
    {
        private readonly Paragraph _paragraph;
        private readonly float _pageContentWidth;
        private readonly bool _minimizeWidth;
        private readonly bool _useExcelCellsBehaviour;

        public ParagraphContainer(Paragraph paragraph, float pageContentWidth, bool minimizeWidth = false, bool useExcelCellsBehaviour = false)
        {
            _paragraph = paragraph;
            _pageContentWidth = pageContentWidth;
            _minimizeWidth = minimizeWidth;
            _useExcelCellsBehaviour = useExcelCellsBehaviour;
        }

        public override void WriteContainerBegin(XmlWriter pen)
        {
            //Write paragraph element
            pen.WriteStartElement("para");
            // Returns the first-line indent, or 0 when the paragraph has none.
            var firstLineIndent = WriteParagraphProperties(pen, _paragraph);

            pen.WriteStartElement("canvas");
            // An indent of -12 gives the canvas margin-left 12, offsetting the 12 taken off the
            // para's margin-left.
            if (firstLineIndent < 0)
            {
                pen.WriteAttributeString("margin-left", (-firstLineIndent).ToString());
            }
        }

        public Paragraph Paragraph => _paragraph;
        /// <summary>
        /// Must be set before WriteContainerEnd, because the top space is measured from it.
        /// </summary>
        public float ContainerY { get; set; }

        public override void WriteContainerEnd(XmlWriter pen, List<LayoutLine> lines)
        {
            var topPadding = (float) _paragraph.GetTopSpacing();
            // lines must hold at least one line, or First throws. The top space is the gap from
            // ContainerY to the first line, less the absolute top spacing. For example, a first
            // line at 120, ContainerY 100 and top spacing 6 give 14.
            var relativeTopSpace = lines.First().Y - System.Math.Abs(topPadding) - ContainerY;

            var bottomPadding = (float) _paragraph.GetBottomSpacing();

            // A negative bottom spacing shrinks that top space further.
            if (bottomPadding < 0)
                relativeTopSpace += bottomPadding;

            // The height runs from the first line's top to the last line's bottom, plus the top
            // space. For example, a first Y of 120, a last Y of 150 with height 15, and a top
            // space of 14 give 59.
            var height = lines.Last().Y + lines.Last().Height - lines.First().Y + relativeTopSpace;

            // Closes the canvas, so the size element follows it inside para.
            pen.WriteEndElement();

            pen.WriteStartElement("size");

            // Optimized text takes its height from the row, which needs the paragraph's
            // grandparent to be a TableRow; any other grandparent makes the cast throw.
            if (_paragraph.HasOptimizedText())
            {
                var heightValue = ((TableRow) _paragraph.Parent.Parent).Height.ToString();
                pen.WriteAttributeString("height", heightValue);
            }
            else
            {
                pen.WriteAttributeString("height", height.ToString());
            }

            float additionalHorizontalOffset = (float) _paragraph.GetHorizontalSpacing(false);
            //the width value must include negative first-line-indent property
            if (_paragraph.Properties.GetProperty("first-line-indent") != string.Empty)
            {
                double firstLineIndentValue = 0;
                // Parsed with the current culture, like the same value in
                // WriteParagraphProperties.
                firstLineIndentValue = System.Convert.ToDouble(_paragraph.Properties.GetProperty("first-line-indent"));
                if (firstLineIndentValue < 0)
                {
                    additionalHorizontalOffset += (float)firstLineIndentValue;
                }
            }

            // In minimize-width or Excel-cell mode the width is the farthest content end over all
            // slots, or 0 when there are none. Otherwise it is the page content width less the
            // spacing and any negative indent. For example, 500 with spacing 40 and indent -10
            // gives 470.
            var width = this._minimizeWidth || this._useExcelCellsBehaviour
                ? lines.SelectMany(x => x.Slots).Select(x => x.ContentEndX).DefaultIfEmpty().Max()
                : _pageContentWidth - additionalHorizontalOffset;

            pen.WriteAttributeString("width", width.ToString());

            pen.WriteEndElement();
            // Closes para, after the size element closed on the line above.
            pen.WriteEndElement();
        }

        /// <summary>
        /// Writes the paragraph's attributes onto the open para element, which must come before any
        /// child element is started. obj must be a Paragraph, because the casts in this method
        /// throw otherwise.
        /// </summary>
        private double WriteParagraphProperties(XmlWriter pen, XmlObject obj)
        {
            // Apply heading
            if (((Paragraph) obj).Heading > 0)
                pen.WriteAttributeString("heading", ((Paragraph) obj).Heading.ToString());

            // Apply bidi attribute
            if( ( (Paragraph) obj).IsBIDI() )
                pen.WriteAttributeString("bidi", "true");

            //Write margins
            obj.Properties.WriteProperty("margin-top", pen);
            obj.Properties.WriteProperty("margin-bottom", pen);
            obj.Properties.WriteProperty("text-align", pen);

            //Apply negative first-line-ident properties
            double firstLineIndentValue = 0;
            // With margin-left 20 and indent -12, margin-left 8 is written. A missing or
            // unparsable margin-left counts as 0, because TryParse leaves mlValue at 0.
            if (obj.Properties.GetProperty("first-line-indent") != string.Empty)
            {
                firstLineIndentValue = System.Convert.ToDouble(obj.Properties.GetProperty("first-line-indent"));
                if (firstLineIndentValue < 0)
                {
                    double mlValue;
                    double.TryParse(obj.Properties.GetProperty("margin-left"), out mlValue);
                    pen.WriteAttributeString("margin-left", (mlValue + firstLineIndentValue).ToString());
                }
                else
                    obj.Properties.WriteProperty("margin-left", pen);
            }
            else
                obj.Properties.WriteProperty("margin-left", pen);

            obj.Properties.WriteProperty("margin-right", pen);
            obj.Properties.WriteProperty("border-top-width", pen);
            obj.Properties.WriteProperty("border-top-color", pen);
            obj.Properties.WriteProperty("border-bottom-width", pen);
            obj.Properties.WriteProperty("border-bottom-color", pen);
            obj.Properties.WriteProperty("border-left-width", pen);
            obj.Properties.WriteProperty("border-left-color", pen);
            obj.Properties.WriteProperty("border-right-width", pen);
            obj.Properties.WriteProperty("border-right-color", pen);
            obj.Properties.WriteProperty("background", pen);
            obj.Properties.WriteProperty("space-before", pen);
            obj.Properties.WriteProperty("space-after", pen);

            obj.Properties.WriteProperty("list-type", pen);
            obj.Properties.WriteProperty("list-format", pen);
            obj.Properties.WriteProperty("list-level", pen);

            // Unlike the properties above, this one is passed to WriteProperty only when the
            // paragraph has a non-empty value for it.
            if (obj.Properties.GetProperty("border-collapse-behavior") != string.Empty)
                obj.Properties.WriteProperty("border-collapse-behavior", pen);

            return firstLineIndentValue;
        }
    }
}
