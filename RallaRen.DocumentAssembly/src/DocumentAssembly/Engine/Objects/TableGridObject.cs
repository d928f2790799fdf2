/*
 * Only the grid element itself is written here; TableObject writes its columns.
 */
using DocumentFormat.OpenXml;

namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class TableGridObject : BaseObject
    {
        public override void Write(DocumentExportContext ctx, OpenXmlElement elem)
        {
            ctx.Write(this, elem);
        }
    }
}
