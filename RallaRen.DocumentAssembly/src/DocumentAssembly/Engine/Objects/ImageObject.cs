/*
 * Image writing is left entirely to the export context's Write overload for images.
 */
using DocumentFormat.OpenXml;

namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class ImageObject : BaseObject
    {
        public override void Write(DocumentExportContext ctx, OpenXmlElement xmlElement)
        {
            ctx.Write(this, xmlElement);
        }
    }
}
