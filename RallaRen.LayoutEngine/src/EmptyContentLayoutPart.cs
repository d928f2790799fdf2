using System.Xml;
using System.Drawing;

namespace RallaRen.LayoutEngine
{
    /// <summary>
    /// This represents an empty layout part, an empty part does not take any space and 
    /// does not affect semantic of the document.
    /// </summary>
    class EmptyContentLayoutPart : InlineLayoutPart
    {
        public EmptyContentLayoutPart(XmlObject generatingObject, LayoutPartContainer container) :
            base(new InlineMetrics(), new SizeF(0 /* measurements*/ , 0 /*measurements*/ ), container)
        {
            this.GeneratingObject = generatingObject;
        }

        /// <summary>
        /// Writes nothing, so the part leaves no trace in the output.
        /// </summary>
        public override void WriteXml(XmlWriter pen, Resources res)
        {
        }
    }
}
