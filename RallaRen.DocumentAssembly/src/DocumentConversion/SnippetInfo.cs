/*
 * Records where content came from and whether it is a snippet.
 */
namespace RallaRen.DocumentConversion
{
    public struct SnippetInfo
    {
        public string OriginalDocument;
        public int OriginalPageIndex;
        public int OriginalLuceneId;
        public bool IsSnippet;
    }
}
