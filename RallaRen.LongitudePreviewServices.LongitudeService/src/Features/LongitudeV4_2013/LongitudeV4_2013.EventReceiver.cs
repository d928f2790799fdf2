/*
 * Sets up and tears down the preview search pieces when the feature is turned on or off for a site
 * collection. On activation, the three display templates are processed through
 * DisplayTemplateUpdater before ResultTypeCreator registers the result types. That order matters
 * because the result type looks up the item template's generated JS file in the gallery. If any
 * activation step throws, deactivation runs as a rollback and the original exception is rethrown.
 * Deactivation removes the templates and result types, then deletes matching web part gallery
 * files, ignoring failures in those cleanup steps.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Collections.Generic;


using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using RallaRen.LongitudePreviewServices.LongitudeService.Utilities;

namespace RallaRen.LongitudePreviewServices.LongitudeService.Features.LongitudeV4_2013
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("3b43d4c4-3f66-4566-b54a-e9943bfba2bf")]
    public class LongitudeV4_2013EventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // A new SPSite is opened from the parent's ID and disposed by the using block, so
            // activation does not hold on to the feature's own site object.
            using (var site = new SPSite(((SPSite)properties.Feature.Parent).ID))
            {
                try
                {
                    DisplayTemplateUpdater displayTemplateUpdater = new DisplayTemplateUpdater(site);
                    displayTemplateUpdater.UpdateDisplayTemplate(DisplayTemplateType.ItemTemplate);
                    displayTemplateUpdater.UpdateDisplayTemplate(DisplayTemplateType.ControlTemplate);
                    displayTemplateUpdater.UpdateDisplayTemplate(DisplayTemplateType.HoverTemplate);

                    ResultTypeCreator resultTypeCreator = new ResultTypeCreator(site);
                    resultTypeCreator.CreateResultType();
                }
                catch (Exception)
                {
                    // Rollback runs through the same removal path as a normal deactivation; throw
                    // without an argument keeps the original stack trace.
                    FeatureDeactivating(properties);
                    throw;
                }
            }
        }


        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // This cleanup uses the feature's parent site as it was passed in, not a site reopened
            // under elevation, so access to the web part gallery follows that object's identity.
            SPSecurity.RunWithElevatedPrivileges((() =>
            {
                SPSite site = properties.Feature.Parent as SPSite;
                if (site != null)
                {
                    DisplayTemplateUpdater displayTemplateUpdater = new DisplayTemplateUpdater(site);
                    displayTemplateUpdater.RemoveDisplayTemplate(DisplayTemplateType.ItemTemplate);
                    displayTemplateUpdater.RemoveDisplayTemplate(DisplayTemplateType.ControlTemplate);
                    displayTemplateUpdater.RemoveDisplayTemplate(DisplayTemplateType.HoverTemplate);

                    // Result type removal failures are swallowed, so web part cleanup still runs,
                    // for example when no search proxy is available.
                    try
                    {
                        ResultTypeCreator resultTypeCreator = new ResultTypeCreator(site);
                        resultTypeCreator.ClearResultType();
                    }
                    catch { }

                    SPWeb web = site.RootWeb;

                    try
                    {
                        web.AllowUnsafeUpdates = true;
                        // Files are collected first and deleted afterwards, because deleting
                        // inside the foreach would change the item collection being enumerated.
                        List<SPFile> deleted = new List<SPFile>();
                        foreach (SPListItem item in web.GetCatalog(SPListTemplateType.WebPartCatalog).Items)
                        {
                            // The match is a case-sensitive substring, so every catalog file whose
                            // name contains this text is removed.
                            if (item.File.Name.Contains("SmartPreviewsFlyoutDocumentViewer"))
                                deleted.Add(item.File);
                        }
                        foreach (SPFile spFile in deleted)
                        {
                            spFile.Delete();
                        }
                    }
                    catch { } // Nothing to do at the root web
                    finally { web.AllowUnsafeUpdates = false; }
                }
            }));
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}
