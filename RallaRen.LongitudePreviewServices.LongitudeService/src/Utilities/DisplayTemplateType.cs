/*
 * Names three internal kinds of display template: control, item and hover. Their underlying values
 * are 0, 1 and 2 in declaration order.
 */
using System.Security.Principal;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Web;

using RallaRen.LongitudePreviewServices.Common;
using RallaRen.LongitudePreviewServices.LongitudeService.Admin;
using RallaRen.LongitudePreviewServices.LongitudeService.AdminCommon;

namespace RallaRen.LongitudePreviewServices.LongitudeService.Utilities
{
    internal enum DisplayTemplateType
    {
        ControlTemplate,
        ItemTemplate,
        HoverTemplate,
    }
}
