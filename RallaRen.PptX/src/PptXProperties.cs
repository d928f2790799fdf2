using System.Collections.Generic;
using DocumentFormat.OpenXml;

namespace RallaRen
{
    /// <summary>
    /// Base class for element properties: shapes, text bodies, paragraphs and runs.
    /// </summary>
    internal abstract class PptXProperties
    {
        /// <summary>
        /// List of properties (an OOXML element can have multiple properties customized).
        /// </summary>
        protected List<OpenXmlElement> m_children = new List<OpenXmlElement>();

        #region Constructors

        /// <summary>
        /// Link the property to the converter which owns it.
        /// </summary>
        /// <param name="parent">The parent PptXObjectConverter.</param>
        protected PptXProperties(PptXObjectConverter parent)
        {
            // The owner is fixed at construction; the private setter keeps it from being
            // reassigned elsewhere.
            Parent = parent;
        }

        #endregion
        
        #region Properties

        /// <summary>
        /// Property owner.
        /// </summary>
        public PptXObjectConverter Parent { get; private set; }

        /// <summary>
        /// List of properties.
        /// </summary>
        public List<OpenXmlElement> Children => m_children;

        #endregion
        
        #region Methods

        /// <summary>
        /// Adds the child to the properties children list.
        /// </summary>
        /// <param name="newChild"></param>
        protected void AddChild(OpenXmlElement newChild)
        {
            foreach (OpenXmlElement child in m_children)
            {
                // Types are compared exactly, so derived types count as distinct. Only the first
                // match is removed, and the break is needed because changing the list while
                // enumerating it would throw on the next step.
                if (child.GetType() == newChild.GetType())
                {
                    m_children.Remove(child);
                    break;
                }
            }
            // The new element always ends up last in the list.
            m_children.Add(newChild);
        }

        /// <summary>
        /// Returns this property's child being of type T.
        /// </summary>
        /// <typeparam name="T">Class type</typeparam>
        /// <returns>The child or null if not found</returns>
        protected T GetChild<T>() where T : OpenXmlElement
        {
            foreach (OpenXmlElement child in m_children)
            {
                // An exact type match is required; a subclass of T is not returned.
                if (child.GetType() == typeof(T))
                {
                    return (T)child;
                }
            }
            return null;
        }

        #endregion
    }
}
