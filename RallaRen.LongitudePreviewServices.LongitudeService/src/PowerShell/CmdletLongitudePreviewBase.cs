/*
 * Abstract base for the preview cmdlets. It finds service applications under the farm's preview
 * service by name or id, writes colored lines to the PowerShell host, and prints an installation
 * report. Every lookup reads SPFarm.Local.Services again and keeps no state between calls, so each
 * call reflects the farm's current configuration.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;

namespace RallaRen.LongitudePreviewServices.LongitudeService.PowerShell
{
    public abstract class CmdletLongitudePreviewBase : SPCmdlet
    {
        /// <summary>
        /// Exactly one of the two values must be non-empty. Otherwise a message is written and null
        /// is returned, while the lookups throw when nothing matches, so callers must handle both
        /// outcomes.
        /// </summary>
        protected LongitudePreviewServiceApplication GetApplicationFromParameters(string appName, string appId)
        {
            if (string.IsNullOrEmpty(appName) && string.IsNullOrEmpty(appId))
            {
                WriteHost("You must specify one of the -ApplicationName or -ApplicationId parameters (to point to the target ServiceApplication)");
                return null;
            }
            else if (!string.IsNullOrEmpty(appName) && !string.IsNullOrEmpty(appId))
            {
                WriteHost("You must specify only one of the -ApplicationName or -ApplicationId parameters (to point to the target ServiceApplication)");
                return null;
            }
            else if (!string.IsNullOrEmpty(appName))
            {
                return this.GetApplicationByName(appName);
            }
            else
            {
                return this.GetApplicationById(appId);
            }
        }

        /// <summary>
        /// Comparison ignores case, and the first application with that name wins. The method
        /// throws if the service itself or a matching application is missing.
        /// </summary>
        protected LongitudePreviewServiceApplication GetApplicationByName(string ssaName)
        {
            var svc = SPFarm.Local.Services.GetValue<LongitudePreviewService>(LongitudePreviewService.DefaultName);
            if (svc == null)
            {
                throw new Exception("Can't find Smart Previews Service");
            }

            foreach (SPServiceApplication sa in svc.Applications)
            {
                if (sa is LongitudePreviewServiceApplication && sa.Name.Equals(ssaName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return sa as LongitudePreviewServiceApplication;
                }
            }

            throw new Exception("Smart Previews Service does not contain any Smart Previews Service Application with the specified name (" + ssaName + ").");
        }

        protected LongitudePreviewServiceApplication GetApplicationById(string id)
        {
            var svc = SPFarm.Local.Services.GetValue<LongitudePreviewService>(LongitudePreviewService.DefaultName);
            if (svc == null)
            {
                throw new Exception("Can't find Smart Previews Service");
            }

            foreach (SPServiceApplication sa in svc.Applications)
            {
                if (sa is LongitudePreviewServiceApplication)
                {
                    // The Guid is compared in its default hyphenated form, so an id given in
                    // braces or without hyphens does not match.
                    if (sa.Id.ToString().Equals(id, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return sa as LongitudePreviewServiceApplication;
                    }
                }
            }

            throw new Exception("Smart Previews Search Service does not contain any Smart Previews Service Application with the specified id (" + id + ").");
        }

        protected void WriteHost(string msg)
        {
            Host.UI.WriteLine(msg);
        }

        protected void WriteHost(string msg, ConsoleColor fgColor)
        {
            // Reuses the current background so only the text color changes.
            ConsoleColor bgColor = Host.UI.RawUI.BackgroundColor;
            Host.UI.WriteLine(fgColor, bgColor, msg);
        }

        protected void WriteHost(string msg, ConsoleColor fgColor, ConsoleColor bgColor)
        {
            Host.UI.WriteLine(fgColor, bgColor, msg);
        }

        /// <summary>
        /// Prints the farm service, then its instance on each server, then its applications, with a
        /// placeholder line when a section is empty.
        /// </summary>
        protected void ShowInstallationStatus()
        {
            var lfsService = SPFarm.Local.Services.GetValue<LongitudePreviewService>(LongitudePreviewService.DefaultName);
            if (lfsService != null)
            {
                WriteHost("Smart Previews Service is installed in the Farm. Service ID: " + lfsService.Id);

                WriteHost("Smart Previews Service Instances:");
                int sICount = 0;
                // Servers without an instance of the service are skipped and not counted.
                foreach (SPServer server in SPFarm.Local.Servers)
                {
                    LongitudePreviewServiceInstance sInstance = server.ServiceInstances.GetValue<LongitudePreviewServiceInstance>(LongitudePreviewServiceInstance.DefaultName);
                    if (sInstance != null)
                    {
                        sICount++;
                        WriteHost(string.Format("  - On server '{0}'", server.Name));
                        WriteHost(string.Format("      - Status: {0}", sInstance.Status));
                        WriteHost(string.Format("      - ServiceInstance Id: {0}", sInstance.Id));
                    }
                }
                if (sICount == 0)
                {
                    WriteHost("  - (no instance found)");
                }


                WriteHost("Smart Previews Service Applications:");
                int sACount = 0;
                foreach (SPServiceApplication sa in lfsService.Applications)
                {
                    if (sa is LongitudePreviewServiceApplication)
                    {
                        var lfssa = sa as LongitudePreviewServiceApplication;
                        sACount++;
                        WriteHost(string.Format("  - '{0}'", lfssa.Name));
                        WriteHost(string.Format("      - Status: {0}", lfssa.Status));
                        WriteHost(string.Format("      - Id: {0}", lfssa.Id));
                        WriteHost(string.Format("      - ApplicationPool: {0}", lfssa.ApplicationPool.Name));
                    }
                    else
                    {
                        // Applications of other types are shown in red and left out of sACount, so
                        // they alone still produce the "(no instance found)" line.
                        WriteHost(string.Format("  - WARN: Longitude Preview Service contains an invalid Application: Type: '{0}', ID: {1}", sa.GetType().FullName, lfsService.Id), ConsoleColor.Red);
                    }
                }
                if (sACount == 0)
                {
                    WriteHost("  - (no instance found)");
                }

            }
            else
            {
                WriteHost("Longitude Preview Service is not installed in the local Farm.");
            }

            // The trailing empty line separates the report from later output.
            WriteHost(string.Empty);
        }
    }
}
