/*
 * Installs the preview service in the farm, or only adds missing service instances when the
 * installer reports that the service already exists on fewer servers. In the install branch, the
 * installer's known exceptions become specific messages, and the installation report is printed
 * afterwards whether the install worked or not. Force is handed to the installer.
 */
using System;
using System.Management.Automation;

using RallaRen.LongitudePreviewServices.LongitudeService.AdminCommon;
using RallaRen.LongitudePreviewServices.LongitudeService.Admin;


namespace RallaRen.LongitudePreviewServices.LongitudeService.PowerShell
{
    [Cmdlet(VerbsLifecycle.Install, "LongitudePreviewService", SupportsShouldProcess = true)]
    public class CmdletInstallLongitudePreviewService : CmdletLongitudePreviewBase
    {
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public bool Force;

        protected override void InternalProcessRecord()
        {
            // When this is true, only instances are created, and exceptions from this branch are
            // not caught here.
            if (LongitudePreviewServiceInstaller.ShouldUpdateInstances())
            {
                WriteHost("Creating Service Instaces on the new SharePoint Farm application servers...", ConsoleColor.Yellow);

                LongitudePreviewServiceInstaller.CreateMissingServiceInstances();

                WriteHost("Service instances created successfully.", ConsoleColor.Green);
            }
            else
            {
                // With -Force, the message ends in " (forced)"; otherwise it ends at the period.
                string tryInstallMessage = string.Format("Attempting to create the Longitude Preview Service and Service Instances on application servers.{0}", Force ? " (forced)" : string.Empty);
                WriteHost(tryInstallMessage, ConsoleColor.Yellow);

                try
                {
                    LongitudePreviewServiceInstaller.InstallLongitudePreviewService(Force);

                    WriteHost("Longitude Preview Service and Service Instances were installed successfully.", ConsoleColor.Green);
                }
                // Service found ===========================================================
                catch (LongitudePreviwServiceAlreadyInstalledException preExc)
                {
                    // The hint tells the user that -Force uninstalls the existing service before
                    // installing.
                    var installMsg = preExc.Message + " Use the -Force parameter to perform an uninstall before attempting to install.";
                    WriteHost(installMsg, ConsoleColor.Red);
                }
                catch (LongitudePreviewServiceUninstallFailedException)
                {
                    WriteHost("Cannot uninstall Longitude Preview Service! Please remove the remaining components manually before attempting to install again.", ConsoleColor.Red);
                }
                catch (Exception exc)
                {
                    WriteHost("Error: " + exc.Message, ConsoleColor.Red);
                }

                // The report runs after success and after every caught failure, so partial results
                // can be seen.
                WriteHost("Longitude Preview Service components on the local Farm:");
                ShowInstallationStatus();
            }
        }
    }
}
