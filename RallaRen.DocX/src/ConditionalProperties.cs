/*
 * Pairs a paragraph property set with a run property set, both starting empty.
 */
namespace RallaRen
{
    internal class ConditionalProperties
    {
        public ParagraphPr ParaProperties = new ParagraphPr();

        public RunPr RunProperties = new RunPr();

        public ConditionalProperties()
        {
        }
    }
}
