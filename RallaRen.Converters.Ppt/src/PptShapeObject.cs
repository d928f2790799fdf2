/*
 * Turns one shape container from a slide into drawing markup. Parse takes the anchor from the
 * container's anchor records and a placeholder type from its client data. Each writer makes a new
 * BinaryDrawingConverter, gets the fixed-part markup from GetFixedPart, and writes position
 * information followed by that markup. Write wraps the output in a drawing element that can carry
 * a placeholder-type attribute. WriteWithoutDrawingTag writes into whatever element is open and
 * returns the shape info. If Parse has not run, the placeholder type keeps its enum default.
 */
using System;
using System.Xml;

namespace RallaRen
{
    internal class PptShapeObject : DrawingObject
    {
        private PlaceHolderEnum m_placeHolderType;
        private PptObjectAnchor m_anchor;
        private ShapeContainer  m_shapeContainer;

        public PptShapeObject(ShapeContainer shapeContainer, PptObject parent)
        {
            m_shapeContainer = shapeContainer;            
        }

        /// <summary>
        /// Without any anchor record the shape stays unparsed and no placeholder type is read.
        /// </summary>
        public override void Parse()
        {
            ClientAnchorRecord clientAnchorRecord = m_shapeContainer.GetChild<ClientAnchorRecord>();
            ChildAnchorRecord childAnchorRecord = m_shapeContainer.GetChild<ChildAnchorRecord>();
            if (clientAnchorRecord == null && childAnchorRecord == null)
            {
                return;
            }
            else
            {
                if (clientAnchorRecord != null)
                {
                    m_anchor = new PptObjectAnchor(clientAnchorRecord);
                }

                // A child anchor takes precedence over a client anchor when both exist.
                if (childAnchorRecord != null)
                {
                    m_anchor = new PptObjectAnchor(childAnchorRecord);
                }
            }

            // The placeholder type is read only when an anchor was found, and it stays at its
            // default when the client data or its atom is missing.
            ClientDataRecord clientDataRecord = m_shapeContainer.GetChild<ClientDataRecord>();
            if (clientDataRecord != null)
            {
                // Children must be extracted before the placeholder atom can be found.
                clientDataRecord.ExtractChildren();
                
                PlaceHolderAtom placeHolderAtom = clientDataRecord.GetChild<PlaceHolderAtom>();
                if (placeHolderAtom != null)
                {
                    m_placeHolderType = placeHolderAtom.PlaceHolderType;
                }
            }

        }

        public override void Write(XmlWriter xmlWriter)
        {
            BinaryDrawingConverter drawingConverter = new BinaryDrawingConverter(GuestType.PowerPoint);
            IShapeInfo dummyShapeInfo;
            // The converted shape info is discarded here; only the markup string is used.
            string fixedPart = GetFixedPart(drawingConverter, out dummyShapeInfo);
            
            // A shape that converts to nothing writes no drawing element at all.
            if (String.IsNullOrEmpty(fixedPart))
            {
                return;
            }

            xmlWriter.WriteStartElement("drawing");

            drawingConverter.WritePositionInformation(xmlWriter);

            String placeHolderType = PlaceHolderAtom.PlaceholderTypeToString(m_placeHolderType);

            if (!String.IsNullOrEmpty(PlaceHolderAtom.PlaceholderTypeToString(m_placeHolderType)))
            {
                // The attribute must come before the WriteRaw call below, because an XmlWriter
                // closes the start tag once content is written.
                xmlWriter.WriteAttributeString("shape-phType", placeHolderType);
            }

            xmlWriter.WriteRaw(fixedPart);

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Unlike Write, this always writes output, falling back to a plain rectangle when
        /// conversion yields nothing.
        /// </summary>
        public IShapeInfo WriteWithoutDrawingTag(XmlWriter xmlWriter)
        {
            BinaryDrawingConverter drawingConverter = new BinaryDrawingConverter(GuestType.PowerPoint);
            IShapeInfo shapeInfo = null;
            string fixedPart = GetFixedPart(drawingConverter, out shapeInfo);

            // No element is started here, so the position output goes to whatever element the
            // caller has open.
            drawingConverter.WritePositionInformation(xmlWriter);

            if (String.IsNullOrEmpty(fixedPart))
            {
                fixedPart = drawingConverter.GetShapeRectangle();
            }
            xmlWriter.WriteRaw(fixedPart);
            return shapeInfo;
        }

        private string GetFixedPart(BinaryDrawingConverter drawingConverter, out IShapeInfo info)
        {
            PlaceHolder holder = PlaceHolder.GetPlaceHolder(this);
            // The host anchor uses the placeholder's corner coordinates; for example, X 10, Y 20,
            // width 100 and height 50 give 10, 20, 110, 70.
            PptShapeAnchor pptShapeAnchor = new PptShapeAnchor(holder.X, holder.Y, holder.X + holder.Width, holder.Y + holder.Height);
            // Requires an enclosing SlideDrawingConverter parent for the shape colours.
            IShapeColor pptShapeColor = new PptShapeColor(GetParent<SlideDrawingConverter>().Slide);
            IHostInfo pptHostInfo = new PptHostInfo(pptShapeAnchor, pptShapeColor); 
            // The converter takes the raw container plus host geometry and colours, returns markup
            // text, and fills the out parameter with shape info.
            return drawingConverter.ConvertBinaryShapeToFixedPart(m_shapeContainer, pptHostInfo, out info);
        }

        #region Public Properties

        /// <summary>
        /// Setting this replaces the anchor that Parse derived.
        /// </summary>
        public override PptObjectAnchor Anchor
        {
            get{ return m_anchor; }
            set { m_anchor = value; }
        }

        #endregion
    }
}
