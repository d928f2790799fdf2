/*
 * Decides from a page's FixedDocumentPageInfo whether the page is converted by the fallback
 * method, whether its text is then rendered visibly, and which rendering options go with that. All
 * three values are set once in the constructor.
 */
using SilverlightUtils = RallaRen.Silverlight.Utils;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    public class HtmlOptions
    {
        #region Constructors

        public HtmlOptions(Silverlight.FixedDocumentPageInfo pgInfo)
        {
            // Pre-OCR pages, pages with clip paths, and pages with more than 4000 elements fall
            // back, except spreadsheets. Text is visible only when the element count alone caused
            // the fallback: 5000 elements with no clip paths gives both flags true, while exactly
            // 4000 gives neither.
            UseFallbackMethod = pgInfo.IsPreOCR
                    || pgInfo.HasClipPaths
                    || pgInfo.TotalElementCount > MAX_HTML_ELEMENTS_FALLBACK_THRESHOLD;

            if (RallaRen.Silverlight.Utils.IsSpreadsheet(pgInfo))
            {
                UseFallbackMethod = false;
            }

            FallbackTextVisible = UseFallbackMethod && !pgInfo.HasClipPaths && !pgInfo.IsPreOCR;

            // RenderingOptions stays null unless the text is visible, so callers must check it
            // before use.
            if (FallbackTextVisible)
            {
                RenderingOptions = new Silverlight.PageRenderingOptions();
                RenderingOptions.PageRenderMode = Silverlight.PageRenderMode.PageTextHTMLPath;
                RenderingOptions.AddSelectiveRenderModeOption(Silverlight.SelectivePageRenderModeOptions.AllText);
            }
            else
            {
                RenderingOptions = null;
            }
        }

        #endregion

        #region Properties

        public bool UseFallbackMethod
        {
            get;
            private set;
        }
        
        public bool FallbackTextVisible
        {
            get;
            private set;
        }
        
        public Silverlight.PageRenderingOptions RenderingOptions
        {
            get;
            private set;
        }
        
        #endregion

        private static readonly int MAX_HTML_ELEMENTS_FALLBACK_THRESHOLD = 4000;
    }
}
