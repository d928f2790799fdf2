/*
 * Declares TagTerms, which takes a page, a WordEntry list and the page HTML, and returns a string.
 */
using System.Collections.Generic;
using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen.DocumentConversion.Output.Highlighting
{
    public interface IHtmlHighlighter
    {
        string TagTerms(Page page, List<WordEntry> tagIndex, string pageHtml);
    }
}
