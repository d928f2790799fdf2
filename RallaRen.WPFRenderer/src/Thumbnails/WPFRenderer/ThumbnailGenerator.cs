/*
 * Implements IThumbnailGenerator by handing every argument unchanged to the static
 * ThumbnailGeneratorImpl and returning the MemoryStream it produces.
 */
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.Thumbnails.Engine;
using System.Collections.Generic;
using System.IO;

namespace RallaRen.Thumbnails.WPFRenderer
{
    /// <summary>
    /// Integration point of Thumbnails engine
    /// </summary>
    public class ThumbnailGenerator : IThumbnailGenerator
    {
        /// <summary>
        /// Takes rendering options and a rotation flag, true by default.
        /// </summary>
        public MemoryStream MakeThumbnailFromPage(Page inMemoryPage, int containerWidth, int containerHeight, RallaRen.Silverlight.PageRenderingOptions renderingOptions, bool handleRotation = true)
        {
            return ThumbnailGeneratorImpl.MakeThumbnailFromPage(inMemoryPage, containerWidth, containerHeight, renderingOptions, handleRotation);            
        }

        /// <summary>
        /// A call giving only page and container size resolves here, since the other overload
        /// requires rendering options.
        /// </summary>
        public MemoryStream MakeThumbnailFromPage(Page inMemoryPage, int containerWidth, int containerHeight, List<HighlightInfo> highlightTerms = null, bool compress = true)
        {
            return ThumbnailGeneratorImpl.MakeThumbnailFromPage(inMemoryPage, containerWidth, containerHeight, highlightTerms, compress);
        }
    }
}
