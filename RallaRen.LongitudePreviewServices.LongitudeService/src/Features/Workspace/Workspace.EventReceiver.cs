/*
 * Switches the workspace actions of the document viewer on and off by rewriting a JavaScript file
 * on the local disk of the server that runs the receiver. Activation writes a definition listing
 * the workspace action functions. Deactivation writes a definition that returns an empty object,
 * then deletes web part gallery files whose names contain "SmartPreviewsWorkspace". Both handlers
 * run their work under elevated privileges.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Web.Script.Serialization;
using System.IO;
using System.Collections.Generic;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace RallaRen.LongitudePreviewServices.LongitudeService.Features.Workspace
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("4c8cfa56-3e1c-4078-9200-231c8c5456b9")]
    public class WorkspaceEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Relative to the version-15 TEMPLATE folder; the directory must already exist, or
        /// File.WriteAllText throws DirectoryNotFoundException.
        /// </summary>
        const string EXTENSIONS_PATH = "Layouts\\RallaRen.Longitude.WebPartsSps2013\\5.0.0.0__27b9aebdaffcdfdf\\HTMLViewer\\src\\js\\extensions.js";
        /// <summary>
        /// The returned JSON has a "workspace" key whose value is itself a JSON-encoded array of
        /// three action entries, the third with a dependency. Quoting is layered for the C#
        /// verbatim string, the JavaScript literal and the nested JSON, so edit each escape with
        /// care.
        /// </summary>
        const string EXTENSION = @"RallaRen.DocumentViewer.define(function(){ return '{""workspace"":""[{\\""function\\"":\\""RallaRen.DocumentViewer.actionDefinitions.addToWorkspace\\""},{\\""function\\"":\\""RallaRen.DocumentViewer.actionDefinitions.addFullDocumentToWorkspace\\""},{\\""function\\"":\\""RallaRen.DocumentViewer.actionDefinitions.viewWorkspace\\"",\\""dependency\\"":\\""RallaRen_ExcelExportTemplate\\""}]""}'; });";
        const string EXTENSION_BLANK = "RallaRen.DocumentViewer.define(function(){ return '{}'; });";

        /// <summary>
        /// The whole file is overwritten on each call rather than merged, so any other content in
        /// extensions.js is replaced.
        /// </summary>
        static void UpdateFeedExtension(RegistrationMode mode)
        {
            
            var javaScriptSerializer = new JavaScriptSerializer();
            string extensionsPath = Path.Combine(SPUtility.GetVersionedGenericSetupPath("TEMPLATE", 15), EXTENSIONS_PATH);
            switch (mode)
            {
                case RegistrationMode.Register:
                    File.WriteAllText(extensionsPath, EXTENSION); break;
                case RegistrationMode.Unregister:
                    File.WriteAllText(extensionsPath, EXTENSION_BLANK); break;
            }
        }

        enum RegistrationMode { Register, Unregister };

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                UpdateFeedExtension(RegistrationMode.Register);
            });
        }


        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    UpdateFeedExtension(RegistrationMode.Unregister);

                    SPSite site = properties.Feature.Parent as SPSite;
                    if (site != null)
                    {
                        SPWeb web = site.RootWeb;
                        List<SPFile> deleted = new List<SPFile>();
                        // Unlike the other receiver, this deletion has no try block, so a gallery
                        // or delete failure propagates out of deactivation after the file has
                        // already been blanked.
                        foreach (SPListItem item in web.GetCatalog(SPListTemplateType.WebPartCatalog).Items)
                        {
                            if (item.File.Name.Contains("SmartPreviewsWorkspace"))
                                deleted.Add(item.File);
                        }
                        // Deletion happens after enumeration so the catalog's item collection is
                        // not modified while it is being iterated.
                        foreach (SPFile spFile in deleted)
                        {
                            spFile.Delete();
                        }
                    }
                });
        }
    }
}
