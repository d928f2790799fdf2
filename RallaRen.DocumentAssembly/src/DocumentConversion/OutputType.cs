/*
 * Output targets: DOCX, PPTX, or any other format.
 */
namespace RallaRen.DocumentConversion
{
    public enum OutputType
    {
        DocX,
        PptX,
        Other
    }
}
