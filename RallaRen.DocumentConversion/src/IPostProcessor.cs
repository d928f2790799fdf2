/*
 * Contract for a per-page document post-processing step, gated by page statistics.
 */
using Document = RallaRen.DocumentConversion.InMemoryOutput.Document;

namespace RallaRen.DocumentConversion 
{
    public interface IPostProcessor
    {
        void Process(Document document, int pageIndex, RequestParameters rp, SourceDocumentProfile profile);

        bool CanPostProcess(PageStats stats);
    }
}
