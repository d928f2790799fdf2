/*
 * Emits a run of inline content between the builder's BeginElement and EndElement. It takes its
 * children from the iterator when one is given, and otherwise from the list a parent already
 * loaded.
 */
namespace RallaRen.LayoutEngine
{
    class Run : XmlObject
    {
        public override void Process(XmlObjectIterator iter, FixedDocumentBuilder builder)
        {
            builder.BeginElement(this);

            // Paragraph calls with a null iterator after loading children itself, so the stored
            // list is used.
            if (iter == null)
            {
                foreach (XmlObject node in m_children)
                {
                    node.Process(null, builder);
                }
            }
            else
            {
                // Children read from the iterator are re-parented and processed but not stored in
                // m_children.
                foreach (XmlObject o in iter.GetChildren().Children)
                {
                    o.Parent = this;
                    o.Process(null, builder);
                }
            }
            builder.EndElement(this, false);
        }
    }
}
