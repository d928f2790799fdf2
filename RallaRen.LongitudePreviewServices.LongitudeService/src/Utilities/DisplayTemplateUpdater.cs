/*
 * Processes the preview display templates in the root web's master page gallery, under Display
 * Templates/Search, selecting them by exact title. The update path re-saves and publishes them,
 * and the removal path unpublishes and deletes them. Each public method reopens the site by ID
 * under elevated privileges, enables unsafe updates on that root web, and resolves the gallery by
 * its localized title in the web's language. It then dispatches the template type to one title
 * query. Update failures are wrapped with the template type and rethrown, while removal failures
 * are swallowed. ResultTypeCreator reuses the static names and the item query.
 */
namespace RallaRen.LongitudePreviewServices.LongitudeService.Utilities
{
    using System;
    using System.Collections.Generic;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;

    /// <summary>
    /// Each value maps to exactly one title query in the switch blocks below.
    /// </summary>
    internal enum DisplayTemplateType
    {
        ControlTemplate,
        ItemTemplate,
        HoverTemplate,
    }

    internal class DisplayTemplateUpdater
    {
        private SPSite site;
        internal SPSite Site
        {
            get
            {
                return this.site;
            }
            set
            {
                this.site = value;
            }
        }

        /// <summary>
        /// Resolved against the "core" resource file in the root web's language to get the
        /// gallery's list title, so lookups work on non-English sites.
        /// </summary>
        internal static String MasterPageGallerySource = "$Resources:core,MasterPageGallery";
        internal static String DisplayTemplates = "Display Templates";
        internal static String Search = "Search";
        internal static String DefaultDisplayTemplateResourceFile = "core";
        /// <summary>
        /// These CAML filters require the Title to equal the text exactly; an item with a different
        /// title is never touched. The item query is also used by ResultTypeCreator to find the
        /// template file.
        /// </summary>
        internal static String PreviewItemQuery = "<Where><Eq><FieldRef Name='Title'/><Value Type='Text'>Smart Previews Item</Value></Eq></Where>";
        internal static String PreviewControlQuery = "<Where><Eq><FieldRef Name='Title'/><Value Type='Text'>Smart Previews Result (Default)</Value></Eq></Where>";
        internal static String PreviewHoverQuery = "<Where><Eq><FieldRef Name='Title'/><Value Type='Text'>Smart Previews Hover Panel</Value></Eq></Where>";

        public DisplayTemplateUpdater(SPSite spSite)
        {
            this.Site = spSite;
        }

        public void UpdateDisplayTemplate(DisplayTemplateType displayTemplateType)
        {
            // site starts as the caller's root web so the finally block has a web to reset even if
            // elevation fails before reassignment.
            var site = Site.RootWeb;
            SPSite elevatedSite = null;
            try
            {
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    // The web is opened again under elevation, as a web opened before runs as the
                    // caller. The flag is set here but reset in finally on the same web object, so
                    // it is cleared even when the lookup throws.
                    elevatedSite = new SPSite(Site.ID);
                    site = elevatedSite.RootWeb;
                    site.AllowUnsafeUpdates = true;
                    var masterPageGalleryResource = SPUtility.GetLocalizedString(MasterPageGallerySource, DefaultDisplayTemplateResourceFile, site.Language);
                    var masterPageGallery = site.Lists[masterPageGalleryResource];
                    // A missing gallery or subfolder makes the indexer throw, which the catch
                    // below wraps with the template type.
                    var searchFolder = masterPageGallery.RootFolder.SubFolders[DisplayTemplates].SubFolders[Search];
                    switch (displayTemplateType)
                    {
                        case DisplayTemplateType.ControlTemplate:
                            GenerateJSFiles(masterPageGallery, searchFolder, PreviewControlQuery);
                            break;
                        case DisplayTemplateType.ItemTemplate:
                            GenerateJSFiles(masterPageGallery, searchFolder, PreviewItemQuery);
                            break;
                        case DisplayTemplateType.HoverTemplate:
                            GenerateJSFiles(masterPageGallery, searchFolder, PreviewHoverQuery);
                            break;
                    }
                });
            }
            catch (Exception ex)
            {
                // The template type is added to the message so activation failures show which of
                // the three calls failed.
                throw new Exception(String.Format("UpdateDisplayTemplate failed for template type {0}", displayTemplateType), ex);
            }
            finally
            {
                // The flag is reset before disposal because this web belongs to elevatedSite.
                site.AllowUnsafeUpdates = false;
                if (elevatedSite != null)
                {
                    elevatedSite.Dispose();
                }
            }
        }

        /// <summary>
        /// Each matching item is saved once between a check-out and an undo, then published, and
        /// approved if needed. All items matching the title in the folder are processed.
        /// </summary>
        void GenerateJSFiles(SPList masterPageGallery, SPFolder searchFolder, string longitudeItemQuery)
        {
            var query = new SPQuery();
            query.Folder = searchFolder;
            query.Query = longitudeItemQuery;
            foreach (SPListItem item in masterPageGallery.GetItems(query))
            {
                SPFile file = item.File;
                // A failed check-out is ignored, so the save is still attempted on files that
                // could not be checked out.
                try { file.CheckOut(); } catch { }
                file.Item.Update();
                try { file.UndoCheckOut(); } catch { }
                // Publishing happens only for a draft that is no longer checked out; a file still
                // checked out is left unpublished.
                if (file.Level == SPFileLevel.Draft && file.CheckOutType == SPFile.SPCheckOutType.None)
                {
                    file.Publish("File published for non approvers to access");
                    // Approval is needed only when content approval has left the published version
                    // pending.
                    if (file.Item.ModerationInformation.Status == SPModerationStatusType.Pending)
                    {
                        file.Approve("File published for non approvers to access");
                    }
                }
            }
        }

        /// <summary>
        /// Releases, unpublishes and deletes the matching non-JS items. Deletion is deferred until
        /// the gallery query results have been fully enumerated.
        /// </summary>
        void RemoveJSFiles(SPList masterPageGallery, SPFolder searchFolder, string longitudeItemQuery)
        {
            var query = new SPQuery();
            query.Folder = searchFolder;
            query.Query = longitudeItemQuery;
            var items = masterPageGallery.GetItems(query);
            var deleted = new List<SPListItem>();
            foreach (SPListItem item in items)
            {
                // Only URLs without ".js" are processed. For example, "Item_X.html" is removed
                // here, while "Item_X.js" is skipped.
                if (item.Url.ToLower().IndexOf(".js") < 0)
                {
                    SPFile file = item.File;
                    try
                    {
                        // The check-out happens only when no one holds the file; the finally block
                        // then releases any check-out, so a failed save does not leave the file
                        // checked out.
                        if (file.CheckOutType == SPFile.SPCheckOutType.None)
                            file.CheckOut();
                        file.Item.Update();
                    }
                    catch { }
                    finally
                    {
                        if (file.CheckOutType != SPFile.SPCheckOutType.None)
                            file.UndoCheckOut();
                    }
                    // Only a published file that is free of check-outs is unpublished; an
                    // unpublish failure is ignored so deletion proceeds.
                    if (file.Level == SPFileLevel.Published && file.CheckOutType == SPFile.SPCheckOutType.None)
                    {
                        try
                        {
                            file.UnPublish("File unpublished for removal");
                            if (file.Item.ModerationInformation.Status == SPModerationStatusType.Pending)
                            {
                                file.Approve("File unpublished for removal");
                            }
                        }
                        catch
                        {
                            // Ignore failing unpublish
                        }
                    }
                    file.Update();
                    deleted.Add(item);
                }
            }
            // Each collected entry is saved and its file deleted, then its list item is deleted.
            deleted.ForEach((d) =>
            {
                d.File.Update();
                d.File.Delete();
                d.Delete();
            });
        }

        /// <summary>
        /// Mirrors UpdateDisplayTemplate, but any exception is swallowed. A missing gallery or
        /// folder therefore turns removal into a no-op, which lets deactivation and rollback
        /// continue.
        /// </summary>
        public void RemoveDisplayTemplate(DisplayTemplateType displayTemplateType)
        {
            var site = Site.RootWeb;
            SPSite elevatedSite = null;
            try
            {
                SPSecurity.RunWithElevatedPrivileges((() =>
                {
                    elevatedSite = new SPSite(Site.ID);
                    site = elevatedSite.RootWeb;
                    site.AllowUnsafeUpdates = true;
                    var masterPageGalleryResource = SPUtility.GetLocalizedString(MasterPageGallerySource, DefaultDisplayTemplateResourceFile, site.Language);
                    var masterPageGallery = site.Lists[masterPageGalleryResource];
                    var searchFolder = masterPageGallery.RootFolder.SubFolders[DisplayTemplates].SubFolders[Search];
                    switch (displayTemplateType)
                    {
                        case DisplayTemplateType.ControlTemplate:
                            RemoveJSFiles(masterPageGallery, searchFolder, PreviewControlQuery);
                            break;
                        case DisplayTemplateType.ItemTemplate:
                            RemoveJSFiles(masterPageGallery, searchFolder, PreviewItemQuery);
                            break;
                        case DisplayTemplateType.HoverTemplate:
                            RemoveJSFiles(masterPageGallery, searchFolder, PreviewHoverQuery);
                            break;
                    }
                }));
            }
            catch { }
            finally
            {
                site.AllowUnsafeUpdates = false;
                if (elevatedSite != null)
                {
                    elevatedSite.Dispose();
                }
            }
        }

    }
}
