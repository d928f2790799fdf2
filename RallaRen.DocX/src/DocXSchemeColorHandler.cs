using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Wordprocessing;

namespace RallaRen
{
    /// <summary>
    /// Resolves theme colours of a Word document: its theme's colour scheme through the settings'
    /// colour scheme mapping (w:clrSchemeMapping); the default Office theme when the document has none.
    /// </summary>
    internal class DocXSchemeColorHandler : SchemeColorHandler
    {
        public DocXSchemeColorHandler()
        {
        }

        public DocXSchemeColorHandler(ColorScheme colorScheme, ColorSchemeMapping schemeMapping)
            : base(colorScheme, schemeMapping)
        {
        }
    }
}
