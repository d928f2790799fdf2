/*
 * Prints the farm's preview service installation report through the shared base routine, taking no
 * parameters and changing nothing.
 */
using System.Management.Automation;


namespace RallaRen.LongitudePreviewServices.LongitudeService.PowerShell
{
    [Cmdlet(VerbsCommon.Show, "LongitudePreviewServiceInstallationState", SupportsShouldProcess = true)]
    public class CmdletShowLongitudePreviewServiceInstallationState : CmdletLongitudePreviewBase
    {
        protected override void InternalProcessRecord()
        {
            ShowInstallationStatus();
        }
    }
}
