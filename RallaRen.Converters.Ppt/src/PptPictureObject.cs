/*
 * Writes a picture or embedded object as an absolutely placed drawing that holds an img element.
 * Parse reads the anchor and the blip index from the shape container. Write turns that index into
 * a picture resource of the owning document and places the image through PlaceHolder, which
 * applies the groups around it. Without an anchor or a resource found for the index, nothing is
 * written.
 */
using System.Xml;

namespace RallaRen
{
    /// <summary>
    /// A picture shape: its blip (the pib property, an index into the blip store) is written as an
    /// image that names the document's picture resource.
    /// </summary>
    internal class PptPictureObject : DrawingObject
    {
        private readonly ShapeContainer m_shapeContainer;
        private PptObjectAnchor m_anchor;
        private uint m_pib;

        public PptPictureObject(ShapeContainer shapeContainer)
        {
            m_shapeContainer = shapeContainer;
        }

        public override PptObjectAnchor Anchor
        {
            get { return m_anchor; }
            set { m_anchor = value; }
        }

        public override void Parse()
        {
            ClientAnchorRecord clientAnchor = m_shapeContainer.GetChild<ClientAnchorRecord>();
            ChildAnchorRecord childAnchor = m_shapeContainer.GetChild<ChildAnchorRecord>();
            // When both anchors exist, the child anchor, checked second, replaces the client one.
            if (clientAnchor != null)
            {
                m_anchor = new PptObjectAnchor(clientAnchor);
            }
            if (childAnchor != null)
            {
                m_anchor = new PptObjectAnchor(childAnchor);
            }
            foreach (ShapeProperty property in m_shapeContainer.ExtractProperties())
            {
                // If pib appears more than once, the last value is kept. Without it the index
                // stays 0.
                if (property.pid == ShapePropertyId.pib)
                {
                    m_pib = property.op;
                }
            }
        }

        public override void Write(XmlWriter xmlWriter)
        {
            PptDocument document = GetParent<PptDocument>();
            // The blip index is mapped to an offset in the picture store before the resource
            // lookup. A null anchor skips the lookup altogether.
            PictureResource picture = m_anchor == null ? null : document.PptResources.GetPictureResources(document.PictureOffset(m_pib));
            if (picture == null)
            {
                return;
            }
            // Example: for a group with a coordinate system from 0 to 1000 wide, placed at x 100
            // with width 500, a picture at x 200 lands at 100 + 200 × 0.5 = 200.
            PlaceHolder holder = PlaceHolder.GetPlaceHolder(this);
            xmlWriter.WriteStartElement("drawing");
            xmlWriter.WriteAttributeString("z-index", m_zIndex.ToString());
            xmlWriter.WriteAttributeString("pos", "absolute");
            xmlWriter.WriteAttributeString("x", holder.X.ToString());
            xmlWriter.WriteAttributeString("y", holder.Y.ToString());
            xmlWriter.WriteAttributeString("width", holder.Width.ToString());
            xmlWriter.WriteAttributeString("height", holder.Height.ToString());
            xmlWriter.WriteStartElement("img");
            xmlWriter.WriteAttributeString("width", holder.Width.ToString());
            xmlWriter.WriteAttributeString("height", holder.Height.ToString());
            xmlWriter.WriteAttributeString("src", picture.Key);
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }
    }

    /// <summary>An embedded object, shown by its picture (the pib of its shape).</summary>
    internal class PptOleObject : PptPictureObject
    {
        /// <summary>
        /// Adds nothing of its own, so an embedded object is parsed and written exactly as a
        /// picture.
        /// </summary>
        public PptOleObject(ShapeContainer shapeContainer)
            : base(shapeContainer)
        {
        }
    }
}
