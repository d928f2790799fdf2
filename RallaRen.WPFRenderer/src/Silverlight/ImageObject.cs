using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace RallaRen.Silverlight
{
	/// <summary>
	/// Summary description for ImageObject.
	/// </summary>
	internal class ImageObject : UIElementObject
	{
        private Image m_visualElement ;
        private SilverlightImage m_image ;

        /// <summary>
        /// Fill stretches the picture to the element's width and height and does not keep its
        /// aspect ratio.
        /// </summary>
        public ImageObject(Image visualElement)
        {
            m_visualElement = visualElement;
            m_visualElement.Stretch = System.Windows.Media.Stretch.Fill;
        }

        public ImageObject(Panel container, Dictionary<string, string> attributes, ResourceMap m_resources )
        {
            m_visualElement = new Image();
            m_visualElement .Stretch = System.Windows.Media.Stretch.Fill  ;
            m_image = new SilverlightImage(attributes, m_resources);
        }


        public override void LoadVisualChildren()
		{			
		}

        public override void LoadVisualChildren(Canvas front,Canvas back)
        {
        }

        /// <summary>
        /// The element shown is the one built by SilverlightImage, or the Image passed to the first
        /// constructor.
        /// </summary>
        public override FrameworkElement VisualElement
        {
			get { return m_image != null ? m_image.Image : m_visualElement; }
        }
	}
}
