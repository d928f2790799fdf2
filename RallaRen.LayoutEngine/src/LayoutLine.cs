/*
 * Represents one horizontal line of laid-out content at a fixed Y, split into slots that each hold
 * inline parts. The line's height grows through UpdateCrtLineHeight as parts are placed: it is the
 * largest ascent plus the largest descent seen. WriteXml walks the slots in order and merges
 * neighbouring text pieces that share a generating object into one text part. It writes each part
 * with its Y made relative to the container, and any non-text part ends a merge run. FindContainer
 * and IsEmpty let callers decide which container a line belongs to and whether it holds anything.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Xml;

namespace RallaRen.LayoutEngine
{
    internal class LayoutLine
    {
        /// <summary>
        /// UpdateCrtLineHeight only ever raises these values; assigning Metrics is the only way to
        /// lower them.
        /// </summary>
        private InlineMetrics _metrics = new InlineMetrics(0f, 0f);

        public LayoutLine(float y, LayoutSlot[] slots)
        {
            Y = y;
            Slots = slots;
        }

        /// <summary> Gets the y coordinate of the line. </summary>
        public float Y { get; private set; }

        /// <summary> Gets the metrics of the line. </summary>
        /// <remarks>The initial ascent and descent is zero.</remarks>
        public InlineMetrics Metrics
        {
            get
            {
                return _metrics;
            }
            set
            {
                _metrics = value;
            }
        }

        /// <summary> Gets the top margin specified by xml. </summary>
        public float TopMargin { get; private set; }

        /// <summary> Gets the bottom margin specified by xml. </summary>
        public float BottomMargin { get; private set; }

        /// <summary> Gets the height of the line. </summary>
        public float Height
        {
            get
            {
                return _metrics.Ascent + _metrics.Descent;
            }
        }

        /// <summary> Gets the slots in the line. </summary>
        public LayoutSlot[] Slots { get; set; }

        /// <summary> Gets or sets whether the line contains a floating content element, e.g. image. </summary>
        public bool ContainsFloatingContent { get; set; }

        /// <summary> Gets the index of the next slot in the line that has the given available width. </summary>
        /// <remarks>
        ///     If there are no more slots with the given available width then return -1.
        /// </remarks>
        public int GetNextSlotIndex(int currentSlotIndex, float desiredWidth)
        {
            // The search starts after the current slot, so passing -1 searches from the first
            // slot. Slots with too little room are skipped rather than ending the search.
            for (var i = currentSlotIndex + 1; i < Slots.Length; i++)
            {
                if (Slots[i].AvailableWidth >= desiredWidth)
                    return i;
            }
            return -1;
        }

        public void WriteXml(XmlWriter pen, Resources res, float containerY, float containerOffset)
        {
            foreach (var slot in Slots)
            {
                // A merge run never crosses slots: whatever is pending is flushed at the end of
                // each slot.
                TextLayoutPart accumulatedText = null;

                foreach (var element in slot.Elements)
                {
                    // Null means the element is not text. Pending text is flushed before the
                    // element is written, so the output keeps slot order.
                    var textElement = EnumerateTextElements(element);

                    if (textElement == null)
                    {
                        FlushAccumulatedText(ref accumulatedText, pen, res, containerY, containerOffset);
                        AdjustElementVerticalPosition(element, containerY, containerOffset);

                        element.WriteXml(pen, res);
                        continue;
                    }

                    foreach (var part in textElement)
                    {
                        var textPart = part;

                        if (accumulatedText == null)
                        {
                            // The run is a new TextLayoutPart, so the original pieces keep their
                            // own text and size. The run takes its position and bidi index from
                            // its first piece.
                            accumulatedText = new TextLayoutPart(textPart.Text, textPart.Size, textPart.InlineMetrics, textPart.Container, false);
                            accumulatedText.GeneratingObject = textPart.GeneratingObject;
                            accumulatedText.Position = part.Position;
                            accumulatedText.BidiIndex = part.BidiIndex;
                        }
                        else if (textPart.GeneratingObject == accumulatedText.GeneratingObject)
                        {
                            accumulatedText.Text += textPart.Text;
                            accumulatedText.Size = new SizeF(accumulatedText.Size.Width + textPart.Size.Width, Math.Max(accumulatedText.Size.Height, textPart.Size.Height));
                        }
                        else
                        {
                            // A piece from a different generating object writes out the pending
                            // run and starts a new one.
                            FlushAccumulatedText(ref accumulatedText, pen, res, containerY, containerOffset);

                            accumulatedText = new TextLayoutPart(textPart.Text, textPart.Size, textPart.InlineMetrics, textPart.Container, false);
                            accumulatedText.GeneratingObject = textPart.GeneratingObject;
                            accumulatedText.Position = part.Position;
                            accumulatedText.BidiIndex = part.BidiIndex;
                        }
                    }
                }

                // Writes the run still pending when the slot ends.
                FlushAccumulatedText(ref accumulatedText, pen, res, containerY, containerOffset);
            }
        }

        private System.Collections.Generic.IEnumerable<TextLayoutPart> EnumerateTextElements(InlineLayoutPart part)
        {
            // A plain text part yields itself. A composite yields its pieces after placing them
            // side by side, so the merge sees their real x positions.
            if (part is TextLayoutPart)
            {
                return new[] {(TextLayoutPart) part};
            }
            if (part is CompositeTextLayoutPart)
            {
                return ((CompositeTextLayoutPart) part).PreRenderTextParts();
            }

            return null;
        }

        private void AdjustElementVerticalPosition(InlineLayoutPart element, float containerY, float containerOffset)
        {
            // Floating and overlayed parts keep their positions. Other parts get the line's Y
            // added and the container's Y and offset taken away. For example, line Y 100, part Y
            // 4, container Y 80 and offset 2 give 22.
            if (!element.IsFloatingContent && !element.IsOverlayedContent)
            {
                element.Position = new System.Drawing.PointF(element.Position.X, this.Y + element.Position.Y - containerY - containerOffset);
            }
        }

        private void FlushAccumulatedText(ref TextLayoutPart element, XmlWriter pen, Resources res, float containerY, float containerOffset)
        {
            if (element != null)
            {
                AdjustElementVerticalPosition(element, containerY, containerOffset);

                // In a bidirectional paragraph each written run takes the paragraph's next text
                // index, replacing the index copied from its first piece, so the indices follow
                // write order.
                if (element.Container is ParagraphContainer && ((ParagraphContainer)element.Container).Paragraph.IsBIDI())
                {
                    element.BidiIndex = ((ParagraphContainer)element.Container).Paragraph.NextTextIndex();
                }
                element.WriteXml(pen, res);
                // Clearing the reference lets callers flush as often as they like without writing
                // a run twice.
                element = null;
            }
        }

        /// <summary> Find the most shallow layout container that has an element in the line. </summary>
        /// <returns> Null if no container was found. </returns>
        public LayoutPartContainer FindContainer()
        {
            // Elements without a container are skipped, and null comes back when no element has
            // one. The first container found is taken. A later element whose container is a direct
            // child of the current pick replaces it and ends the scan of that slot only; the
            // remaining slots are still scanned.
            LayoutPartContainer container = null;

            foreach (var slot in Slots)
            {
                foreach (var obj in slot.Elements)
                {
                    // Find shallowest container
                    if (obj.Container == null)
                        continue;

                    if (container == null)
                    {
                        container = obj.Container;
                    }
                    else
                    {
                        if (Object.ReferenceEquals(obj.Container.ParentContainer, container))
                        {
                            container = obj.Container;
                            break;
                        }
                    }
                }
            }
            return container;
        }

        public void UpdateCrtLineHeight(InlineMetrics metrics)
        {
            // Ascent and descent are maximised separately. A part with ascent 12 and descent 2
            // plus another with 9 and 5 give 12 and 5, which is height 17.
            _metrics.Ascent = Math.Max(_metrics.Ascent, metrics.Ascent);
            _metrics.Descent = Math.Max(_metrics.Descent, metrics.Descent);
            
        }

        public void SetMargins(float topMargin, float bottomMargin)
        {
            TopMargin = topMargin;
            BottomMargin = bottomMargin;
            // AreMarginsSet records that margins were given, even when both are zero.
            AreMarginsSet = true;
        }

        /// <summary>
        /// True when no slot holds an element, and also when the line has no slots at all.
        /// </summary>
        public bool IsEmpty => !Slots.Any(x => x.Elements.Count > 0);

        public bool AreMarginsSet { get; private set; }
    }
}
