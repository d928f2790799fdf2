/*
 * Groups several TextLayoutPart pieces into one inline part, and adding or removing a piece keeps
 * the size in step. The width is the sum of the piece widths and the height is that of the tallest
 * piece. IsFirstContainerElement is true when any piece has it. The pieces are placed side by side
 * from this part's position only when PreRenderTextParts or WriteXml runs, so any position set on
 * a piece before then is overwritten.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;

namespace RallaRen.LayoutEngine
{
    internal class CompositeTextLayoutPart : InlineLayoutPart
    {
        private readonly List<TextLayoutPart> _textParts = new List<TextLayoutPart>();

        public CompositeTextLayoutPart(InlineMetrics inlineMetrics, SizeF size, LayoutPartContainer container)
            : base(inlineMetrics, size, container)
        { }

        /// <summary>
        /// Starts from a zero size and takes the inline metrics, container and generating object
        /// from the first piece. The composite then reports these for every piece added later.
        /// </summary>
        public CompositeTextLayoutPart(TextLayoutPart firstPart)
            : base(firstPart.InlineMetrics, new SizeF(), firstPart.Container)
        {
            _textParts.Add(firstPart);

            Size.Width += firstPart.Size.Width;
            Size.Height = Math.Max(Size.Height, firstPart.Size.Height);
            GeneratingObject = firstPart.GeneratingObject;
            IsFirstContainerElement = firstPart.IsFirstContainerElement;
        }

        public void Add(TextLayoutPart textPart)
        {
            _textParts.Add(textPart);
            Size.Width += textPart.Size.Width;
            Size.Height = Math.Max(Size.Height, textPart.Size.Height);
            // Adding can only turn the flag on; Remove recomputes it from the pieces that remain.
            IsFirstContainerElement |= textPart.IsFirstContainerElement;
        }

        public void Insert(int index, TextLayoutPart textPart)
        {
            // Insert only changes list order. X positions come from that order later, when the
            // pieces are placed.
            _textParts.Insert(index, textPart);
            Size.Width += textPart.Size.Width;
            Size.Height = Math.Max(Size.Height, textPart.Size.Height);
            IsFirstContainerElement |= textPart.IsFirstContainerElement;
        }

        public TextLayoutPart Remove(TextLayoutPart part)
        {
            _textParts.Remove(part);

            Size.Width -= part.Size.Width;

            // Height is rescanned only when the removed piece was as tall as the composite. For
            // example, heights 10 and 14 with 14 removed give 10. An empty list gives 0.
            if (Size.Height == part.Size.Height)
                Size.Height = _textParts.Any() ? _textParts.Max(x => x.Size.Height) : 0.0f;

            // When no pieces remain, the width is forced to exactly 0, dropping any float
            // remainder left by the subtractions.
            if (IsEmpty)
                Size.Width = 0.0f;

            IsFirstContainerElement = _textParts.Any(x => x.IsFirstContainerElement);

            return part;
        }

        public TextLayoutPart GetFirstPart()
        {
            // First and Last throw InvalidOperationException on an empty composite, so check
            // IsEmpty before calling either method.
            return _textParts.First();
        }

        public TextLayoutPart GetLastPart()
        {
            return _textParts.Last();
        }

        public IEnumerable<TextLayoutPart> PreRenderTextParts()
        {
            // Places the pieces left to right from this part's X, each starting where the previous
            // one ends, and all on this part's Y. For example, X 10 and widths 5 and 7 give 10 and
            // 15. The list that comes back is the live list itself.
            var partX = Position.X;

            foreach (var p in _textParts)
            {
                p.Position.X = partX;
                p.Position.Y = Position.Y;

                partX += p.Size.Width;
            }

            return _textParts;
        }

        public bool IsEmpty => _textParts.Count <= 0;

        public override void WriteXml(XmlWriter pen, Resources res)
        {
            // Repeats the placement done by PreRenderTextParts before each piece writes itself, so
            // positions are correct even if that method was never called.
            var partX = Position.X;

            foreach (var p in _textParts)
            {
                p.Position.X = partX;
                p.Position.Y = Position.Y;

                partX += p.Size.Width;

                p.WriteXml(pen, res);
            }
        }

        public int PartsCount => _textParts.Count;
    }
}
