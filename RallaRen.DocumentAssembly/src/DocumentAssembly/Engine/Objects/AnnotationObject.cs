/*
 * Annotation node that finds its nearest paragraph ancestor and, on export, hands itself to the
 * context instead of visiting children.
 */
namespace RallaRen.DocumentAssembly.Engine.Objects
{
    internal class AnnotationObject : BaseObject
    {
        public BaseObject ContainingParagraph
        {
            get { return this.GetAncestor<ParagraphObject>();  }
        }

        public override void Write(DocumentExportContext ctx, DocumentFormat.OpenXml.OpenXmlElement parent)
        {
            ctx.Write(this, parent);
        }
    }
}
