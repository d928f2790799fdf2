using System;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// POCSkip equals SkipText combined with SkipDrawings.
    /// </summary>
    [Flags]
    public enum SelectivePageRenderModeOptions
    {
        SkipNone = 0,
        SkipText = 1,
        SkipDrawings = 2,
        POCSkip = 3,
    }

    public enum PageRenderMode
    {
        Normal,
        TextOnly,
        Selective
    }
}
