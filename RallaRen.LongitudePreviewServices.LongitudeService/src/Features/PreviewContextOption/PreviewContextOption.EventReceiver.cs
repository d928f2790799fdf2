using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace RallaRen.LongitudePreviewServices.LongitudeService.Features.PreviewContextOption
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("01f402a9-9378-4a51-9aa7-1e700e8fcfa4")]
    public class PreviewContextOptionEventReceiver : SPFeatureReceiver
    {
    }
}
