/*
 * An HTML element that only carries an image URL, null when constructed; its Write method emits
 * nothing, so placing one in the output tree adds no markup.
 */
using System.Linq;
using System.Xml;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    public class RasterizedImage : HtmlElement
    {
        #region Constructors
        public RasterizedImage()
        {
            ImageUrl = null;
        }
        #endregion

        #region Properties
        public string ImageUrl { get; set; }
        #endregion

        #region Methods implemented from abstract base class
        public override void Write(XmlWriter xmlWriter, HtmlRenderingContext hctx)
        {

        }
        #endregion
    }
}
