using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Packaging;
using System.Collections.Generic;

namespace RallaRen
{
    /// <summary>
    /// Looks up a hyperlink key that the caller has already built, in a dictionary the caller
    /// supplies. The lookup key is the worksheet resource id, then "!", then the click element's
    /// relationship id. A miss leaves the previous key in place. The href field is never set here,
    /// so only WriteHrefAttributeAsKey produces output.
    /// </summary>
    public class XlsxHyperlinkHandler : HyperlinkHandler
	{
        private Dictionary<string, string> m_hyperlinkResources = new Dictionary<string, string>();

		public XlsxHyperlinkHandler(Dictionary<string, string> hyperlinkResources)
		{
			this.m_hyperlinkResources = hyperlinkResources;
		}

        public override void Process(HyperlinkOnClick hyperlink,IDocumentResourceHandler resourceHandler)
        {
			// The resource handler is expected to also be IXlsXResources.
			string key = (resourceHandler as IXlsXResources).WorksheetResources.Id + "!" + hyperlink.Id;
			if (this.m_hyperlinkResources.ContainsKey(key)) 
			{
				_hyperlinkKey = m_hyperlinkResources[key];
			}
        }
	}
}
