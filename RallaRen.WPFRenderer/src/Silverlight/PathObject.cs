/*
 * Has no visual of its own: both load overloads do nothing and VisualElement returns null, so it
 * adds no element to layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace RallaRen.Silverlight
{
    public class PathObject : UIElementObject
    {
        public override void LoadVisualChildren()
        {
        }

        public override void LoadVisualChildren(Canvas front, Canvas back)
        {
        }

        public override FrameworkElement VisualElement
        {
            get { return null; }
        }
    }
}
