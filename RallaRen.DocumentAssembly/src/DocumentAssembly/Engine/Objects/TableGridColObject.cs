/*
 * One grid column of a fixed width, which TableObject.AddColumnWidth creates already truncated to
 * a whole number; writing is left to the export context.
 */
using DocumentFormat.OpenXml;

namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class TableGridColObject : BaseObject
    {
        private double m_width;
        public double Width
        {
            get
            {
                return m_width;
            }
            set
            {
                m_width = value;
            }
        }

        public TableGridColObject(double width)
        {
            m_width = width;
        }

        public override void Write(DocumentExportContext ctx, OpenXmlElement elem)
        {
            ctx.Write(this, elem);
        }
    }
}
