/*
 * Renders a paragraph as a Border that wraps a Grid, with the child visuals overlaid in the Grid.
 * ExtractProperties reads the background, margins and each side's border width and color from an
 * attribute dictionary. ApplyProperties then pushes border thickness, a single border brush and
 * the background onto the Border. One of the two LoadVisualChildren overloads places the children
 * and sizes the Border. Inside a TableCell the margins shrink by half of the cell's border widths
 * and are clamped at zero. In a table cell, or under a ContainerObject with PreventClipping, the
 * margins go on the inner Grid and count toward the Border's size; otherwise they go on the Border
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RallaRen.Silverlight
{
    internal class Paragraph : UIElementObject
    {

        private Border m_visualElement = null;
        private Grid m_visualElementBaseFrame = null;
        /// <summary>
        /// The content width; LoadVisualChildren adds border widths, and in some cases margins, to
        /// it to get the Border's Width.
        /// </summary>
        private double m_width;
        private double m_height;
        private Brush m_background;

        /// <summary>
        /// Margins stay 0 unless ExtractProperties sets them. In a table cell they are reduced in
        /// place by LoadVisualChildren.
        /// </summary>
        private double m_marginTop = 0;
        private double m_marginLeft = 0;
        private double m_marginRight = 0;
        private double m_marginBottom = 0;

        private BorderInfo m_leftBorder;
        private BorderInfo m_topBorder;
        private BorderInfo m_rightBorder;
        private BorderInfo m_bottomBorder;

        public Paragraph()
        {
            // Left alignment keeps the Border at its computed Width instead of letting a parent
            // stretch it.
            m_visualElement = new Border();
            m_visualElementBaseFrame = new Grid();
            m_visualElement.HorizontalAlignment = HorizontalAlignment.Left;
        }

        /// <summary>
        /// Every child visual is put in the Grid before that child loads its own subtree, and no
        /// child is routed to a canvas on this path.
        /// </summary>
        public override void LoadVisualChildren()
        {
            foreach (UIElementObject child in m_children)
            {
                m_visualElementBaseFrame.Children.Add(child.VisualElement);
            }

            foreach (UIElementObject child in m_children)
            {
                child.LoadVisualChildren();
            }

            m_visualElement.Child = m_visualElementBaseFrame;

            ContainerObject ancestor = this.GetAncestor<ContainerObject>();

            // The shrink is applied to the fields themselves, so running a load method a second
            // time subtracts again. For example, margin-left 4 with a cell left border of 2 gives
            // 4 - 2/2 = 3; margin 0 with border 3 gives -1.5, which is clamped to 0.
            if (this.Parent is TableCell)
            {
                m_marginLeft -= ((TableCell)this.Parent).LeftBorder.Width / 2;
                m_marginTop -= ((TableCell)this.Parent).TopBorder.Width / 2;
                m_marginRight -= ((TableCell)this.Parent).RightBorder.Width / 2;
                m_marginBottom -= ((TableCell)this.Parent).BottomBorder.Width / 2;

                if (m_marginLeft < 0)
                {
                    m_marginLeft = 0;
                }

                if (m_marginTop < 0)
                {
                    m_marginTop = 0;
                }

                if (m_marginRight < 0)
                {
                    m_marginRight = 0;
                }

                if (m_marginBottom < 0)
                {
                    m_marginBottom = 0;
                }
            }

            // For width 100, side borders 1 and 1 and side margins 3 and 3, this branch gives
            // Width 108 with the margins inside the Border; the else branch gives 102 with the
            // margins outside. In both branches the left margin is reduced by the left border
            // width (3 - 1 = 2), so a border wider than the margin makes it negative. Height is
            // added to rather than assigned: a Border whose Height was never set holds NaN and
            // stays NaN.
            if ((ancestor != null && ancestor.PreventClipping) || this.Parent is TableCell)
            {
                m_visualElementBaseFrame.Margin = new Thickness(m_marginLeft - (this.m_leftBorder.Width), m_marginTop, m_marginRight, m_marginBottom);
                m_visualElement.Height += m_topBorder.Width + m_bottomBorder.Width + m_marginTop + m_marginBottom;
                m_visualElement.Width = m_width + m_leftBorder.Width + m_rightBorder.Width + m_marginLeft + m_marginRight;
            }
            else
            {
                m_visualElement.Margin = new Thickness(m_marginLeft - (this.m_leftBorder.Width), m_marginTop, m_marginRight, m_marginBottom);
                m_visualElement.Height += m_topBorder.Width + m_bottomBorder.Width;
                m_visualElement.Width = m_width + m_leftBorder.Width + m_rightBorder.Width;
            }

            // Runs after sizing so the tag lands on the finished Border.
            RegisterAsHyperlink();
        }

        /// <summary>
        /// Unlike the parameterless overload, children load their own subtrees first and are placed
        /// afterwards. Routing matches PageObject: absolute drawings with a z-index go to the
        /// page-level canvases, with this paragraph as ActualParent, and the rest go into the Grid.
        /// The margin and sizing steps that follow repeat the other overload exactly.
        /// </summary>
        public override void LoadVisualChildren(Canvas front, Canvas back)
        {
            foreach (UIElementObject child in m_children)
            {
                child.LoadVisualChildren(front, back);
            }

            foreach (UIElementObject child in m_children)
            {
                if (child is DrawingObject)
                {
                    DrawingObject ido = (DrawingObject)child;
                    if (ido.LayoutOptions.Position == Position.Absolute && ido.HasZIndex)
                    {
                        ido.ActualParent = this;
                        if (ido.ZIndex >= 0)
                            front.Children.Add(child.VisualElement);
                        else
                            back.Children.Add(child.VisualElement);
                    }
                    else
                    {
                        m_visualElementBaseFrame.Children.Add(child.VisualElement); //bottommost in z index
                    }
                }
                else
                    m_visualElementBaseFrame.Children.Add(child.VisualElement); //bottommost in z index

            }
            m_visualElement.Child = m_visualElementBaseFrame;
            ContainerObject ancestor = this.GetAncestor<ContainerObject>();

            if (this.Parent is TableCell)
            {
                m_marginLeft -= ((TableCell)this.Parent).LeftBorder.Width / 2;
                m_marginTop -= ((TableCell)this.Parent).TopBorder.Width / 2;
                m_marginRight -= ((TableCell)this.Parent).RightBorder.Width / 2;
                m_marginBottom -= ((TableCell)this.Parent).BottomBorder.Width / 2;

                if (m_marginLeft < 0)
                {
                    m_marginLeft = 0;
                }

                if (m_marginTop < 0)
                {
                    m_marginTop = 0;
                }

                if (m_marginRight < 0)
                {
                    m_marginRight = 0;
                }

                if (m_marginBottom < 0)
                {
                    m_marginBottom = 0;
                }
            }

            if ((ancestor != null && ancestor.PreventClipping) || this.Parent is TableCell)
            {
                m_visualElementBaseFrame.Margin = new Thickness(m_marginLeft - (this.m_leftBorder.Width), m_marginTop, m_marginRight, m_marginBottom);
                m_visualElement.Height += m_topBorder.Width + m_bottomBorder.Width + m_marginTop + m_marginBottom;
                m_visualElement.Width = m_width + m_leftBorder.Width + m_rightBorder.Width + m_marginLeft + m_marginRight;
            }
            else
            {
                m_visualElement.Margin = new Thickness(m_marginLeft - (this.m_leftBorder.Width), m_marginTop, m_marginRight, m_marginBottom);
                m_visualElement.Height += m_topBorder.Width + m_bottomBorder.Width;
                m_visualElement.Width = m_width + m_leftBorder.Width + m_rightBorder.Width;
            }

            RegisterAsHyperlink();
        }

        /// <summary>
        /// A non-empty Href tags the Border with an ElementInfo that points back to this paragraph,
        /// replacing any Tag it already had.
        /// </summary>
        private void RegisterAsHyperlink()
        {
            if (!string.IsNullOrEmpty(this.Href))
            {
                ElementInfo elementInfo = new ElementInfo();
                elementInfo.GeneratingObject = this;
                this.VisualElement.Tag = elementInfo;
            }
        }

        public override FrameworkElement VisualElement
        {
            get { return m_visualElement; }
        }

        /// <summary>
        /// Only keys that are present change a field; absent ones keep their earlier values. A
        /// non-numeric value makes Convert throw.
        /// </summary>
        public void ExtractProperties(Dictionary<string, string> attributes)
        {
            if (attributes.ContainsKey("background"))
            {
                m_background = ColorHelper.GetBrushFromColorString(attributes["background"]);
            }

            if (attributes.ContainsKey("margin-left"))
            {
                // Margins are rounded to whole numbers, and Convert.ToInt32 rounds halves to even:
                // "12.5" becomes 12 and "13.5" becomes 14. Border widths below stay fractional.
                m_marginLeft = Convert.ToInt32(Convert.ToDouble(attributes["margin-left"]));
            }

            if (attributes.ContainsKey("margin-top"))
            {
                m_marginTop = Convert.ToInt32(Convert.ToDouble(attributes["margin-top"]));
            }

            if (attributes.ContainsKey("margin-right"))
            {
                m_marginRight = Convert.ToInt32(Convert.ToDouble(attributes["margin-right"]));
            }

            if (attributes.ContainsKey("margin-bottom"))
            {
                m_marginBottom = Convert.ToInt32(Convert.ToDouble(attributes["margin-bottom"]));
            }

            if (attributes.ContainsKey("border-left-width"))
            {
                m_leftBorder.Width = Convert.ToDouble(attributes["border-left-width"]);
            }

            if (attributes.ContainsKey("border-left-color"))
            {
                m_leftBorder.Color = ColorHelper.GetBrushFromColorString(attributes["border-left-color"]);
            }

            if (attributes.ContainsKey("border-top-width"))
            {
                m_topBorder.Width = Convert.ToDouble(attributes["border-top-width"]);
            }

            if (attributes.ContainsKey("border-top-color"))
            {
                m_topBorder.Color = ColorHelper.GetBrushFromColorString(attributes["border-top-color"]);
            }

            if (attributes.ContainsKey("border-right-width"))
            {
                m_rightBorder.Width = Convert.ToDouble(attributes["border-right-width"]);
            }

            if (attributes.ContainsKey("border-right-color"))
            {
                m_rightBorder.Color = ColorHelper.GetBrushFromColorString(attributes["border-right-color"]);
            }

            if (attributes.ContainsKey("border-bottom-width"))
            {
                m_bottomBorder.Width = Convert.ToDouble(attributes["border-bottom-width"]);
            }

            if (attributes.ContainsKey("border-bottom-color"))
            {
                m_bottomBorder.Color = ColorHelper.GetBrushFromColorString(attributes["border-bottom-color"]);
            }
        }

        public void ApplyProperties()
        {
            // Call this after ExtractProperties. All four sides share one brush, taken from the
            // first non-null color in the order left, right, top, bottom, with black as the
            // fallback. For example, if only the bottom color is given, every side uses it.
            m_visualElement.BorderThickness = new Thickness(m_leftBorder.Width, m_topBorder.Width, m_rightBorder.Width, m_bottomBorder.Width);
            if (m_leftBorder.Color != null)
            {
                m_visualElement.BorderBrush = m_leftBorder.Color;
            }
            else if (m_rightBorder.Color != null)
            {
                m_visualElement.BorderBrush = m_rightBorder.Color;
            }
            else if (m_topBorder.Color != null)
            {
                m_visualElement.BorderBrush = m_topBorder.Color;
            }
            else if (m_bottomBorder.Color != null)
            {
                m_visualElement.BorderBrush = m_bottomBorder.Color;
            }
            else
            {
                m_visualElement.BorderBrush = new SolidColorBrush(Colors.Black);
            }

            // Stays null when no background attribute was read.
            m_visualElement.Background = m_background;
        }

        public double Width
        {
            get { return m_width; }
            set
            {
                m_width = value;
            }
        }

        public double Height
        {
            get { return m_height; }
            set
            {
                m_height = value;
            }
        }

        /// <summary>
        /// The same Border that VisualElement returns, typed as Border.
        /// </summary>
        public Border Border
        {
            get { return m_visualElement; }
        }

        public BorderInfo LeftBorder
        {
            get { return m_leftBorder; }
        }

        public BorderInfo TopBorder
        {
            get { return m_topBorder; }
        }

        public BorderInfo RightBorder
        {
            get { return m_rightBorder; }
        }

        public BorderInfo BottomBorder
        {
            get { return m_bottomBorder; }
        }

        /// <summary>
        /// After a load method has run inside a table cell, these return the reduced, clamped
        /// margins rather than the extracted ones.
        /// </summary>
        public double MarginLeft
        {
            get { return m_marginLeft; }
        }

        public double MarginTop
        {
            get { return m_marginTop; }
        }

        public double MarginRight
        {
            get { return m_marginRight; }
        }

        public double MarginBottom
        {
            get { return m_marginBottom; }
        }

        public override Brush GetBackground()
        {
            return m_background;
        }

    }
}
