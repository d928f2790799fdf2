/*
 * Code-behind for a layouts page that exposes an output label and does nothing on load.
 */
using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;

namespace RallaRen.LongitudePreviewServices.LongitudeService.Layouts.AdaptivPreview
{
    public class TestPage : LayoutsPageBase
    {
        protected Label OutputLabel;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
