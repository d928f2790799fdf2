/*
 * Holds rendering switches for a page: font highlighting, an element-count check that starts on, a
 * render mode, and selective-skip flags that start at SkipNone. The flags are combined bitwise and
 * are reported only when the mode is Selective.
 */
namespace RallaRen.Silverlight
{
    public class PageRenderingOptions
    {
        bool m_HighlightFonts;
        bool m_CheckMaxElements;
        PageRenderMode m_RenderMode;
        SelectivePageRenderModeOptions m_SelectiveRenderOptions;

        public PageRenderingOptions()
        {
            m_PageRenderMode = PageRenderMode.Normal;
            m_SelectiveRenderOptions = SelectivePageRenderModeOptions.SkipNone;
            m_HighlightFonts = false;
            m_CheckMaxElements = true;
        }

        public void AddSelectiveRenderModeOption(SelectivePageRenderModeOptions option)
        {
            // Flags are OR-ed in, and nothing here ever clears them.
            m_SelectiveRenderOptions |= option;
        }

        public bool CheckSelectiveRenderModeOption(SelectivePageRenderModeOptions option)
        {
            // Outside Selective mode every option reads as unset, whatever has been added.
            if (this.PageRenderMode != PageRenderMode.Selective)
            {
                return false;
            }
            // Every bit of option must be present, so a combined option is true only if each of
            // its parts was added.
            return (m_SelectiveRenderOptions & option) == option;
        }

        public PageRenderMode PageRenderMode
        {
            get { return m_RenderMode; }
            set { m_RenderMode = value; }
        }


        public bool HighlightFonts
        {
            get { return m_HighlightFonts; }
            set { m_HighlightFonts = value; }
        }

        public bool CheckMaxElements
        {
            get { return m_CheckMaxElements; }
            set { m_CheckMaxElements = value; }
        }

        public PageRenderMode m_PageRenderMode { get; set; }
    }
}
