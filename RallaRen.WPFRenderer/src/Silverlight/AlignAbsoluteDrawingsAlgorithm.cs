/*
 * Shifts every non-inline drawing on a page by computing X and Y offsets from its layout options
 * and adding them to the translation in the drawing's render transform. AlignAbsoluteDrawings runs
 * once per instance, guarded by a flag. For each drawing it resolves the table, page, paragraph
 * and drawing ancestors and picks the closest reference frame and its margins. It then switches on
 * the horizontal and vertical reference kinds and alignments, folds flips into the matrix, and
 * re-flips text containers through HandleTextboxFlip. For spreadsheet file types, the page's
 * minimum and explicit size grow to contain shifted drawings and drawing-hosted charts, measured
 * with GetObjectWidth and GetObjectHeight. ActualWidth, ActualHeight and TransformToVisual read
 * live layout, so the page must already be laid out.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using DrawingPosition = RallaRen.Silverlight.Position;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// Holds one page and a done flag, so an instance aligns that page's drawings at most once;
    /// realigning needs a new instance.
    /// </summary>
    internal class AlignAbsoluteDrawingsAlgorithm
    {
        #region fields

        /// <summary>
        /// True once AlignAbsoluteDrawings has started; it is exposed through HasAlignedDrawings.
        /// </summary>
        private bool m_hasAlignedDrawings;

        /// <summary>
        /// The page whose drawings are aligned. It is also the reference visual for every
        /// Utils.GetRelativeRect call and the target of the spreadsheet size growth.
        /// </summary>
        private PageObject m_pageObject;

        #endregion

        /// <summary>
        /// Only stores the page; no layout is read until AlignAbsoluteDrawings runs.
        /// </summary>
        public AlignAbsoluteDrawingsAlgorithm(PageObject _pageObject)
        {
            m_pageObject = _pageObject;
        }

        /// <summary>
        /// Offsets are accumulated per drawing in offsetX and offsetY and added to whatever
        /// translation its RenderTransform already holds, so the result depends on the transforms
        /// present when this is called.
        /// </summary>
        public void AlignAbsoluteDrawings()
        {
            if (m_hasAlignedDrawings)
            {
                // The drawings are already aligned, no need to do it again
                return;
            }

            // The flag is set before any drawing is touched, so a second call returns at once even
            // if the first one threw partway through the loop.
            m_hasAlignedDrawings = true;

            // For each drawing in the page, get the offset from layout options and adjust drawing position
            // *** Each drawing position is relative to another object (e.g. content area, paragraph or column) ***
            foreach (DrawingObject drawingObject in m_pageObject.GetAllDrawings(m_pageObject))
            {
                ShapeBase drawing = null;
                // The shape may be null; in that case the drawing object's own layout options,
                // width and height are used instead throughout.
                drawing = drawingObject.GetDrawing();

                LayoutOptions layoutOptions = null;
                if (drawing == null)
                {
                    layoutOptions = drawingObject.LayoutOptions;
                }
                else
                {
                    layoutOptions = drawing.LayoutOptions;
                }

                // Inline drawings flow with the text and keep their transform untouched.
                if (layoutOptions.Position != DrawingPosition.Inline)
                {
                    // ****************************
                    // Get parents
                    // ****************************
                    Table tableParent = null;
                    PageObject pageParent = null;
                    Paragraph paragraphParent = null;
                    DrawingObject drawingParent = null;

                    // With no ActualParent, ancestors are searched from the shape when there is
                    // one, otherwise from the drawing object itself; any lookup may return null.
                    if (drawingObject.ActualParent == null && drawing != null)
                    {
                        tableParent = drawing.GetAncestor<Table>();
                        pageParent = drawing.GetAncestor<PageObject>();
                        paragraphParent = drawing.GetAncestor<Paragraph>();
                        drawingParent = drawing.GetAncestor<DrawingObject>();
                    }
                    else if (drawingObject.ActualParent == null && drawing == null)
                    {
                        tableParent = drawingObject.GetAncestor<Table>();
                        pageParent = drawingObject.GetAncestor<PageObject>();
                        paragraphParent = drawingObject.GetAncestor<Paragraph>();
                        drawingParent = drawingObject.GetAncestor<DrawingObject>();
                    }
                    else
                    {
                        // With an ActualParent, each ancestor is that parent when it has the
                        // matching type, otherwise the parent's nearest ancestor of that type. The
                        // table lookup alone starts from the drawing object instead of the parent.
                        if (drawingObject.ActualParent is Table)
                        {
                            tableParent = (Table)drawingObject.ActualParent;
                        }
                        else
                        {
                            tableParent = drawingObject.GetAncestor<Table>();
                        }

                        if (drawingObject.ActualParent is Paragraph)
                        {
                            paragraphParent = (Paragraph)drawingObject.ActualParent;
                        }
                        else
                        {
                            paragraphParent = drawingObject.ActualParent.GetAncestor<Paragraph>();
                        }

                        if (drawingObject.ActualParent is PageObject)
                        {
                            pageParent = (PageObject)drawingObject.ActualParent;
                        }
                        else
                        {
                            pageParent = drawingObject.ActualParent.GetAncestor<PageObject>();
                        }

                        if (drawingObject.ActualParent is DrawingObject)
                        {
                            drawingParent = (DrawingObject)drawingObject.ActualParent;

                        }
                        else
                        {
                            drawingParent = drawingObject.ActualParent.GetAncestor<DrawingObject>();
                        }
                    }

                    // ****************************
                    // Closest parent
                    // ****************************
                    UIElementObject closestParent = pageParent;

                    // A later non-null assignment wins, so the priority is drawing over table over
                    // page. For example, a drawing in a table inside a textbox drawing is measured
                    // against the textbox drawing.
                    if (tableParent != null)
                    {
                        closestParent = tableParent;
                    }

                    if (drawingParent != null)
                    {
                        closestParent = drawingParent;
                    }

                    // Without even a page ancestor there is no frame to measure against, so this
                    // drawing is left unchanged.
                    if (closestParent == null)
                    {
                        continue;
                    }

                    // ****************************
                    // Get X offset in closest parent
                    // ****************************
                    double offsetX = 0, offsetY = 0;

                    Thickness parentMargin;

                    // The margin comes from the chosen frame: a table's or drawing's visual
                    // margin, or the page's four page margins. closestParent is a table or drawing
                    // only when that variable was assigned, so the matching variable is non-null
                    // here.
                    if (closestParent is Table)
                    {
                        parentMargin = tableParent.VisualElement.Margin;
                    }
                    else if (closestParent is DrawingObject)
                    {
                        parentMargin = drawingParent.VisualElement.Margin;
                    }
                    else
                    {
                        parentMargin = new Thickness(pageParent.PageMarginLeft, pageParent.PageMarginTop, pageParent.PageMarginRight, pageParent.PageMarginBottom);
                    }

                    // Its OffsetX and OffsetY give where the drawing currently sits inside the
                    // reference visual; the explicit cast throws if another Transform type is
                    // returned.
                    MatrixTransform parentToPage = (MatrixTransform)drawingObject.VisualElement.TransformToVisual(closestParent.VisualElement);
                    double objectWidth = 0;

                    // The rendered width of the shape when there is one, otherwise the drawing
                    // object's stored width.
                    if (drawing != null)
                    {
                        objectWidth = drawing.VisualElement.ActualWidth;
                    }
                    else
                    {
                        objectWidth = drawingObject.Width;
                    }

                    // Several cases first subtract the drawing's current offset inside the
                    // reference, cancelling its present position, and then add the target position
                    // measured from the reference's left edge.
                    switch (layoutOptions.HRelativeTo)
                    {
                        // Horizontal alignment relative to Table Cell or Margin
                        case RallaRen.DocumentConversion.Output.Xml.HorizontalRelativeTo.TableCell:
                        case RallaRen.DocumentConversion.Output.Xml.HorizontalRelativeTo.Margin:
                            // Center example: reference width 600, left and right margins 50,
                            // object 100 gives (600 + 50 - 50 - 100) / 2 = 250.
                            offsetX -= parentToPage.Matrix.OffsetX;

                            switch (layoutOptions.HAlign)
                            {
                                case SilverlightHAlignment.Center:
                                    offsetX += (closestParent.VisualElement.ActualWidth + parentMargin.Left - parentMargin.Right - objectWidth) / 2;
                                    break;

                                case SilverlightHAlignment.Left:
                                    offsetX += parentMargin.Left;
                                    break;

                                case SilverlightHAlignment.Right:
                                    // With width 600, right margin 50 and object 100, this gives
                                    // 450, so the object's right edge meets the right margin.
                                    offsetX += closestParent.VisualElement.ActualWidth - parentMargin.Right - objectWidth;
                                    break;

                                default:
                                    // Adding the offset back cancels the subtraction above, so the
                                    // net change is only the left margin.
                                    offsetX += parentMargin.Left + parentToPage.Matrix.OffsetX;
                                    break;
                            }
                            break;

                        // Horizontal alignment relative to Column or Inside (Inside applies only on uneven pages)
                        case RallaRen.DocumentConversion.Output.Xml.HorizontalRelativeTo.Column:
                        case RallaRen.DocumentConversion.Output.Xml.HorizontalRelativeTo.Inside:
                            // Targets here lie between 0 and parentMargin.Left: Left starts at 0,
                            // Right ends at the margin's edge, and Center splits the difference.
                            // With a left margin of 72 and an object of 20, Center gives (72 - 20)
                            // / 2 = 26.
                            offsetX -= parentToPage.Matrix.OffsetX;

                            switch (layoutOptions.HAlign)
                            {
                                case SilverlightHAlignment.Center:
                                    offsetX += (parentMargin.Left - objectWidth) / 2;
                                    break;

                                case SilverlightHAlignment.Left:
                                    offsetX += 0;
                                    break;

                                case SilverlightHAlignment.Right:
                                    offsetX += parentMargin.Left - objectWidth;
                                    break;

                                default:
                                    // Adding the offset back leaves X unchanged.
                                    offsetX += parentToPage.Matrix.OffsetX;
                                    break;
                            }
                            break;

                        // Horizontal alignment relative to Page
                        case RallaRen.DocumentConversion.Output.Xml.HorizontalRelativeTo.Page:
                            // The frame is the page ancestor's visual rather than the closest
                            // parent, so alignment uses the full page width.
                            MatrixTransform drawingToPage = (MatrixTransform)drawingObject.VisualElement.TransformToVisual(pageParent.VisualElement);
                            offsetX -= drawingToPage.Matrix.OffsetX;

                            switch (layoutOptions.HAlign)
                            {
                                case SilverlightHAlignment.Center:
                                    // Page 800 wide and object 200 gives 300 from the page's left
                                    // edge.
                                    offsetX += (pageParent.VisualElement.ActualWidth - objectWidth) / 2;
                                    break;

                                case SilverlightHAlignment.Left:
                                    offsetX += 0;
                                    break;

                                case SilverlightHAlignment.Right:
                                    offsetX += pageParent.VisualElement.ActualWidth - objectWidth;
                                    break;

                                default:
                                    // A drawing with no ActualParent also has the reference's left
                                    // margin and any paragraph's left margin taken off. In every
                                    // case the offset inside the closest parent is then added
                                    // back.
                                    if (drawingObject.ActualParent == null) // the drawing doesn't belong to a text layout option
                                    {
                                        offsetX -= parentMargin.Left;

                                        if (paragraphParent != null)
                                        {
                                            offsetX -= paragraphParent.MarginLeft;
                                        }
                                    }

                                    offsetX += parentToPage.Matrix.OffsetX;
                                    break;
                            }
                            break;

                        // Horizontal alignment relative to Outside margin
                        // Horizontal alignment relative to Right margin
                        case RallaRen.DocumentConversion.Output.Xml.HorizontalRelativeTo.Outside:
                        case RallaRen.DocumentConversion.Output.Xml.HorizontalRelativeTo.RightMargin:
                            // Targets lie from the start of the reference's right margin to its
                            // right edge. With width 600, right margin 50 and object 100: Left
                            // gives 550, Right gives 500, and Center gives 600 - (100 + 50) / 2 =
                            // 525.
                            offsetX -= parentToPage.Matrix.OffsetX;

                            switch (layoutOptions.HAlign)
                            {
                                case SilverlightHAlignment.Center:
                                    offsetX += closestParent.VisualElement.ActualWidth - (objectWidth + parentMargin.Right) / 2;
                                    break;

                                case SilverlightHAlignment.Left:
                                    offsetX += closestParent.VisualElement.ActualWidth - parentMargin.Right;
                                    break;

                                case SilverlightHAlignment.Right:
                                    offsetX += closestParent.VisualElement.ActualWidth - objectWidth;
                                    break;

                                default:
                                    offsetX += parentToPage.Matrix.OffsetX;
                                    break;
                            }
                            break;

                        case RallaRen.DocumentConversion.Output.Xml.HorizontalRelativeTo.TextBoxPosition:
                            // No current offset is subtracted in this case. With no ActualParent,
                            // only the paragraph's left margin and any canvas ancestor's left
                            // margin are removed from the existing position.
                            if (drawingObject.ActualParent == null) // the drawing doesn't belong to a text layout option
                            {
                                if (paragraphParent != null)
                                {
                                    CanvasObject canvasObject = null;

                                    if (drawing == null)
                                    {
                                        canvasObject = drawingObject.GetAncestor<CanvasObject>();
                                    }
                                    else
                                    {
                                        canvasObject = drawing.GetAncestor<CanvasObject>();
                                    }

                                    if (canvasObject != null)
                                    {
                                        offsetX -= canvasObject.MarginLeft;
                                    }

                                    offsetX -= paragraphParent.MarginLeft;
                                }
                            }
                            else
                            {
                                // Center and Right use the stored page's PageWidth and the drawing
                                // object's stored width, not the shape's rendered width. Example:
                                // page 816 and object 216 give 300 for Center.
                                switch (layoutOptions.HAlign)
                                {
                                    case SilverlightHAlignment.Center:
                                        offsetX += (m_pageObject.PageWidth - drawingObject.Width) / 2;
                                        break;

                                    case SilverlightHAlignment.Left:
                                        offsetX += parentMargin.Left;
                                        break;

                                    case SilverlightHAlignment.Right:
                                        offsetX += m_pageObject.PageWidth - parentMargin.Right - drawingObject.Width;
                                        break;

                                    default:
                                        // due to templates, the parent might be a DrawingObject
                                        // (e.g. page object -> textbox template (Drawing Object #1) -> textbox drawing (Drawing Object # 2))
                                        // and we need the position relative to page
                                        offsetX += parentMargin.Left;

                                        // Inside a table, the left edge of the drawing's table
                                        // cell is used; otherwise the ActualParent's left edge is.
                                        if (tableParent != null)
                                        {
                                            Rect tbcRelativeRect = Utils.GetRelativeRect(drawingObject.GetAncestor<TableCell>().VisualElement, m_pageObject.VisualElement);
                                            offsetX += tbcRelativeRect.Left;
                                        }
                                        else
                                        {
                                            Rect tbpRelativeRect = Utils.GetRelativeRect(drawingObject.ActualParent.VisualElement, m_pageObject.VisualElement);
                                            offsetX += tbpRelativeRect.Left;
                                        }
                                        break;
                                }
                            }
                            break;

                        case RallaRen.DocumentConversion.Output.Xml.HorizontalRelativeTo.TableCellPosition:

                            // The cell is looked up from the shape when there is one, otherwise from the drawing object.
                            TableCell cell = drawing != null ? drawing.GetAncestor<TableCell>() : drawingObject.GetAncestor<TableCell>();
                            if (cell != null)
                            {
                                // cell with zero width or height is child of the table cell due to Undeclared Text option so it should not determine the drawing's position
                                Rect tableCellRelativeRect = Utils.GetRelativeRect(cell.VisualElement, m_pageObject.VisualElement);
                                offsetX += tableCellRelativeRect.Left;
                            }

                            break;

                        // Horizontal alignment relative to Character
                        default:
                            // Same as the TextBoxPosition case without an ActualParent. With an
                            // ActualParent, only the frame's left margin is added.
                            if (drawingObject.ActualParent == null) // the drawing doesn't belong to a text layout option
                            {
                                if (paragraphParent != null)
                                {
                                    CanvasObject canvasObject = null;

                                    if (drawing == null)
                                    {
                                        canvasObject = drawingObject.GetAncestor<CanvasObject>();
                                    }
                                    else
                                    {
                                        canvasObject = drawing.GetAncestor<CanvasObject>();
                                    }

                                    if (canvasObject != null)
                                    {
                                        offsetX -= canvasObject.MarginLeft;
                                    }

                                    offsetX -= paragraphParent.MarginLeft;
                                }
                            }
                            else
                            {
                                // the paragraphParent is actually the parent of the closestParent
                                offsetX += parentMargin.Left;
                            }

                            break;
                    }

                    // ****************************
                    // Get Y offset in closest parent
                    // ****************************
                    double objectHeight = 0;

                    // The rendered height of the shape when there is one, otherwise the drawing
                    // object's stored height.
                    if (drawing != null)
                    {
                        objectHeight = drawing.VisualElement.ActualHeight;
                    }
                    else
                    {
                        objectHeight = drawingObject.Height;
                    }

                    switch (layoutOptions.VRelativeTo)
                    {
                        // Vertical alignment relative to Paragraph
                        case RallaRen.DocumentConversion.Output.Xml.VerticalRelativeTo.Paragraph:
                        case RallaRen.DocumentConversion.Output.Xml.VerticalRelativeTo.Line:
                            // With an ActualParent, Y gains the paragraph's top plus the frame's
                            // top margin. The paragraph's top comes from stacking earlier siblings
                            // when it sits directly on a page, otherwise from its rectangle
                            // relative to the page visual.
                            if (drawingObject.ActualParent != null) // if the drawing doesn't belong to a text layout option, the vertical position is relative to the page object already
                            {
                                if (paragraphParent != null)
                                {
                                    if (paragraphParent.Parent is PageObject)
                                    {
                                        offsetY += GetBeginingPosition(paragraphParent);
                                    }
                                    else
                                    {
                                        Rect paragraphRelativeRect = Utils.GetRelativeRect(paragraphParent.VisualElement, m_pageObject.VisualElement);
                                        offsetY += paragraphRelativeRect.Y;
                                    }
                                }
                                offsetY += parentMargin.Top;
                            }

                            // Bottom and Outside raise the object by its full height and Centered
                            // by half, so height 40 gives -20 for Centered. Top and the other
                            // values keep the anchor at the object's top.
                            switch (layoutOptions.VAlign)
                            {
                                case SilverlightVAlignment.Bottom:
                                case SilverlightVAlignment.Outside:
                                    offsetY -= objectHeight;
                                    break;

                                case SilverlightVAlignment.Centered:
                                    offsetY -= objectHeight / 2;
                                    break;
                            }
                            break;

                        // Vertical alignment relative to Margin
                        case RallaRen.DocumentConversion.Output.Xml.VerticalRelativeTo.Margin:
                        case RallaRen.DocumentConversion.Output.Xml.VerticalRelativeTo.TextRow:
                            // Heights here come from the stored page's visual, not the closest
                            // parent, combined with the frame's top and bottom margins. Bottom
                            // example: page 1056, bottom margin 96, object 60 gives 900 once the
                            // current offset is cancelled.
                            offsetY -= parentToPage.Matrix.OffsetY;

                            switch (layoutOptions.VAlign)
                            {
                                case SilverlightVAlignment.Bottom:
                                case SilverlightVAlignment.Outside:
                                    offsetY += m_pageObject.VisualElement.ActualHeight - parentMargin.Bottom - objectHeight;
                                    break;

                                case SilverlightVAlignment.Centered:
                                    // With page 1056, both margins 96 and object 60, this gives
                                    // (1056 + 96 - 96 - 60) / 2 = 498.
                                    offsetY += (m_pageObject.VisualElement.ActualHeight + parentMargin.Top - parentMargin.Bottom - objectHeight) / 2;
                                    break;

                                default:
                                    // Keeps the current offset and adds only the top margin.
                                    offsetY += parentMargin.Top + parentToPage.Matrix.OffsetY;
                                    break;
                            }
                            break;

                        // Vertical alignment relative to Bottom or Outside margin
                        case RallaRen.DocumentConversion.Output.Xml.VerticalRelativeTo.BottomMargin:
                        case RallaRen.DocumentConversion.Output.Xml.VerticalRelativeTo.OutsideMargin:
                            // Targets lie from the start of the frame's bottom margin to its
                            // bottom edge: Top and Inside start at the margin, Bottom and Outside
                            // end at the edge.
                            offsetY -= parentToPage.Matrix.OffsetY;

                            switch (layoutOptions.VAlign)
                            {
                                case SilverlightVAlignment.Centered:
                                    offsetY += closestParent.VisualElement.ActualHeight - (objectHeight + parentMargin.Bottom) / 2;
                                    break;

                                case SilverlightVAlignment.Top:
                                case SilverlightVAlignment.Inside:
                                    offsetY += closestParent.VisualElement.ActualHeight - parentMargin.Bottom;
                                    break;

                                case SilverlightVAlignment.Bottom:
                                case SilverlightVAlignment.Outside:
                                    offsetY += closestParent.VisualElement.ActualHeight - objectHeight;
                                    break;

                                default:
                                    offsetY += parentToPage.Matrix.OffsetY;
                                    break;
                            }
                            break;

                        // Vertical alignment relative to Top or Inside margin
                        case RallaRen.DocumentConversion.Output.Xml.VerticalRelativeTo.InsideMargin:
                        case RallaRen.DocumentConversion.Output.Xml.VerticalRelativeTo.TopMargin:
                            // Targets lie between 0 and parentMargin.Top, the vertical counterpart
                            // of the Column horizontal case.
                            offsetY -= parentToPage.Matrix.OffsetY;

                            switch (layoutOptions.VAlign)
                            {
                                case SilverlightVAlignment.Centered:
                                    offsetY += (parentMargin.Top - objectHeight) / 2;
                                    break;

                                case SilverlightVAlignment.Top:
                                case SilverlightVAlignment.Inside:
                                    offsetY += 0;
                                    break;

                                case SilverlightVAlignment.Bottom:
                                case SilverlightVAlignment.Outside:
                                    offsetY += parentMargin.Top - objectHeight;
                                    break;

                                default:
                                    offsetY += parentToPage.Matrix.OffsetY;
                                    break;
                            }
                            break;

                        // Vertical alignment relative to Page
                        case RallaRen.DocumentConversion.Output.Xml.VerticalRelativeTo.Page:
                            // Measured against the page ancestor's visual; Top leaves the drawing
                            // at the page's top once the current offset is subtracted.
                            MatrixTransform drawingToPage = (MatrixTransform)drawingObject.VisualElement.TransformToVisual(pageParent.VisualElement);
                            offsetY -= drawingToPage.Matrix.OffsetY;

                            switch (layoutOptions.VAlign)
                            {
                                case SilverlightVAlignment.Centered:
                                    offsetY += (pageParent.VisualElement.ActualHeight - objectHeight) / 2;
                                    break;

                                case SilverlightVAlignment.Top:
                                    break;

                                case SilverlightVAlignment.Bottom:
                                case SilverlightVAlignment.Outside:
                                    offsetY += pageParent.VisualElement.ActualHeight - objectHeight;
                                    break;

                                default:
                                    // Instead of the offset inside the page, this adds back the Y
                                    // translation already in the drawing's RenderTransform, which
                                    // is zero when that transform is not a MatrixTransform.
                                    MatrixTransform renderTransform = new MatrixTransform();
                                    if (drawingObject.VisualElement.RenderTransform is MatrixTransform)
                                    {
                                        renderTransform = (MatrixTransform)drawingObject.VisualElement.RenderTransform;
                                    }
                                    offsetY += renderTransform.Matrix.OffsetY;
                                    break;
                            }
                            break;

                        case RallaRen.DocumentConversion.Output.Xml.VerticalRelativeTo.TableCellPosition:
                            // The cell is looked up as in the horizontal table cell case.
                            TableCell cell = drawing != null ? drawing.GetAncestor<TableCell>() : drawingObject.GetAncestor<TableCell>();
                            if (cell != null)
                            {
                                // cell with zero width or height is child of the table cell due to Undeclared Text option so it should not determine the drawing's position
                                Rect tableCellRelativeRect = Utils.GetRelativeRect(cell.VisualElement, m_pageObject.VisualElement);

                                offsetY += tableCellRelativeRect.Top;
                                offsetY += pageParent.PageMarginTop; // a drawing might belong to an absolute table and thus the ActualParent might be a table
                            }
                            break;

                        // Vertical alignment relative to Character
                        default:
                            // With no ActualParent, Y stays unchanged. Otherwise the paragraph's
                            // stacked start and the frame's top margin are added, with no
                            // alignment adjustment.
                            if (drawingObject.ActualParent != null) // if the drawing doesn't belong to a textlayout option, the vertical position is relative to the page object already
                            {
                                if (paragraphParent != null)
                                {
                                    offsetY += GetBeginingPosition(paragraphParent);
                                }
                                offsetY += parentMargin.Top;
                            }
                            break;
                    }

                    // ****************************
                    // Apply offsets
                    // ****************************
                    MatrixTransform drawingToParent = new MatrixTransform();
                    // Offsets are added to the existing render matrix, so any scale, rotation or
                    // flip already in it is kept. A transform of another type is replaced by an
                    // identity matrix plus the offsets.
                    if (drawingObject.VisualElement.RenderTransform is MatrixTransform)
                    {
                        drawingToParent = (MatrixTransform)drawingObject.VisualElement.RenderTransform;
                    }

                    Matrix matrix = drawingToParent.Matrix;
                    matrix.OffsetX += offsetX;
                    matrix.OffsetY += offsetY;

                    // Drawings containing other drawings get their flips here. Negating M11
                    // mirrors about the left edge, and adding the width moves the content back
                    // into its box: with width 100, x' = -x + 100 maps 0 to 100 and 100 to 0.
                    if (drawingObject.GetFirstChildOfType<DrawingObject>() != null)
                    {
                        if (drawingObject.FlipH)
                        {
                            matrix.OffsetX += drawingObject.Width;
                            matrix.M11 *= -1.0;
                        }
                        if (drawingObject.FlipV)
                        {
                            matrix.OffsetY += drawingObject.Height;
                            matrix.M22 *= -1.0;
                        }
                    }
                    // This runs for every non-inline drawing that was positioned, whether or not
                    // it has drawing children.
                    HandleTextboxFlip(drawingObject);
                    // Spreadsheet pages grow to hold the drawing: content width plus new X
                    // translation plus the frame's right margin. MinWidth 500, width 300 at X 250
                    // and right margin 20 raise it to 570. Minimum sizes only increase, and an
                    // explicit Width or Height (not NaN) is raised to at least the minimum.
                    if (m_pageObject.FileType == FileType.XlsFile || m_pageObject.FileType == FileType.XlsxFile)
                    {
                        m_pageObject.VisualElement.MinWidth = Math.Max(m_pageObject.VisualElement.MinWidth,
                          GetObjectWidth(drawingObject) + matrix.OffsetX + parentMargin.Right);

                        m_pageObject.VisualElement.MinHeight = Math.Max(m_pageObject.VisualElement.MinHeight,
                          GetObjectHeight(drawingObject) + matrix.OffsetY + parentMargin.Bottom);

                        if (!double.IsNaN(m_pageObject.VisualElement.Width))
                        {
                            m_pageObject.VisualElement.Width = Math.Max(m_pageObject.VisualElement.Width,
                              m_pageObject.VisualElement.MinWidth);
                        }
                        if (!double.IsNaN(m_pageObject.VisualElement.Height))
                        {
                            m_pageObject.VisualElement.Height = Math.Max(m_pageObject.VisualElement.Height,
                              m_pageObject.VisualElement.MinHeight);
                        }
                    }
                    // A new transform is assigned because Matrix is a struct: the edits to the
                    // local copy above do not reach the old transform.
                    drawingObject.VisualElement.RenderTransform =
                        new MatrixTransform
                        {
                            Matrix = matrix
                        };
                }
            }

            // Charts hosted directly in a drawing are measured from their anchor plus the page's
            // left and top margins, not from render transforms. They count even when their drawing
            // was inline or skipped above.
            if (m_pageObject.FileType == FileType.XlsFile || m_pageObject.FileType == FileType.XlsxFile)
            {
                // For xls and xlsx also check each chart's position in order to get the page's minheight/width.
                foreach (ChartObject chartObject in m_pageObject.GetDescendants<ChartObject>())
                {
                    // If chart is positioned absolutly.
                    if (chartObject.Parent is DrawingObject)
                    {
                        DrawingObject drawingObject = (DrawingObject)chartObject.Parent;

                        m_pageObject.VisualElement.MinWidth = Math.Max(m_pageObject.VisualElement.MinWidth,
                          GetObjectWidth(drawingObject) + drawingObject.LayoutOptions.Anchor.X + m_pageObject.PageMarginLeft);

                        m_pageObject.VisualElement.MinHeight = Math.Max(m_pageObject.VisualElement.MinHeight,
                          GetObjectHeight(drawingObject) + drawingObject.LayoutOptions.Anchor.Y + m_pageObject.PageMarginTop);

                        if (!double.IsNaN(m_pageObject.VisualElement.Width))
                        {
                            m_pageObject.VisualElement.Width = Math.Max(m_pageObject.VisualElement.Width,
                              m_pageObject.VisualElement.MinWidth);
                        }
                        if (!double.IsNaN(m_pageObject.VisualElement.Height))
                        {
                            m_pageObject.VisualElement.Height = Math.Max(m_pageObject.VisualElement.Height,
                              m_pageObject.VisualElement.MinHeight);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each text container whose nearest drawing ancestor is this drawing, it counts flips
        /// on the drawing's ancestor drawings (not the drawing itself) and may mirror the
        /// container.
        /// </summary>
        private static void HandleTextboxFlip(DrawingObject drawing)
        {
            foreach (ContainerObject container in drawing.GetDescendants<ContainerObject>())
            {
                int horizontalFlipMultiplier = 1;
                int verticalFlipMultiplier = 1;

                // check if the text belongs directly to the drawing being checked
                DrawingObject containerDrawingParent = container.GetAncestor<DrawingObject>();
                // Containers belonging to a deeper nested drawing are skipped.
                if (containerDrawingParent != drawing)
                {
                    continue;
                }

                bool twoFlip = false;
                if (drawing.FlipV) twoFlip = true;
                //get total multipliers
                DrawingObject drawingObjectAncestor = drawing.GetAncestor<DrawingObject>();
                while (drawingObjectAncestor != null)
                {
                    if (drawingObjectAncestor.FlipH)
                    {
                        horizontalFlipMultiplier *= -1;
                    }
                    if (drawingObjectAncestor.FlipV)
                    {
                        verticalFlipMultiplier *= -1;
                    }
                    drawingObjectAncestor = drawingObjectAncestor.GetAncestor<DrawingObject>();
                }

                // Parity -1 with the drawing's own FlipV mirrors the content vertically; parity -1
                // without it mirrors horizontally; parity +1 with FlipV mirrors both axes; parity
                // +1 without FlipV changes nothing. One horizontally flipped ancestor and no own
                // FlipV gives -1 × 1 = -1, so the content is mirrored horizontally.
                if (twoFlip || horizontalFlipMultiplier * verticalFlipMultiplier == -1)
                {

                    // The transform is passed through Inverse twice and cast. When the cast yields
                    // null, a new identity MatrixTransform is installed and used.
                    MatrixTransform containerTransform = container.VisualElement.RenderTransform.Inverse.Inverse as MatrixTransform;
                    if (containerTransform == null)
                    {
                        container.VisualElement.RenderTransform = new MatrixTransform();
                        containerTransform = container.VisualElement.RenderTransform as MatrixTransform;
                    }
                    Matrix matrix = containerTransform.Matrix;

                    //subdrawing(content) flip with flips from its ancestors
                    if (horizontalFlipMultiplier * verticalFlipMultiplier == -1)
                    {
                        if (twoFlip)
                        {
                            // Adding the content height after negating M22 keeps the mirrored text
                            // inside the container's content box, as the width does for M11.
                            matrix.OffsetY += container.ActualContentHeight;
                            matrix.M22 *= -1.0;
                        }
                        else
                        {
                            matrix.OffsetX += container.ActualContentWidth;
                            matrix.M11 *= -1.0;
                        }
                    }
                    //content not flipped, but the container was flipped multiple times
                    else
                    {
                        // Mirroring both axes amounts to a half turn of the content within its
                        // box.
                        matrix.OffsetX += container.ActualContentWidth;
                        matrix.M11 *= -1.0;
                        matrix.OffsetY += container.ActualContentHeight;
                        matrix.M22 *= -1.0;
                    }

                    containerTransform.Matrix = matrix;
                    container.VisualElement.RenderTransform = containerTransform;
                }
            }
        }

        /// <summary>
        /// Calculates the horizontal alignment of the drawing.
        /// </summary>
        /// <param name="drawing"></param>
        /// <returns>Horizontal alignment</returns>
        private double HorizontalAlignment(DrawingObject drawing)
        {
            double result = 0;

            return result;
        }



        /// <summary>
        /// Calculates the vertical alignment of the drawing.
        /// </summary>
        /// <param name="drawing"></param>
        /// <returns>Vertical alignment</returns>
        private double VerticalAlignment(DrawingObject drawing)
        {
            double result = 0;

            return result;
        }

        /// <summary>
        /// Determines the vertical position (the offset of the reference element's top margin's top) of the element.
        /// Only counts the ancestors of the element that directly affect its position.
        /// </summary>
        /// <param name="element">the element whose position is to be determined</param>
        /// <returns>TOP POSITION OF THE ELEMENT's TOP MARGIN</returns>
        private double GetBeginingPosition(UIElementObject element)
        {
            // For siblings before the element, it sums each Paragraph's or Table's top margin,
            // height and bottom margin, then adds the element's own top margin; other sibling
            // types add nothing. An earlier paragraph of 10 + 40 + 6 and an own top margin of 8
            // give 64.
            UIElementObject parent = element.Parent;
            double topPosition = 0.0;
            int i;
            // If the element is not among its parent's children, every Paragraph and Table sibling
            // is summed.
            for (i = 0; i < parent.Children.Count; i++)
            {
                if (parent.Children[i] == element)
                {
                    topPosition += parent.Children[i].VisualElement.Margin.Top; // add element's margin
                    break;
                }
                if (parent.Children[i] is Paragraph || parent.Children[i] is Table) // skip undeclared text
                {
                    topPosition += parent.Children[i].VisualElement.Margin.Top;
                    topPosition += parent.Children[i].VisualElement.ActualHeight;
                    topPosition += parent.Children[i].VisualElement.Margin.Bottom;
                }
            }
            // check if the element is within a nested structure
            Table ancestorTable = element.GetAncestor<Table>();
            Paragraph ancestorParagraph = element.GetAncestor<Paragraph>();
            // When the element has both a table and a paragraph ancestor, the start of whichever
            // one lies inside the other is added, and that call recurses outward in turn.
            if (ancestorParagraph != null && ancestorTable != null)
            {
                if (ancestorParagraph.GetDescendants<Table>().Contains(ancestorTable))
                {
                    topPosition += GetBeginingPosition(ancestorTable);
                }
                if (ancestorTable.GetDescendants<Paragraph>().Contains(ancestorParagraph))
                {
                    topPosition += GetBeginingPosition(ancestorParagraph);
                }
            }
            return topPosition;
        }

        /// <summary>
        /// Sums extents as if stacked. A drawing adds its Height plus its direct paragraphs' and
        /// charts' heights; a paragraph sums its canvases; a canvas sums its containers' content
        /// heights; other types give 0. A drawing of 100 with a paragraph holding a canvas with
        /// containers of 20 and 30 gives 150.
        /// </summary>
        private double GetObjectHeight(UIElementObject element)
        {
            double result = 0;
            if (element is DrawingObject)
            {
                foreach (Paragraph paragraph in element.GetChildrenOfType<Paragraph>())
                {
                    result += GetObjectHeight(paragraph);
                }
                foreach (ChartObject chartObject in element.GetChildrenOfType<ChartObject>())
                {
                    result += chartObject.VisualElement.ActualHeight;
                }
                result += ((DrawingObject)element).Height;
            }
            if (element is Paragraph)
            {
                foreach (CanvasObject canvasObject in element.GetChildrenOfType<CanvasObject>())
                {
                    result += GetObjectHeight(canvasObject);
                }
            }
            if (element is CanvasObject)
            {
                foreach (ContainerObject containerObject in element.GetChildrenOfType<ContainerObject>())
                {
                    result += containerObject.ActualContentHeight;
                }
            }
            return result;
        }

        /// <summary>
        /// Walks the tree exactly as GetObjectHeight does but with widths, summing rather than
        /// taking a maximum, so two charts 200 wide add 400.
        /// </summary>
        private double GetObjectWidth(UIElementObject element)
        {
            double result = 0;
            if (element is DrawingObject)
            {
                foreach (Paragraph paragraph in element.GetChildrenOfType<Paragraph>())
                {
                    result += GetObjectWidth(paragraph);
                }
                foreach (ChartObject chartObject in element.GetChildrenOfType<ChartObject>())
                {
                    result += chartObject.VisualElement.ActualWidth;
                }
                result += ((DrawingObject)element).Width;
            }
            if (element is Paragraph)
            {
                foreach (CanvasObject canvasObject in element.GetChildrenOfType<CanvasObject>())
                {
                    result += GetObjectWidth(canvasObject);
                }
            }
            if (element is CanvasObject)
            {
                foreach (ContainerObject containerObject in element.GetChildrenOfType<ContainerObject>())
                {
                    result += containerObject.ActualContentWidth;
                }
            }
            return result;
        }

        #region Public properties

        /// <summary>
        /// Returns whether the drawings have been aligned.
        /// </summary>
        public bool HasAlignedDrawings
        {
            get
            {
                return m_hasAlignedDrawings;
            }
        }

        #endregion
    }
}
