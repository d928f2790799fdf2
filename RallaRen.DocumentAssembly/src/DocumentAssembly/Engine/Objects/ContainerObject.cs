/*
 * Writes a container element through the export context, then writes each child into the element
 * that call returned.
 */
using DocumentFormat.OpenXml;

namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class ContainerObject : BaseObject
    {
        public override void Write(DocumentExportContext ctx, OpenXmlElement elem)
        {
            OpenXmlElement container = ctx.Write(this, elem);
            foreach (BaseObject child in Children)
            {
                child.Write(ctx, container);
            }
        }
    }
}
