/*
 * Turns text blocks with a fully transparent brush on an HTML page visible again, except where
 * they lie over an image, so only invisible text on top of pictures stays hidden. HideOCRText does
 * this once per instance, guarded by a flag that CheckForOCRText exposes. GetPageCoveringImages
 * supplies the images whose bounds are hit-tested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;

namespace RallaRen.Silverlight
{
    internal class OCRImageAlgorithm
    {
        PageObject m_pageObject;
        bool m_checkForOCRText = false;

        public OCRImageAlgorithm(PageObject _pageObject)
        {
            m_pageObject = _pageObject;
        }

        public void HideOCRText()
        {
            // Non-HTML pages are only marked as checked, so later calls also return at once.
            if (m_pageObject.FileType != FileType.Html)
            {
                m_checkForOCRText = true;
                return;
            }

            if (m_checkForOCRText)
                return;

            // The flag is set before the work, so a call that stops early at the image limit still
            // counts as done.
            m_checkForOCRText = true;

            var pageElements = new List<UIElement>(Utils.FindElementsInHostCoordinates(Utils.GetRelativeRect(m_pageObject.VisualElement, m_pageObject.VisualElement as FixedDocumentPage), m_pageObject.VisualElement));
            List<TextBlock> invisibleTextBlockes = new List<TextBlock>();

            foreach (UIElement element in pageElements)
            {
                if (element is TextBlock)
                {
                    TextBlock textBlock = (TextBlock)element;
                    // Only the brush opacity is tested; text hidden through the element's own
                    // Opacity is not collected.
                    if (textBlock.Foreground.Opacity == 0)
                    {
                        invisibleTextBlockes.Add(textBlock);
                    }
                }
            }

            List<SilverlightImage> images = GetPageCoveringImages();

            if (images.Count > 500)
            {
                // Do not hid invisible text, if the page contains large quantity of images (more than 500).
                // Hiding invisible text in pages with large amount of images may cause critical page slow down.
                return;
            }

            foreach (SilverlightImage image in images)
            {
                // Any invisible block hit inside an image's bounds is removed from the list, so it
                // keeps its transparent brush.
                foreach (UIElement element in new List<UIElement>(Utils.FindElementsInHostCoordinates(Utils.GetRelativeRect(image.VisualElement, m_pageObject.VisualElement as FixedDocumentPage), m_pageObject.VisualElement)))
                {
                    if (element is TextBlock && invisibleTextBlockes.Contains((TextBlock)element))
                    {
                        invisibleTextBlockes.Remove((TextBlock)element);
                    }
                }

            }

            foreach (TextBlock textBlock in invisibleTextBlockes)
            {
                // Sets both element opacity and brush opacity, so the text is drawn.
                textBlock.Opacity = 1;
                if (textBlock.Foreground == null)
                {
                    textBlock.Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
                }
                textBlock.Foreground.Opacity = 1;
            }
        }

        private List<SilverlightImage> GetPageCoveringImages()
        {
            // Returns every image drawing on the page whatever its size or position; GetDrawing
            // supplies the shape for each drawing, and shapes that are not images are dropped.
            List<DrawingObject> allDrawings = m_pageObject.GetAllDrawings(m_pageObject);
            List<SilverlightImage> silverlightImages = new List<SilverlightImage>();
            for (int i = 0; i < allDrawings.Count; i++)
            {
                ShapeBase drwaing = allDrawings[i].GetDrawing();
                if (drwaing is SilverlightImage)
                    silverlightImages.Add((SilverlightImage)drwaing);
            }
            return silverlightImages;
        }

        public bool CheckForOCRText
        {
            get
            {
                return m_checkForOCRText;
            }
        }
    }
}
