/*
 * Defines two enums: a bit-flag set of options for selective page rendering, and the list of page
 * rendering modes.
 */
using System;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// POCSkip equals SkipText combined with SkipDrawings.
    /// </summary>
    [Flags]
    public enum SelectivePageRenderModeOptions
    {
        /// <summary>
        /// Being zero, SkipNone counts as set under HasFlag for every value, so test for it by
        /// equality instead.
        /// </summary>
        SkipNone = 0,
        SkipText = 1,
        SkipDrawings = 2,
        POCSkip = 3,
        RenderTextElement = 4,
        IncludeV6 = 8,
        OnlyIncludeText = 16,
        RasterizeForPrint = 32,
        AllText = 64,
    }

    public enum PageRenderMode
    {
        Normal,
        TextOnly,
        Selective,
        Xaml,
        FlatTree,
        HtmlOnly,
        PageTextHTMLPath
    }
}
