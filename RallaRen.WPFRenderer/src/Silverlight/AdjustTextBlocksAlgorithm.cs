/*
 * Corrects the horizontal placement of text blocks on a rendered page and vertically aligns text
 * inside drawing shapes. AdjustTextBlocks walks the page's selectable elements in order. For each
 * neighbouring pair of text blocks from the same paragraph whose boxes collide, it shifts the
 * second block right by changing its matrix offset. It records each shift in m_deltas so the next
 * pair can measure against the unshifted position. It then passes each text block's Text to
 * AlignTextBox, which offsets paragraph content inside the nearest DrawingObject ancestor
 * according to its AlignHeight, and moves blocks into their background rectangles.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RallaRen.Silverlight
{
    class AdjustTextBlocksAlgorithm
    {
        /// <summary>
        /// Set at the start of every AdjustTextBlocks call, even when a rotated page makes it
        /// return without changing anything.
        /// </summary>
        bool m_hasAdjustedTextBlocks;
        /// <summary>
        /// Set when the first full AdjustTextBlocks call finishes; after that AlignTextBox returns
        /// at once, so alignment runs only on the first pass.
        /// </summary>
        bool m_hasAlignedTextBox;
        PageObject m_pageObject;
        /// <summary>
        /// Maps an index in SelectableElements to the horizontal shift applied to that element when
        /// it was the second block of a pair; a missing key means no shift.
        /// </summary>
        Dictionary<int, double> m_deltas = new Dictionary<int, double>();

        public AdjustTextBlocksAlgorithm(PageObject _pageObject)
        {
            m_pageObject = _pageObject;
        }

        public void AdjustTextBlocks()
        {
            m_hasAdjustedTextBlocks = true;
            // Any non-zero rotate mode skips both the pairwise shifting and the alignment below.
            if (m_pageObject.RotateMode != 0)
            {
                return;
            }
            // One Arabic or Hebrew text block anywhere on the page turns off the pairwise shifting
            // for the whole page, while the alignment loop further down still runs.
            bool hasArabicOrHebrew = false;
            for (int i = 0; i < m_pageObject.SelectableElements.Count; ++i)
            {
                if (m_pageObject.SelectableElements[i].GetType() != typeof(TextBlock))
                {
                    continue;
                }

                if (Utils.IsArabicOrHebrew(((TextBlock)m_pageObject.SelectableElements[i]).Text))
                {
                    hasArabicOrHebrew = true;
                    break;
                }
            }

            if (!hasArabicOrHebrew)
            {
                // Stops one short of the end because each step looks at elements i and i + 1; a
                // non-text element between two blocks breaks the chain of pairs.
                for (int i = 0; i < m_pageObject.SelectableElements.Count - 1; ++i)
                {
                    if (m_pageObject.SelectableElements[i].GetType() != typeof(TextBlock))
                    {
                        continue;
                    }

                    if (m_pageObject.SelectableElements[i + 1].GetType() != typeof(TextBlock))
                    {
                        continue;
                    }

                    TextBlock firstEle = (TextBlock)m_pageObject.SelectableElements[i];
                    TextBlock secondEle = (TextBlock)m_pageObject.SelectableElements[i + 1];

                    SelectableElementInfo firstTextInfo = (SelectableElementInfo)firstEle.Tag;
                    SelectableElementInfo secondTextInfo = (SelectableElementInfo)secondEle.Tag;
                    // Only blocks generated from the same paragraph are treated as a run of text
                    // that can collide.
                    if (firstTextInfo.GeneratingObject.GetAncestor<Paragraph>() != secondTextInfo.GeneratingObject.GetAncestor<Paragraph>())
                    {
                        continue;
                    }

                    ContainerObject firstTextContainer = firstTextInfo.GeneratingObject.GetAncestor<ContainerObject>();
                    if (firstTextContainer != null && firstTextContainer.Rotation != 0.0)
                    {
                        continue;
                    }
                    ContainerObject secondTextContainer = secondTextInfo.GeneratingObject.GetAncestor<ContainerObject>();
                    if (secondTextContainer != null && secondTextContainer.Rotation != 0.0)
                    {
                        continue;
                    }

                    // Both rectangles are measured relative to the page after layout, so rect1
                    // already includes any shift applied earlier to element i.
                    Rect rect1 = Utils.GetRelativeRect(firstEle, m_pageObject.VisualElement as FixedDocumentPage);
                    Rect rect2 = Utils.GetRelativeRect(secondEle, m_pageObject.VisualElement as FixedDocumentPage);

                    // The first block ends before the second begins, so there is no horizontal
                    // contact and nothing needs moving.
                    if (rect1.Right < rect2.Left)
                    {
                        continue;
                    }

                    if (rect1.Height == 0 || rect2.Height == 0 || rect1.Width == 0 || rect2.Width == 0) //can not compare width of image 
                    {
                        continue;
                    }

                    if (IsRotated(firstEle.RenderTransform as MatrixTransform))
                    {
                        continue;
                    }
                    if (IsRotated(secondEle.RenderTransform as MatrixTransform))
                    {
                        continue;
                    }

                    // Subtracting lastDelta from rect1 below recovers where the first block sat
                    // before its own shift, so chained shifts are measured against original
                    // positions.
                    double lastDelta = 0;
                    if (m_deltas.ContainsKey(i))
                    {
                        lastDelta = m_deltas[i];
                    }

                    bool maybeOverlap = false;
                    // When the second block lies fully left of the first, the pair is kept only if
                    // the second block still reaches the first block's unshifted left edge.
                    if (rect2.Right < rect1.Left) //overlap
                    {
                        if (rect2.Right < rect1.Left - lastDelta)
                        {
                            continue;
                        }
                    }

                    // With lastDelta 0, rect1 at 10..50 and rect2 at 40..80: leftPos is 40,
                    // rigthPos 10 and minRight 50, so overlapWidth is 10 and maxWidth, the
                    // combined span, is 70.
                    double leftPos = Math.Max(rect1.Left - lastDelta, rect2.Left);
                    double rigthPos = Math.Min(rect1.Left - lastDelta, rect2.Left);
                    double minRight = Math.Min(rect1.Right - lastDelta, rect2.Right);
                    double maxWidth = Math.Max(rect1.Right - lastDelta, rect2.Right) - rigthPos;
                    double overlapWidth = minRight - leftPos;


                    // Blocks marked position-relative skip the line, font and duplicate tests
                    // below, so they are always shifted.
                    bool isPositionRelative = IsPositionRelative(secondTextInfo);
                    // If the first block sits above the second and they share less than 70% of the
                    // smaller height, they are on different lines. For rect1 at 0..10 and rect2 at
                    // 4..16, the shared 6 is below 7, so the pair is skipped.
                    if (!isPositionRelative && rect1.Top < rect2.Top && rect1.Bottom < rect2.Bottom && rect1.Bottom - rect2.Top < 0.7 * Math.Min(rect1.Height, rect2.Height))
                    {
                        continue;
                    }
                    // Mirror case, with the first block lying below the second.
                    if (!isPositionRelative && rect1.Top > rect2.Top && rect1.Bottom > rect2.Bottom)
                    {
                        if (rect2.Bottom - rect1.Top < 0.7 * Math.Min(rect1.Height, rect2.Height))
                        {
                            continue;
                        }
                    }

                    // A whitespace-only first block may not push the second block when the two
                    // differ in height, font family and parent.
                    if (!isPositionRelative && rect1.Height != rect2.Height)
                    {
                        if (firstEle.FontFamily != secondEle.FontFamily)
                        {
                            if (firstTextInfo.GeneratingObject.Parent != secondTextInfo.GeneratingObject.Parent)
                            {
                                if (firstEle.Text.Trim() == string.Empty)
                                {
                                    continue;
                                }
                            }
                        }
                    }

                    // True for two identical one-character blocks that cover the same span to
                    // within 0.01.
                    bool sameText = firstEle.Text == secondEle.Text && secondEle.Text.Length == 1 && Math.Abs(overlapWidth - maxWidth) < 0.01;


                    // Near-complete overlap (above 90% of the span, or within 8 units of it) where
                    // one text contains the other marks the pair as a likely duplicate rendering.
                    // An exact match within 0.1 does not count.
                    if (!maybeOverlap && !isPositionRelative && !sameText)
                    {
                        if (overlapWidth > 0 && maxWidth > 0)
                        {
                            if (overlapWidth / maxWidth > 0.9 || Math.Abs(overlapWidth - maxWidth) <= 8)
                            {
                                if (firstEle.Text.Contains(secondEle.Text) || secondEle.Text.Contains(firstEle.Text))
                                {
                                    if (!(Math.Abs(overlapWidth - maxWidth) < 0.1))
                                    {
                                        maybeOverlap = true;
                                    }
                                }
                            }
                        }
                    }

                    // A duplicate-like pair reuses the first block's shift so both stay stacked;
                    // otherwise the second block moves so its left edge meets the first block's
                    // right edge. In the example above, delta is 50 - 40 = 10, which moves rect2
                    // to 50..90.
                    double delta = maybeOverlap ? lastDelta : rect1.Right - rect2.Left;
                    // Stored under the second block's index so that the next pair can subtract it.
                    m_deltas[i + 1] = delta;

                    // The cast requires the render transform to be a MatrixTransform. The new
                    // matrix keeps the scale and skew terms and adds delta to OffsetX only.
                    var oriTransform = ((MatrixTransform)secondEle.RenderTransform).Matrix;

                    var value00 = oriTransform.M11;
                    var value01 = oriTransform.M12;
                    var value10 = oriTransform.M21;
                    var value11 = oriTransform.M22;
                    var value20 = oriTransform.OffsetX;
                    var value21 = oriTransform.OffsetY;

                    MatrixTransform newTransform = new MatrixTransform();
                    newTransform.Matrix = new System.Windows.Media.Matrix(value00, value01, value10, value11, value20 + delta, value21);
                    secondEle.RenderTransform = newTransform;
                    // Layout is refreshed immediately so that later pairs measure the moved block
                    // through GetRelativeRect.
                    secondEle.UpdateLayout();

                    Text text = secondTextInfo.GeneratingObject as Text;
                    // The background rectangle gets the same transform so it follows the shifted
                    // text.
                    if (text.BackgroundRectangle != null)
                    {
                        text.BackgroundRectangle.RenderTransform = newTransform;
                        text.BackgroundRectangle.UpdateLayout();
                    }
                }
            }
            // Runs whether or not any shifting happened; AlignTextBox does its work only during
            // the first call of AdjustTextBlocks.
            for (int i = 0; i < m_pageObject.SelectableElements.Count; ++i)
            {
                if (m_pageObject.SelectableElements[i].GetType() != typeof(TextBlock))
                {
                    continue;
                }
                TextBlock textBlock = (TextBlock)m_pageObject.SelectableElements[i];
                Text text = (Text)((SelectableElementInfo)textBlock.Tag).GeneratingObject;
                AlignTextBox(text);
                // A block whose text has a background rectangle is moved into that rectangle's
                // children, and its own transform is cleared so the rectangle it now sits in
                // places it.
                if (text.BackgroundRectangle != null)
                {
                    var parent = textBlock.Parent as Panel;
                    if (parent != null)
                    {
                        parent.Children.Remove(textBlock);
                        text.BackgroundRectangle.Children.Add(textBlock);
                        textBlock.RenderTransform = null;
                    }
                }
            }

            // Set after the loop, so every text block has been through AlignTextBox during this
            // first pass.
            m_hasAlignedTextBox = true;
        }

        /// <summary>
        /// Walks up from textObj to the nearest DrawingObject ancestor. If one is found, it sizes
        /// the node directly below it to the drawing and offsets each of that node's children
        /// according to its paragraph's AlignHeight.
        /// </summary>
        private void AlignTextBox(Text textObj)
        {
            if (m_hasAlignedTextBox)
            {
                return;
            }

            //find drawingobject
            UIElementObject currNode = textObj;
            UIElementObject prevNode = currNode;
            DrawingObject txtContainer = null;
            bool bFindDrawingObj = false;
            // prevNode ends as the direct child of the DrawingObject; if the root is reached
            // without finding one, nothing is changed.
            while (currNode != null)
            {
                prevNode = currNode;
                currNode = currNode.Parent;
                if (currNode is DrawingObject)
                {
                    txtContainer = currNode as DrawingObject;
                    bFindDrawingObj = true;
                    break;
                }
            }

            if (bFindDrawingObj)
            {
                //calculate text height
                double totalHeight = 0;
                double containerWidth = txtContainer.Width;
                double containerHeight = txtContainer.Height;

                // The node below the drawing is stretched to the drawing's full size, so the
                // alignment offsets are measured against the shape.
                prevNode.VisualElement.Width = containerWidth;
                prevNode.VisualElement.Height = containerHeight;

                foreach (var childNode in prevNode.Children)
                {
                    // The first child of each child node is taken as the paragraph container. Its
                    // rendered height, or the drawing height when that is NaN, is the space the
                    // text is aligned within.
                    var paraObj = childNode.Children[0] as ContainerObject;
                    double paraHeight = paraObj.VisualElement.ActualHeight;
                    if (double.IsNaN(paraHeight))
                    {
                        paraHeight = containerHeight;
                    }

                    // Content height is the rendered height of each text node plus its top and
                    // bottom margins.
                    foreach (var textNode in paraObj.Children)
                    {
                        totalHeight += textNode.VisualElement.ActualHeight;
                        totalHeight += textNode.VisualElement.Margin.Top + textNode.VisualElement.Margin.Bottom;
                    }

                    double deltaTop = 0;
                    double deltaLeft = 0;
                    // The offset is the free space (paraHeight - totalHeight): half of it for
                    // Center, all of it for Bottom, none for Top. With paraHeight 100, totalHeight
                    // 40, Center and no rotation, deltaLeft is 30.
                    switch (paraObj.AlignHeight)
                    {
                        case AlignHeight.Top:
                            childNode.VisualElement.VerticalAlignment = VerticalAlignment.Top;
                            break;
                        case AlignHeight.Center:
                            childNode.VisualElement.VerticalAlignment = VerticalAlignment.Top;
                            // For 90° and 270° rotations the offset goes into deltaTop, with
                            // opposite signs, instead of deltaLeft.
                            if (paraObj.Rotation == 90.0)
                            {
                                deltaTop = -(paraHeight - totalHeight) / 2;
                            }
                            else if (paraObj.Rotation == 270.0)
                            {
                                deltaTop = (paraHeight - totalHeight) / 2;
                            }
                            else
                            {
                                deltaLeft = (paraHeight - totalHeight) / 2;
                            }
                            break;
                        case AlignHeight.Bottom:
                            childNode.VisualElement.VerticalAlignment = VerticalAlignment.Top;
                            if (paraObj.Rotation == 90.0)
                            {
                                deltaTop = -(paraHeight - totalHeight);
                            }
                            else if (paraObj.Rotation == 270.0)
                            {
                                deltaTop = paraHeight - totalHeight;
                            }
                            else
                            {
                                deltaLeft = paraHeight - totalHeight;
                            }
                            break;
                        default:
                            // Any other alignment value leaves this child's transform unchanged.
                            continue;
                    }
                    // A vertical flip reverses the direction of the offset.
                    if (paraObj.HasFlipV)
                    {
                        deltaTop = -deltaTop;
                        deltaLeft = -deltaLeft;
                    }
                    MatrixTransform childTransform = new System.Windows.Media.MatrixTransform();
                    {
                        TransformGroup group = new TransformGroup();
                        TranslateTransform translateTransform = new TranslateTransform();
                        // deltaTop feeds the X translation and deltaLeft the Y translation, so
                        // rotated paragraphs shift horizontally and unrotated ones vertically. In
                        // the example above, the child moves 30 down.
                        translateTransform.X = deltaTop;
                        translateTransform.Y = deltaLeft;
                        group.Children.Add(translateTransform);
                        childTransform.Matrix = group.Value;
                    }

                    childNode.VisualElement.RenderTransform = childTransform;
                }
            }
        }

        /// <summary>
        /// Maps the horizontal segment from (0,0) to (100,0) through the transform. A null
        /// transform, or one that keeps the segment horizontal (as pure scaling and translation
        /// do), is not counted as rotated.
        /// </summary>
        private bool IsRotated(MatrixTransform transform)
        {
            if (transform == null)
            {
                return false;
            }
            var t1 = transform.Transform(new Point(0, 0));
            var t2 = transform.Transform(new Point(100, 0));
            if (t1.Y != t2.Y)
            {
                if (t1.X == t2.Y)
                {
                    return false;
                }
                return true;
            }
            return false;
        }


        public bool HasAdjustedTextBlocks
        {
            get
            {
                return m_hasAdjustedTextBlocks;
            }
        }

        public bool HasAlignedTextBox
        {
            get
            {
                return m_hasAlignedTextBox;
            }
        }

        /// <summary>
        /// Returns true only when the generating object is a Text whose Attributes hold a
        /// "position-relative" entry that Convert.ToBoolean reads as true. A null info, any other
        /// object type or a missing key gives false.
        /// </summary>
        private bool IsPositionRelative(SelectableElementInfo selectionInfo)
        {
            if (selectionInfo == null)
            {
                return false;
            }
            Text text = selectionInfo.GeneratingObject as Text;
            if (text == null)
            {
                return false;
            }
            if (!text.Attributes.ContainsKey("position-relative"))
            {
                return false;
            }

            return System.Convert.ToBoolean(text.Attributes["position-relative"]);
        }
    }
}
