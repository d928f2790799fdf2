/*
 * Registers itself as the builder's resource collection before reading its children, so each child
 * element is processed while that collection is already set, and is added to it after processing.
 */
using System.Diagnostics;
using RallaRen.LayoutEngine.Objects;

namespace RallaRen.LayoutEngine
{
    class Resources : XmlObject
    {
        public override void Process(XmlObjectIterator iter, FixedDocumentBuilder builder)
        {
            builder.Resources = this;
            if (iter.MoveToFirstChild())
            {
                do
                {
                    XmlObject next = iter.GetCurrent(false);
                    next.Parent = this;
                    next.Process(iter, builder);
                    m_children.Add(next);
                } while (iter.MoveToNextElement());
            }
        }
    }
}
