/*
 * Republishes or removes the search display templates of one template type in a site collection's
 * master page gallery. Both public methods reopen the site under elevated privileges, turn on
 * unsafe updates, and find the gallery by its localized title along with its Display
 * Templates/Search folder. They then pick one of three title queries by template type.
 * GenerateJSFiles touches and republishes the matching items, while RemoveJSFiles unpublishes and
 * deletes the matching items that aren't .js files. The finally blocks restore AllowUnsafeUpdates
 * and dispose the elevated site whatever the outcome.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace RallaRen.LongitudePreviewServices.LongitudeService.Utilities
{
    internal class DisplayTemplateUpdater
    {
        private SPSite site;
        /// <summary>
        /// Resource key for the gallery's title. It is localized with the web's language because
        /// the list is looked up by its display title.
        /// </summary>
        internal static string MasterPageGallerySource = "$Resources:core,MasterPageGallery";
        internal static string DefaultDisplayTemplateResourceFile = "core";
        internal static string DisplayTemplates = "Display Templates";
        internal static string Search = "Search";
        /// <summary>
        /// CAML filter that matches items by exact Title. There is one filter per template type,
        /// and the switch statements below choose between them.
        /// </summary>
        internal static string LongitudeItemQuery = "<Where><Eq><FieldRef Name='Title'/><Value Type='Text'>Smart Previews Item</Value></Eq></Where>";
        internal static string LongitudeControlQuery = "<Where><Eq><FieldRef Name='Title'/><Value Type='Text'>Smart Previews Result (Default)</Value></Eq></Where>";
        internal static string LongitudeHoverQuery = "<Where><Eq><FieldRef Name='Title'/><Value Type='Text'>Smart Previews Hover Panel</Value></Eq></Where>";

        internal SPSite Site
        {
            get { return site; }
            set { site = value; }
        }

        /// <summary>
        /// Only stores the site. Its ID and Zone are read later to reopen it under elevation.
        /// </summary>
        public DisplayTemplateUpdater(SPSite spSite)
        {
            Site = spSite;
        }

        /// <summary>
        /// Updates and republishes the display template of the given type
        /// in the search display templates folder of the master page gallery.
        /// </summary>
        /// <param name="displayTemplateType">Type of the template.</param>
        public void UpdateDisplayTemplate(
            DisplayTemplateType displayTemplateType)
        {
            // Starts as the caller's web, so the finally block has a web to reset even if the
            // elevated delegate never runs. Once the delegate assigns the elevated web, that web
            // is reset instead.
            var resultsWeb = Site.RootWeb;
            SPSite elevatedSite = null;
            try
            {
                // Elevation lets the gallery be changed by callers without design rights; the web
                // object is reopened under elevation.
                Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // An SPSite opened inside the delegate carries elevated rights, while the site
                    // passed in keeps the caller's rights. The new site is disposed in the finally
                    // block.
                    elevatedSite = new SPSite(Site.ID, Site.Zone);
                    resultsWeb = elevatedSite.RootWeb;
                    resultsWeb.AllowUnsafeUpdates = true;

                    var masterPageGalleryUrl = SPUtility.GetLocalizedString(MasterPageGallerySource,
                        DefaultDisplayTemplateResourceFile, resultsWeb.Language);

                    // Indexing the lists and subfolders by name throws if the gallery or either
                    // folder is missing. That exception lands in the catch below and is rethrown
                    // with the template type.
                    var masterPageGallery = resultsWeb.Lists[masterPageGalleryUrl];
                    var searchFolder = masterPageGallery.RootFolder
                        .SubFolders[DisplayTemplates].SubFolders[Search];

                    // A template type outside these three cases matches none of them, and the
                    // method returns without changes.
                    switch (displayTemplateType)
                    {
                        case DisplayTemplateType.ControlTemplate:
                            GenerateJSFiles(masterPageGallery, searchFolder, LongitudeControlQuery);
                            break;
                        case DisplayTemplateType.ItemTemplate:
                            GenerateJSFiles(masterPageGallery, searchFolder, LongitudeItemQuery);
                            break;
                        case DisplayTemplateType.HoverTemplate:
                            GenerateJSFiles(masterPageGallery, searchFolder, LongitudeHoverQuery);
                            break;
                    }
                });
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception.
                throw new Exception(string.Format("UpdateDisplayTemplate failed for template type {0}", displayTemplateType), ex);
            }
            finally
            {
                resultsWeb.AllowUnsafeUpdates = false;
                if (elevatedSite != null)
                {
                    elevatedSite.Dispose();
                }
            }
        }

        /// <summary>
        /// Each matching item is checked out, updated, and then has its checkout undone. Checkout
        /// errors are ignored, so the update is still attempted on an item that can't be checked
        /// out. A file left as a draft and not checked out is then published, and approved when
        /// moderation leaves it pending.
        /// </summary>
        private void GenerateJSFiles(SPList masterPageGallery, SPFolder searchFolder,
            string longitudeItemQuery)
        {
            var spQuery = new SPQuery();
            spQuery.Folder = searchFolder;
            spQuery.Query = longitudeItemQuery;

            foreach (SPListItem item in masterPageGallery.GetItems(spQuery))
            {
                SPFile file = item.File;

                try
                {
                    file.CheckOut();
                }
                catch { }
                file.Item.Update();

                try
                {
                    file.UndoCheckOut();
                }
                catch { }

                if (file.Level == SPFileLevel.Draft &&
                    file.CheckOutType == SPFile.SPCheckOutType.None)
                {
                    file.Publish("File published for non approvers to access");
                    if (file.Item.ModerationInformation.Status == SPModerationStatusType.Pending)
                    {
                        file.Approve("File published for non approvers to access");
                    }
                }

            }
        }

        private void RemoveJSFiles(SPList masterPageGallery, SPFolder searchFolder,
            string longitudeItemQuery)
        {
            var spQuery = new SPQuery();
            spQuery.Folder = searchFolder;
            spQuery.Query = longitudeItemQuery;
            var listItemCollection = masterPageGallery.GetItems(spQuery);
            var toBeDeleted = new List<SPListItem>();

            // We need to delete the item before we can delete
            // any js files because of item's dependency.
            foreach (SPListItem listItem in listItemCollection)
            {
                // Only items whose URL contains no ".js" are processed. Lowercasing the URL first
                // makes ".JS" count as well.
                if (listItem.Url.ToLower().IndexOf(".js") < 0)
                {

                    var file = listItem.File;
                    try
                    {
                        // A checkout is taken only when the file isn't already checked out. The
                        // finally block undoes any checkout still present, even when the item
                        // update throws.
                        if (file.CheckOutType == SPFile.SPCheckOutType.None)
                        {
                            file.CheckOut();
                        }

                        file.Item.Update();
                    }
                    finally
                    {
                        if (file.CheckOutType != SPFile.SPCheckOutType.None)
                        {
                            file.UndoCheckOut();
                        }
                    }

                    // A published file that isn't checked out is unpublished first. Approving a
                    // pending state is attempted, and its errors are ignored.
                    if (file.Level == SPFileLevel.Published &&
                        file.CheckOutType == SPFile.SPCheckOutType.None)
                    {
                        file.UnPublish("File unpublished for removal");
                        try
                        {
                            if (file.Item.ModerationInformation.Status == SPModerationStatusType.Pending)
                            {
                                file.Approve("File unpublished for removal");
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    file.Update();
                    toBeDeleted.Add(listItem);
                }
            }

            // Deletion waits until the loop ends, so the item collection isn't changed while it is
            // being enumerated. Each file is deleted before its list item.
            toBeDeleted.ForEach(e =>
            {
                e.File.Update();
                e.File.Delete();
                e.Delete();
            });
        }

        /// <summary>
        /// Deletes a display template
        /// </summary>
        /// <param name="displayTemplateType">Type of the template.</param>
        public void RemoveDisplayTemplate(
            DisplayTemplateType displayTemplateType)
        {
            // Mirrors UpdateDisplayTemplate but removes templates instead of republishing them.
            // Every exception is swallowed, so callers can't tell whether anything was deleted.
            var resultsWeb = Site.RootWeb;
            SPSite elevatedSite = null;
            try
            {
                Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    elevatedSite = new SPSite(Site.ID, Site.Zone);
                    resultsWeb = elevatedSite.RootWeb;
                    resultsWeb.AllowUnsafeUpdates = true;

                    var masterPageGalleryUrl = SPUtility.GetLocalizedString(MasterPageGallerySource,
                        DefaultDisplayTemplateResourceFile, resultsWeb.Language);

                    var masterPageGallery = resultsWeb.Lists[masterPageGalleryUrl];
                    var searchFolder = masterPageGallery.RootFolder
                        .SubFolders[DisplayTemplates].SubFolders[Search];

                    switch (displayTemplateType)
                    {
                        case DisplayTemplateType.ControlTemplate:
                            RemoveJSFiles(masterPageGallery, searchFolder, LongitudeControlQuery);
                            break;
                        case DisplayTemplateType.ItemTemplate:
                            RemoveJSFiles(masterPageGallery, searchFolder, LongitudeItemQuery);
                            break;
                        case DisplayTemplateType.HoverTemplate:
                            RemoveJSFiles(masterPageGallery, searchFolder, LongitudeHoverQuery);
                            break;
                    }
                });
            }
            catch
            {
            }
            finally
            {
                resultsWeb.AllowUnsafeUpdates = false;
                if (elevatedSite != null)
                {
                    elevatedSite.Dispose();
                }
            }
        }
    }
}
