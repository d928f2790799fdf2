/*
 * Base for the containers that wrap groups of laid-out lines in the output XML. A subclass opens
 * its element in WriteContainerBegin and closes it in WriteContainerEnd, which also receives the
 * lines so that it can size the block. Containers form a tree through AddChildContainer, which
 * also sets the child's ParentContainer.
 */
using System.Collections.Generic;
using System.Xml;

namespace RallaRen.LayoutEngine
{
    /// <summary> Layout engine abstraction for text elements. </summary>
    internal abstract class LayoutPartContainer
    {
        private readonly List<LayoutPartContainer> _childContainers = new List<LayoutPartContainer>();

        protected LayoutPartContainer()
        { }

        public abstract void WriteContainerBegin(XmlWriter pen);

        public abstract void WriteContainerEnd(XmlWriter pen, List<LayoutLine> lines);

        public void AddChildContainer(LayoutPartContainer childContainer)
        {
            _childContainers.Add(childContainer);
            // ParentContainer has a private setter, so this is the only place that links a child
            // to its parent. A child added to two parents keeps the last one.
            childContainer.ParentContainer = this;
        }

        public LayoutPartContainer ParentContainer { get; private set; }

        public bool HasElements { get; set; }

        public float ContainerExtraOffset { get; set; }
    }
}
