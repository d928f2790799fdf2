/*
 * Declares two ways to render an in-memory page into a thumbnail memory stream sized to a
 * container.
 */
using RallaRen.Silverlight;
using System.Collections.Generic;
using System.IO;
using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen.Thumbnails.Engine
{
    public interface IThumbnailGenerator
    {
        MemoryStream MakeThumbnailFromPage(Page inMemoryPage, int containerWidth, int containerHeight, PageRenderingOptions renderingOptions, bool handleRotation = true);

        /// <summary>
        /// A call passing only the page and container size resolves to this overload, because the
        /// other one requires rendering options.
        /// </summary>
        MemoryStream MakeThumbnailFromPage(Page inMemoryPage, int containerWidth, int containerHeight, List<HighlightInfo> highlightTerms = null, bool compress = true);
    }
}
