/*
 * Removes the preview service and its dependent objects from the farm, printing the installation
 * report before and after. Declining ShouldProcess, as with -WhatIf or a refused -Confirm, stops
 * after the first report. Uninstall failures are written to the host, not thrown.
 */
using System;
using System.Management.Automation;

using RallaRen.LongitudePreviewServices.LongitudeService.Utilities;
using RallaRen.LongitudePreviewServices.LongitudeService.AdminCommon;

namespace RallaRen.LongitudePreviewServices.LongitudeService.PowerShell
{
    [Cmdlet(VerbsLifecycle.Uninstall, "LongitudePreviewService", SupportsShouldProcess = true)]
    public class CmdletUninstallLongitudePreviewService : CmdletLongitudePreviewBase
    {
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public bool Force;

        protected override void InternalProcessRecord()
        {
            WriteHost("Longitude Preview Service components on the local Farm (before uninstall):");
            ShowInstallationStatus();

            // Returning here leaves the farm untouched and skips the second report.
            if (!ShouldProcess("Longitude Preview Service", "Uninstall"))
                return;

            WriteHost("Attempting to uninstall the Longitude Preview Service from the farm and Service Instances from application servers...", ConsoleColor.Yellow);

            try
            {
                ServiceHelper.RemoveLongitudePreviewServiceAndAllDependentObjects();

                WriteHost("Longitude Preview Service and Service Instances were uninstalled successfully.", ConsoleColor.Green);
            }
            catch (LongitudePreviewServiceUninstallFailedException fexc)
            {
                // The exception's own message is shown as-is because it describes what could not
                // be removed.
                WriteHost(fexc.Message, ConsoleColor.Red);
            }
            catch (Exception exc)
            {
                WriteHost("Error: " + exc.Message, ConsoleColor.Red);
            }

            WriteHost("Longitude Preview Service components on the local Farm (after uninstall):");
            // Printed after failures too, so any leftover components are listed.
            ShowInstallationStatus();
        }
    }
}
