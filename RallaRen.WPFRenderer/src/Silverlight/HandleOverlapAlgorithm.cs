/*
 * Finds text-box drawings on a page that cross the page margins and sit over other page text, then
 * widens the page, shifts margins and moves those drawings so the text no longer collides.
 * HandleOverlap drives the work. GetOverlappingTextBoxes measures each candidate drawing into an
 * OverlappingTextBoxInfo that holds a direction and two adjustments. UpdatePageLayout turns these
 * into page widths and parent margins, and FitTextBoxesToPage moves the left and right boxes by
 * rewriting their render transforms. All rectangles are measured relative to the page's
 * FixedDocumentPage, so they can be compared with each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;

namespace RallaRen.Silverlight
{
    internal class HandleOverlapAlgorithm
    {
        PageObject m_pageObject;
        /// <summary>
        /// Exposed through OverlappingFlag; while it is true, HandleOverlap returns without doing
        /// anything.
        /// </summary>
        bool m_overlapingFlag = false;
        /// <summary>
        /// Padding in page units used in every adjustment: twice it (10) is added to left and right
        /// widths, once it (5) to each sideways move, and eight times it (40) to top and bottom
        /// margins.
        /// </summary>
        double m_overlappingPadding = 5;

        public HandleOverlapAlgorithm(PageObject _pageObject)
        {
            m_pageObject = _pageObject;
        }

        internal void HandleOverlap()
        {
            // Runs detection and, if any box qualifies, applies layout before positioning;
            // FitTextBoxesToPage needs the pageLeftWidthAdjust that UpdatePageLayout computes, so
            // the order matters.
            if (OverlappingFlag == true)
                return;

            List<OverlappingTextBoxInfo> overlappingTxtBoxes = GetOverlappingTextBoxes();
            if (overlappingTxtBoxes.Count == 0)
                return;

            // Accumulators filled by UpdatePageLayout; each horizontal one takes the largest need
            // over all boxes, not the sum. UpdatePageLayout never writes the top and bottom
            // values, so they stay zero and the content frame's vertical margins are not changed
            // here.
            double pageRigthWidthAdjust = 0;
            double pageLeftWidthAdjust = 0;
            double pageLeftMarginWidthAdjust = 0;
            double pageTopMargin = 0;
            double pageBottomMargin = 0;

            UpdatePageLayout(overlappingTxtBoxes, ref pageRigthWidthAdjust, ref pageLeftWidthAdjust, ref pageLeftMarginWidthAdjust, ref pageTopMargin, ref pageBottomMargin);
            FitTextBoxesToPage(overlappingTxtBoxes, pageLeftWidthAdjust);

            // The content frame moves right by the left adjustment, so existing content shifts
            // into the space added on the left.
            m_pageObject.PageContentFrame.Margin = new Thickness(m_pageObject.PageContentFrame.Margin.Left + pageLeftMarginWidthAdjust,
                m_pageObject.PageContentFrame.Margin.Top + pageTopMargin,
                m_pageObject.PageContentFrame.Margin.Right,
                m_pageObject.PageContentFrame.Margin.Bottom + pageBottomMargin);

            // The page grows on both sides: a left need of 30 and a right need of 25 make a
            // 600-wide page 655 wide.
            m_pageObject.VisualElement.Width = m_pageObject.VisualElement.Width + pageLeftWidthAdjust + pageRigthWidthAdjust;
        }

        private void UpdatePageLayout(List<OverlappingTextBoxInfo> overlappingTxtBoxes, ref double pageRigthWidthAdjust, ref double pageLeftWidthAdjust, ref double pageLeftMarginWidthAdjust, ref double pageTopMargin, ref double pageBottomMargin)
        {
            // Left and Right boxes raise the width need on their side of the page; Bottom and Top
            // boxes instead push the margin of the element above their drawing's parent and leave
            // the page size alone.
            foreach (OverlappingTextBoxInfo overlappingTextBox in overlappingTxtBoxes)
            {
                if (overlappingTextBox.Direction == TextBoxRelativePosition.Left)
                {
                    // Example: overlap 12 and exceeding 8 give 12 + 8 + 2*5 = 30, and Math.Max
                    // keeps the largest such value over all left boxes. Exceeding can be negative
                    // (see GetExceedingAdjustment), which lowers the result.
                    pageLeftWidthAdjust = Math.Max(pageLeftWidthAdjust, overlappingTextBox.OverlappAdjustment + overlappingTextBox.ExceedingAdjustment + 2 * m_overlappingPadding);
                    // Same value as the width need, kept separately because it feeds the content
                    // frame's left margin rather than the page width.
                    pageLeftMarginWidthAdjust = Math.Max(pageLeftMarginWidthAdjust, overlappingTextBox.OverlappAdjustment + overlappingTextBox.ExceedingAdjustment + 2 * m_overlappingPadding);
                }
                else if (overlappingTextBox.Direction == TextBoxRelativePosition.Right)
                {
                    pageRigthWidthAdjust = Math.Max(pageRigthWidthAdjust, overlappingTextBox.OverlappAdjustment + overlappingTextBox.ExceedingAdjustment + 2 * m_overlappingPadding);
                }
                else if (overlappingTextBox.Direction == TextBoxRelativePosition.Bottom)
                {
                    // Vertical cases add a fixed 5 * 8 = 40 on top of the overlap, with no
                    // exceeding term.
                    double bottomMargin = m_overlappingPadding * 8;

                    // ActualParent is preferred when set; the margin change then goes to that
                    // element's Parent, and it is skipped if either link is null.
                    UIElementObject drawingParent = overlappingTextBox.DrawingParent.ActualParent != null ? overlappingTextBox.DrawingParent.ActualParent : overlappingTextBox.DrawingParent.Parent;
                    if (drawingParent != null && drawingParent.Parent != null)
                        drawingParent.Parent.VisualElement.Margin = new Thickness(drawingParent.Parent.VisualElement.Margin.Left,
                                                                                    drawingParent.Parent.VisualElement.Margin.Top,
                                                                                    drawingParent.Parent.VisualElement.Margin.Right,
                                                                                    drawingParent.Parent.VisualElement.Margin.Bottom + overlappingTextBox.OverlappAdjustment + bottomMargin);
                }
                else if (overlappingTextBox.Direction == TextBoxRelativePosition.Top)
                {
                    // Mirrors the Bottom case but pushes the element down by growing its top
                    // margin instead.
                    double topMargin = m_overlappingPadding * 8;

                    UIElementObject drawingParent = overlappingTextBox.DrawingParent.ActualParent != null ? overlappingTextBox.DrawingParent.ActualParent : overlappingTextBox.DrawingParent.Parent;
                    if (drawingParent != null && drawingParent.Parent != null)
                        drawingParent.Parent.VisualElement.Margin = new Thickness(drawingParent.Parent.VisualElement.Margin.Left,
                                                                            drawingParent.Parent.VisualElement.Margin.Top + overlappingTextBox.OverlappAdjustment + topMargin,
                                                                            drawingParent.Parent.VisualElement.Margin.Right,
                                                                            drawingParent.Parent.VisualElement.Margin.Bottom);
                }
            }
        }

        private void FitTextBoxesToPage(List<OverlappingTextBoxInfo> overlappingTxtBoxes, double pageLeftWidthAdjust)
        {
            // Moves only Left and Right boxes, since Top and Bottom boxes were handled through
            // margins in UpdatePageLayout. Every moved box also gets pageLeftWidthAdjust added,
            // which keeps it in line with the content that shifted right.
            foreach (OverlappingTextBoxInfo overlappingTextBox in overlappingTxtBoxes)
            {
                if (overlappingTextBox.Direction == TextBoxRelativePosition.Left)
                {
                    // Left boxes move left by overlap plus padding: overlap 12 gives -17, then +30
                    // for the left page growth, a net move of +13.
                    UpdatePosition(overlappingTextBox.DrawingParent, -(overlappingTextBox.OverlappAdjustment + m_overlappingPadding), 0, pageLeftWidthAdjust);
                }
                else if (overlappingTextBox.Direction == TextBoxRelativePosition.Right)
                {
                    // Right boxes move right by overlap plus padding, plus the same left growth.
                    UpdatePosition(overlappingTextBox.DrawingParent, overlappingTextBox.OverlappAdjustment + m_overlappingPadding, 0, pageLeftWidthAdjust);
                }
            }
        }

        private void UpdatePosition(DrawingObject drawing, double xOffset, double yOffset, double pageLeftWidthAdjust)
        {
            // Adds the offsets to the translation of an existing MatrixTransform, or to an
            // identity matrix when the render transform is of another kind, and assigns a new
            // MatrixTransform; a transform of any other kind is replaced, not combined.
            MatrixTransform matrixTransform = new MatrixTransform();
            if (drawing != null && drawing.VisualElement.RenderTransform is MatrixTransform)
            {
                matrixTransform = (MatrixTransform)drawing.VisualElement.RenderTransform;
            }
            // Matrix is a struct, so edits to this copy take effect only once it is assigned back
            // inside a new transform.
            var matrix = matrixTransform.Matrix;

            matrix.OffsetX += xOffset + pageLeftWidthAdjust;
            matrix.OffsetY += yOffset;
            drawing.VisualElement.RenderTransform = new MatrixTransform() { Matrix = matrix };
        }

        /// <summary>
        /// Finds overlapping text boxes
        /// </summary>
        /// <returns>List<OverlappingTextBoxInfo></returns>
        private List<OverlappingTextBoxInfo> GetOverlappingTextBoxes()
        {
            // A drawing qualifies when it holds a paragraph but no chart or image, has at least
            // two children and a shape, crosses a page margin while still touching the page, and
            // has a text block lying over some other text on the page.
            List<OverlappingTextBoxInfo> overlappingElements = new List<OverlappingTextBoxInfo>();

            // Page bounds measured against the same FixedDocumentPage as every later rectangle, so
            // all of them share one coordinate space.
            Rect pageRect = Utils.GetRelativeRect(m_pageObject.VisualElement, m_pageObject.VisualElement as FixedDocumentPage);

            foreach (UIElementObject child in m_pageObject.Children)
            {
                List<DrawingObject> drawingTempList = new List<DrawingObject>();
                // A direct ContainerObject child is taken as the candidate itself; otherwise the
                // candidates are the DrawingObjects under the child's first child. A cast that
                // yields null is skipped below.
                if (child is ContainerObject)
                {
                    drawingTempList.Add(child as DrawingObject);
                }
                else if (child.Children.Count > 0 && child.Children[0] != null)
                {
                    drawingTempList.AddRange(child.Children[0].GetChildrenOfType<DrawingObject>());
                }

                foreach (DrawingObject drawing in drawingTempList)
                {
                    if (drawing != null)
                    {
                        // An exception while measuring a drawing drops only that drawing, and the
                        // scan goes on with the next one.
                        try
                        {
                            bool isDrawingType = drawing is DrawingObject;
                            // Despite its name, this is true when there is no chart and no image
                            // inside, so the check below skips drawings that hold either.
                            bool containsChildOfType = !drawing.ContainChildOfType(new List<Type>() { typeof(ChartObject), typeof(SilverlightImage) });
                            bool containsTextChildOfType = drawing.ContainChildOfType(new List<Type>() { typeof(Paragraph) });

                            if (!containsChildOfType || !containsTextChildOfType || !isDrawingType || drawing.Children.Count < 2)
                                continue;

                            ShapeBase shape = drawing.GetFirstChildOfType<ShapeBase>();
                            FrameworkElement element = shape == null ? null : shape.VisualElement;
                            if (element == null)
                                continue;

                            Rect elementRect = Utils.GetRelativeRect(element, m_pageObject.VisualElement as FixedDocumentPage);

                            // The box size is twice the drawing's center, placed at the shape's
                            // position: CenterX 50 and CenterY 20 give a 100 by 40 box.
                            Rect elementBoundingRect = new Rect(elementRect.X, elementRect.Y, drawing.CenterX * 2, drawing.CenterY * 2);
                            // Rect is a struct and Intersect changes it in place, so this copy
                            // keeps the full, unclipped box.
                            Rect elementRectCopy = new Rect(elementBoundingRect.X, elementBoundingRect.Y, elementBoundingRect.Width, elementBoundingRect.Height);

                            elementBoundingRect.Intersect(pageRect);

                            // Skips boxes that lie wholly off the page, and boxes that stay inside
                            // both the left and right margins.
                            if (elementBoundingRect == Rect.Empty || !OverlappPageMargin(elementRectCopy, pageRect))
                                continue;

                            List<TextBlock> texts = new List<TextBlock>();
                            GetAllTextFromObject(drawing, texts);

                            //Check if the textboxes element contains text
                            bool containsText = false;
                            // Hit-tests the page at the absolute bounds of each of the drawing's
                            // text blocks; a TextBlock found there that is not one of the
                            // drawing's own counts as colliding text and ends the search.
                            foreach (TextBlock textBlock in texts)
                            {
                                foreach (UIElement element2 in new List<UIElement>(Utils.FindElementsInHostCoordinates(Utils.GetAbsoluteRect(textBlock), m_pageObject.VisualElement)))
                                {
                                    if (element2 is TextBlock && !texts.Contains(element2 as TextBlock))
                                    {
                                        containsText = true;
                                    }
                                }
                                if (containsText)
                                    break;
                            }

                            if (!containsText)
                                continue;

                            // Side is chosen by center: a box centered at x 150 on a page spanning
                            // 0 to 600 (center 300) is Left.
                            TextBoxRelativePosition textBoxPositionRelative = (elementRectCopy.Left + elementRectCopy.Width / 2 < pageRect.X + pageRect.Width / 2) ? TextBoxRelativePosition.Left : TextBoxRelativePosition.Right;

                            double exceedingAdjustment = GetExceedingAdjustment(textBoxPositionRelative, elementBoundingRect, elementRectCopy, pageRect);

                            // Collects the elements inside the page bounds, then removes those
                            // that are also hit inside the drawing's own visual, leaving only
                            // other content to test against.
                            var BoundingRectElements = new List<UIElement>(Utils.FindElementsInHostCoordinates(pageRect, m_pageObject.VisualElement));
                            var DrawingRectElements = new List<UIElement>(Utils.FindElementsInHostCoordinates(pageRect, drawing.VisualElement));

                            for (int i = 0; i < BoundingRectElements.Count; i++)
                            {
                                if (DrawingRectElements.Contains(BoundingRectElements[i]))
                                {
                                    BoundingRectElements.RemoveAt(i);
                                    // Stepping back after RemoveAt keeps the element that moved
                                    // into index i from being skipped.
                                    i--;
                                }
                            }

                            // The same variable goes in by value and by ref: the by-value copy
                            // keeps the original side for the sideways math, while the ref may
                            // turn it into Top or Bottom.
                            double overlappAdjustment = GetOverlappAdjustment(textBoxPositionRelative, BoundingRectElements, elementRectCopy, ref textBoxPositionRelative);
                            // The unclipped box is passed for both rectangle arguments.
                            var overlappingTxtBoxInfo = new OverlappingTextBoxInfo(elementRectCopy, elementRectCopy, overlappAdjustment, exceedingAdjustment, drawing, textBoxPositionRelative);

                            overlappingElements.Add(overlappingTxtBoxInfo);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            return overlappingElements;
        }

        /// <summary>
        /// This methods takes all texts from an object
        /// </summary>
        /// <param name="uiElem"></param>
        /// <param name="textsList"></param>
        private void GetAllTextFromObject(UIElementObject uiElem, List<TextBlock> textsList)
        {
            // Depth-first walk: a Text node's visual is added, then its children are searched as
            // well, so nested text comes after its parent in the list.
            if (uiElem is Text)
            {
                textsList.Add(uiElem.VisualElement as TextBlock);
            }
            if (uiElem.Children != null)
            {
                foreach (UIElementObject child in uiElem.Children)
                {
                    GetAllTextFromObject(child, textsList);
                }
            }
        }

        private List<OverlappingTextBoxInfo> GetOverlappingTextBoxes(bool oldVersion)
        {
            // Variant of the search: each container is followed through Children[0].Children[0],
            // cast to CanvasObject, down to its first DrawingObject. It has no check for text
            // lying over other text, so every box that passes the shape and margin tests is
            // reported.
            List<OverlappingTextBoxInfo> overlappingElements = new List<OverlappingTextBoxInfo>();

            Rect pageRect = Utils.GetRelativeRect(m_pageObject.VisualElement, m_pageObject.VisualElement as FixedDocumentPage);

            foreach (UIElementObject child in m_pageObject.Children)
            {
                List<ContainerObject> drawingTempList = new List<ContainerObject>();
                if (child is ContainerObject)
                {//container
                    drawingTempList.Add(child as ContainerObject);
                }
                else if (child.Children.Count > 0 && child.Children[0] != null)
                {//page
                    drawingTempList.AddRange(child.Children[0].GetChildrenOfType<ContainerObject>());
                }

                foreach (ContainerObject drawingTemp in drawingTempList)
                {
                    if (drawingTemp != null)
                    {
                        try
                        {
                            // A child that is not a CanvasObject makes the cast throw, and the
                            // catch below then drops this container.
                            DrawingObject drawing = ((CanvasObject)drawingTemp.Children[0].Children[0]).GetFirstChildOfType<DrawingObject>();
                            bool isDrawingType = drawing is DrawingObject;
                            bool containsChildOfType = !drawing.ContainChildOfType(new List<Type>() { typeof(ChartObject), typeof(SilverlightImage) });
                            bool containsTextChildOfType = drawing.ContainChildOfType(new List<Type>() { typeof(Paragraph) });

                            if (!containsChildOfType || !containsTextChildOfType || !isDrawingType || drawing.Children.Count < 2)
                                continue;

                            ShapeBase shape = drawing.GetFirstChildOfType<ShapeBase>();
                            FrameworkElement element = shape == null ? null : shape.VisualElement;
                            if (element == null)
                                continue;

                            Rect elementRect = Utils.GetRelativeRect(element, m_pageObject.VisualElement as FixedDocumentPage);

                            Rect elementBoundingRect = new Rect(elementRect.X, elementRect.Y, drawing.CenterX * 2, drawing.CenterY * 2);
                            Rect elementRectCopy = new Rect(elementBoundingRect.X, elementBoundingRect.Y, elementBoundingRect.Width, elementBoundingRect.Height);

                            elementBoundingRect.Intersect(pageRect);

                            if (elementBoundingRect == Rect.Empty || !OverlappPageMargin(elementRectCopy, pageRect))
                                continue;

                            TextBoxRelativePosition textBoxPositionRelative = (elementRectCopy.Left + elementRectCopy.Width / 2 < pageRect.X + pageRect.Width / 2) ? TextBoxRelativePosition.Left : TextBoxRelativePosition.Right;

                            double exceedingAdjustment = GetExceedingAdjustment(textBoxPositionRelative, elementBoundingRect, elementRectCopy, pageRect);

                            var BoundingRectElements = new List<UIElement>(Utils.FindElementsInHostCoordinates(pageRect, m_pageObject.VisualElement));
                            var DrawingRectElements = new List<UIElement>(Utils.FindElementsInHostCoordinates(pageRect, drawing.VisualElement));

                            for (int i = 0; i < BoundingRectElements.Count; i++)
                            {
                                if (DrawingRectElements.Contains(BoundingRectElements[i]))
                                {
                                    BoundingRectElements.RemoveAt(i);
                                    i--;
                                }
                            }



                           // Here the direction passed by ref is a separate copy, and that copy
                           // goes into the result.
                           TextBoxRelativePosition  relativePosition = textBoxPositionRelative;
                            double overlappAdjustment = GetOverlappAdjustment(textBoxPositionRelative, BoundingRectElements, elementRectCopy, ref relativePosition);
                            var overlappingTxtBoxInfo = new OverlappingTextBoxInfo(elementRectCopy, elementRectCopy, overlappAdjustment, exceedingAdjustment, drawing, relativePosition);

                            overlappingElements.Add(overlappingTxtBoxInfo);
                        }
                        catch (Exception)
                        { }
                    }
                }
            }
            return overlappingElements;
        }

        private double GetOverlappAdjustment(TextBoxRelativePosition textBoxPositionRelative, List<UIElement> overlappingElements, Rect textBoxRect, ref TextBoxRelativePosition relativePosition)
        {
            // Measures how far a box must move to clear the other TextBlocks that intersect it.
            // Boxes wider than half the page move vertically and add up their overlaps; narrower
            // boxes move sideways by the largest single overlap. Elements that are not TextBlocks,
            // and blocks that do not touch the box, are ignored.
            double adjument = 0;

            foreach (UIElement element in overlappingElements)
            {
                if (element is TextBlock)
                {
                    Rect overlappingElementRect = Utils.GetRelativeRect(element as FrameworkElement, m_pageObject.VisualElement as FixedDocumentPage);
                    Rect intersected = new Rect(overlappingElementRect.X, overlappingElementRect.Y, overlappingElementRect.Width, overlappingElementRect.Height);

                    intersected.Intersect(textBoxRect);
                    if (intersected != Rect.Empty)
                    {
                        if (textBoxRect.Width * 2 > m_pageObject.PageWidth)
                        {
                            // Compares the box's vertical center with the bottom of the overlap:
                            // box Y 100 and height 40 (center 120) with an overlap ending at 130
                            // give 120 - 130 < 0, so the box is marked Bottom and the sum grows by
                            // 140 minus the overlap's top.
                            if (textBoxRect.Bottom - textBoxRect.Height / 2 - intersected.Bottom < 0)
                            {
                                //move down
                                relativePosition = TextBoxRelativePosition.Bottom;
                                adjument += textBoxRect.Bottom - intersected.Top;
                            }
                            else
                            {
                                //move up
                                relativePosition = TextBoxRelativePosition.Top;
                                adjument += intersected.Bottom - textBoxRect.Top;
                            }

                            // A total beyond the box height is capped at that height and marked
                            // Top, and no further elements are examined.
                            if (adjument > textBoxRect.Height)
                            {
                                relativePosition = TextBoxRelativePosition.Top;
                                adjument = textBoxRect.Height;
                                break;
                            }
                        }
                        else
                        {
                            // Sideways need is the overlap width plus the gap from the box edge on
                            // the side it moves away from. A Right box at X 400 with an overlap at
                            // X 420, width 30, gives 30 + 20 = 50; a Left box with right edge 200
                            // and an overlap ending at 180, width 30, also gives 50.
                            double tempAdj = intersected.Width;
                            if (textBoxPositionRelative == TextBoxRelativePosition.Right)
                            {
                                tempAdj += intersected.X > textBoxRect.X ? intersected.X - textBoxRect.X : 0;
                            }
                            else
                            {
                                tempAdj += intersected.Right < textBoxRect.Right ? textBoxRect.Right - intersected.Right : 0;
                            }

                            adjument = Math.Max(adjument, tempAdj);
                        }

                    }
                }
            }
            return adjument;
        }

        private double GetExceedingAdjustment(TextBoxRelativePosition textBoxRelativePosition, Rect intersectRect, Rect textBoxRect, Rect pageRect)
        {
            // Returns how much of the box lies outside the page, or a negative gap when its side's
            // edge is inside the page. For a Right box on a page ending at 600: X 550 and width
            // 100 reach 650 with intersect width 50, so 100 - 50 = 50; a box ending at 580 instead
            // gives 580 - 600 = -20, which lowers the width added in UpdatePageLayout.
            double adjusment = 0;


            if (textBoxRelativePosition == TextBoxRelativePosition.Right)
            {
                adjusment = pageRect.Right < textBoxRect.Right ? textBoxRect.Width - intersectRect.Width : textBoxRect.Right - pageRect.Right;
            }
            else
            {
                adjusment = pageRect.Left > textBoxRect.Left ? textBoxRect.Width - intersectRect.Width : pageRect.Left - textBoxRect.Left;
            }

            return adjusment;
        }

        private bool OverlappPageMargin(Rect textBoxRect, Rect pageRect)
        {
            // True when the box starts left of the left margin line or ends right of the right
            // margin line: on a page at X 0 with a left margin of 72, a box at X 60 is flagged.
            if (textBoxRect.X < pageRect.X + m_pageObject.PageMarginLeft || textBoxRect.Right > pageRect.Right - m_pageObject.PageMarginRight)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the flag if overlapping handling occurred
        /// </summary>
        public bool OverlappingFlag
        {
            get { return m_overlapingFlag; }
        }
    }
}
