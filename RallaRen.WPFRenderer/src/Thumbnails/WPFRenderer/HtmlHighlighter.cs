/*
 * Implements IHtmlHighlighter by handing the page, word index and page HTML unchanged to the
 * static ThumbnailGeneratorImpl.TagTerms and returning its string.
 */
using RallaRen.DocumentConversion.Output.Highlighting;
using System.Collections.Concurrent;
using System.Collections.Generic;
using RallaRen.Thumbnails.Engine;
using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen.Thumbnails.WPFRenderer
{
    public class HtmlHighlighter: IHtmlHighlighter
    {
        public string TagTerms(Page page, List<WordEntry> tagIndex, string pageHtml)
        {
            return ThumbnailGeneratorImpl.TagTerms(page, tagIndex, pageHtml);
        }        
    }
}
