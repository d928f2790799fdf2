/*
 * Assigns page drawings a compact, ordered set of Canvas z-index values. ZIndexDrawing orders
 * drawings by ZIndex and breaks ties by position in the XML source. TruncateZIndex sorts with it
 * and renumbers the values into small consecutive ranges. AdjustZIndex then writes the values to
 * the visual tree, either on each drawing's own element or, in the overload, on its ancestors up
 * to the page. Both overloads share one flag, so only the first call of either one does any work.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace RallaRen.Silverlight
{
    internal class ZIndexDrawing : IComparer<DrawingObject>
    {
        /// <summary>
        /// Orders by ascending ZIndex; equal values are settled by XmlPosComparer applied to each
        /// drawing's starting line number, and the same reference compares as 0.
        /// </summary>
        public int Compare(DrawingObject k1, DrawingObject k2)
        {
            if (k1 == k2)
            { 
                return 0; 
            }
            if (k1.ZIndex > k2.ZIndex)
            {
                return 1;
            }
            if (k1.ZIndex == k2.ZIndex)
            {
                XmlPosComparer comparer = new XmlPosComparer();

                KeyValuePair<long, UIElementObject> Pair1 =
                    new KeyValuePair<long, UIElementObject>(k1.XmlPosition.Start.LineNumber, k1);
                KeyValuePair<long, UIElementObject> Pair2 =
                    new KeyValuePair<long, UIElementObject>(k2.XmlPosition.Start.LineNumber, k2);
                return comparer.Compare(Pair1, Pair2);
            }
            return -1;
        }
    }

    class AdjustZIndexAlgorithm
    {
        bool m_hasZIndexSet;

        PageObject m_pageObject;

        public AdjustZIndexAlgorithm(PageObject _pageObject)
        {
            m_pageObject = _pageObject;
        }

        public void AdjustZIndex()
        {
            // The flag is set before the UseZIndex check, so a page with z-index turned off also
            // counts as done.
            if (m_hasZIndexSet)
            {
                return;
            }

            m_hasZIndexSet = true;
            if (!m_pageObject.UseZIndex)
            {
                return;
            }

            List<DrawingObject> absoluteDrawings = m_pageObject.GetAllDrawings(m_pageObject);

            TruncateZIndex(absoluteDrawings);

            foreach (DrawingObject drawingObject in absoluteDrawings)
            {
                // An exception for one element is swallowed so the remaining drawings still get
                // their z-index; elements outside the visual tree are skipped.
                try
                {
                    if (PageObject.CheckElementIsInVisualTree(drawingObject.VisualElement))
                    {
                        Canvas.SetZIndex(drawingObject.VisualElement, (int)drawingObject.ZIndex);
                    }
                }
                catch (System.Exception)
                {
                }
          
            }
        }

        /// <summary>
        /// Has the same one-time behaviour, but applies the drawing's z-index to every ancestor
        /// between the drawing and the page, not to the drawing's own element.
        /// </summary>
        public void AdjustZIndex(bool noMoreInUse)
        {
            if (m_hasZIndexSet)
            {
                return;
            }

            m_hasZIndexSet = true;
            if (!m_pageObject.UseZIndex)
            {
                return;
            }

            List<DrawingObject> absoluteDrawings = m_pageObject.GetAllDrawings(m_pageObject);
            TruncateZIndex(absoluteDrawings);

            foreach (DrawingObject drawingObject in absoluteDrawings)
            {
                UIElementObject parentObject = drawingObject;
                UIElementObject currentNode = drawingObject;
                parentObject = parentObject.Parent;
                // Because the list is sorted ascending, an ancestor shared by several drawings
                // ends up with the largest of their values, which is written last.
                while (parentObject != m_pageObject && parentObject != null)
                {
                    currentNode = parentObject;
                    parentObject = parentObject.Parent;

                    try
                    {
                        if (PageObject.CheckElementIsInVisualTree(currentNode.VisualElement))
                        {
                            Canvas.SetZIndex(currentNode.VisualElement, (int)drawingObject.ZIndex);
                        }
                    }
                    catch (System.Exception)
                    {
                    }

                }
            }
        }

        //Truncate the z-index. Because the z-index maybe int.minValue or int.MaxValue, this will cause the infinitive for loop in WPF.

        private void TruncateZIndex(List<DrawingObject> absoluteDrawings)
        {
            // Sorted z-indices int.MinValue, -5, 0, 7, int.MaxValue become -32766, -32765, 0, 1,
            // 2: zero stays zero, and the order within negatives and within positives is kept.
            int negativeZIndexStartValue = -32767;
            int positiveZIndexStartValue = 0;

            // Sorting first makes the renumbering follow ZIndex order, with source position as the
            // tie-breaker.
            absoluteDrawings.Sort(new ZIndexDrawing());
            foreach (DrawingObject drawingObject in absoluteDrawings)
            {
                if (drawingObject.ZIndex == 0)
                {
                    continue;
                }
                if (drawingObject.ZIndex < 0)
                {
                    drawingObject.ZIndex = ++negativeZIndexStartValue;
                }
                else
                {
                    drawingObject.ZIndex = ++positiveZIndexStartValue;
                }
            }
        }

        public bool HasZIndexSet
        {
            get
            {
                return m_hasZIndexSet;
            }
        }
    }
}
