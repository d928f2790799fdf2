/*
 * Holds a bookmark's id and anchor name, read from an element's attribute dictionary. It
 * contributes nothing to the visual tree: its VisualElement is null and both load methods do
 * nothing.
 */
using System.Collections.Generic;
using System.Linq;

namespace RallaRen.Silverlight
{
    public class BookmarkObject : UIElementObject
    {
        private string m_name;
        private string m_id;

        /// <summary>
        /// Bookmark's Id
        /// </summary>
        public string Id
        {
            get
            {
                return m_id;
            }
            set
            {
                m_id = value;
            }
        }

        /// <summary>
        /// Bookmark's anchor string
        /// </summary>
        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }

        /// <summary>
        /// extracts the Id and the Name(anchor) from the attributes
        /// </summary>
        /// <param name="attributes">the attributes dictionary to extract from</param>
        public void ExtractProperties(Dictionary<string, string> attributes)
        {
            // Only the "id" and "name" keys are used and all others are ignored; when a key is
            // absent, the matching property keeps its previous value, which is null on a new
            // object.
            foreach (string key in attributes.Keys)
            {
                switch (key)
                {
                    case "id":
                        Id = attributes[key];
                        break;
                    case "name":
                        Name = attributes[key];
                        break;
                }
            }
        }

        public override void LoadVisualChildren()
        {
        }

        public override void LoadVisualChildren(System.Windows.Controls.Canvas front, System.Windows.Controls.Canvas back)
        {
          
        }

        public override System.Windows.FrameworkElement VisualElement
        {
            // Returning null is acceptable here because CanvasObject skips BookmarkObject children
            // and never adds their visual element.
            get { return null; }
        }
    }
}
