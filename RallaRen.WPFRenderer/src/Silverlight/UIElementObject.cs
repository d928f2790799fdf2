using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// Where an element stands in the page XML: its start and end tags and its element name.
    /// </summary>
    public class XmlElementPosition
    {
        public XmlPosition Start;
        public XmlPosition End;
        public string Name;
        public bool IsValid;
    }

    /// <summary>
    /// Node of the page object model built from the page XML. Each node owns its WPF visual and
    /// builds the visuals of its children in LoadVisualChildren.
    /// </summary>
    public abstract class UIElementObject
    {
        protected List<UIElementObject> m_children = new List<UIElementObject>();

        public List<UIElementObject> Children { get { return m_children; } }

        public UIElementObject Parent { get; set; }

        public XmlElementPosition XmlPosition { get; } = new XmlElementPosition();

        /// <summary>
        /// Link target of the element (from its hyperlink resource), and "internal" or "external".
        /// </summary>
        public string Href { get; set; }
        public string HrefTarget { get; set; }

        /// <summary>
        /// Whether the element may be drawn into a raster image (clip-path drawings may not).
        /// </summary>
        protected bool m_isRasterizable;
        public bool IsRasterizable { get { return m_isRasterizable; } }

        public abstract FrameworkElement VisualElement { get; }

        public abstract void LoadVisualChildren();

        /// <summary>
        /// As above; absolutely placed drawings with a z-index go onto the front or back canvas.
        /// </summary>
        public abstract void LoadVisualChildren(Canvas front, Canvas back);

        public virtual Brush GetBackground()
        {
            return null;
        }

        public virtual void AddChildren(UIElementObject child)
        {
            child.Parent = this;
            m_children.Add(child);
        }

        public virtual void RemoveChildren(UIElementObject child)
        {
            if (m_children.Remove(child))
                child.Parent = null;
        }

        /// <summary>
        /// First direct child of type T, or null.
        /// </summary>
        public T GetFirstChildOfType<T>() where T : UIElementObject
        {
            foreach (var child in m_children)
            {
                if (child is T found) return found;
            }
            return null;
        }

        /// <summary>
        /// Whether any descendant is of one of the given types.
        /// </summary>
        public bool ContainChildOfType(List<System.Type> types)
        {
            foreach (var child in m_children)
            {
                foreach (var type in types)
                {
                    if (type.IsInstanceOfType(child)) return true;
                }
                if (child.ContainChildOfType(types)) return true;
            }
            return false;
        }

        /// <summary>
        /// Nearest ancestor of type T, or null.
        /// </summary>
        public T GetAncestor<T>() where T : UIElementObject
        {
            for (var node = Parent; node != null; node = node.Parent)
            {
                if (node is T found) return found;
            }
            return null;
        }

        public List<T> GetChildrenOfType<T>() where T : UIElementObject
        {
            var result = new List<T>();
            foreach (var child in m_children)
            {
                if (child is T found) result.Add(found);
            }
            return result;
        }

        /// <summary>
        /// All descendants of type T, depth first in document order.
        /// </summary>
        public List<T> GetDescendants<T>() where T : UIElementObject
        {
            var result = new List<T>();
            foreach (var child in m_children)
            {
                if (child is T found) result.Add(found);
                result.AddRange(child.GetDescendants<T>());
            }
            return result;
        }
    }
}
