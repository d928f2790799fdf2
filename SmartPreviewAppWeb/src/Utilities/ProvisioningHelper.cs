/*
 * Provisions SharePoint site assets through the client object model. Files under a web app folder
 * are uploaded into the Master Page Gallery, keeping their subfolder structure. Display templates
 * are uploaded flat into the Search or Filters template folder. A result type fragment is spliced
 * into the site's exported search configuration, which is then imported back. Every upload
 * overwrites and is checked in as a major version, and folders are created one path segment at a
 * time. Each step is sent with its own ExecuteQuery, so a failure leaves earlier uploads and
 * folders in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Hosting;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Administration;
using Microsoft.SharePoint.Client.Search.Portability;
using SmartPreviewAppWeb.Logging;

namespace SmartPreviewAppWeb.Utilities
{
    public static class ProvisioningHelper
    {
        /// <summary>
        /// Patterns for the ResultTypes element in the exported configuration. The empty form is
        /// looked for when the site has no result types, and the start form marks where the
        /// fragment is inserted. Both are used as regular expressions, and in the empty form the
        /// escaped slash matches a literal slash.
        /// </summary>
        private static string RESULT_TYPES_EMPTY_ELEMENT = "<ResultTypes xmlns:d4p1=\"http://schemas.datacontract.org/2004/07/Microsoft.Office.Server.Search.Administration\" \\/>";
        private static string RESULT_TYPES_START_ELEMENT = "<ResultTypes xmlns:d4p1=\"http://schemas.datacontract.org/2004/07/Microsoft.Office.Server.Search.Administration\">";
        private static string RESULT_TYPES_END_ELEMENT = "</ResultTypes>";
        /// <summary>
        /// If this text appears anywhere in the exported configuration, the result types are
        /// treated as already installed.
        /// </summary>
        private static string SMART_PREVIEWS_RESULT_TYPE_NAME = "Smart Previews Result Type";

        /// <summary>
        /// App-relative path of the XML fragment inserted into the search configuration, resolved
        /// with Server.MapPath.
        /// </summary>
        private static string RESULT_TYPES_XML_RELATIVE_PATH = "~/SmartPreview/SmartPreviewsResultTypesFragment.xml";

        /// <summary>
        /// Uploads every file below ~/rootFolderName, recursively, to _catalogs/masterpage, keeping
        /// the path from rootFolderName down. Returns without doing anything when the path cannot
        /// be mapped.
        /// </summary>
        public static void DeployFolderToMasterPageGallery(string rootFolderName, ClientContext clientContext)
        {
            var masterPageGallery = clientContext.Web.Lists.GetByTitle("Master Page Gallery");
            var folderlocation =
                HostingEnvironment.MapPath(string.Format("~/{0}", rootFolderName));
            if (folderlocation == null) return;
            var fileNames = Directory.GetFiles(folderlocation, "*", SearchOption.AllDirectories);
            // Offset of the first occurrence of rootFolderName in the physical path. It is used to
            // cut each file's directory down to a path that begins with the root folder name.
            var index = folderlocation.IndexOf(rootFolderName, StringComparison.Ordinal);
            foreach (var fileName in fileNames)
            {
                var directoryName = Path.GetDirectoryName(fileName);
                if (directoryName == null)
                {
                    continue;
                }

                // Example: with folderlocation C:\site\SmartPreview and file
                // C:\site\SmartPreview\css\a.css, leftFolder is SmartPreview/css and the remote
                // URL is _catalogs/masterpage/SmartPreview/css/a.css.
                var leftFolder = string.Format("{0}", directoryName.Substring(index).Replace('\\', '/'));
                var remoteLocation = string.Format("_catalogs/masterpage/{0}/{1}", leftFolder, new FileInfo(fileName).Name);
                // Folder creation runs for every file, not once per directory, so each segment of
                // leftFolder is added again for every file in it.
                CreateFolder(clientContext.Web, "Master Page Gallery", leftFolder);
                UploadFilesToLibary(clientContext, masterPageGallery, fileName, remoteLocation);
            }
        }

        /// <summary>
        /// Uploads every file under ~/rootFolderName, including subfolders, straight into the
        /// Search or Filters display template folder by file name alone. Subfolder structure is
        /// dropped, and same-named files overwrite one another. Errors are logged and rethrown.
        /// </summary>
        public static void DeployDisplayTemplates(string rootFolderName, ClientContext clientContext, DisplayTemplatesType displayTemplatesType)
        {
            try
            {
                SmartPreviewLogger.ConfigureLogger();
                var list = clientContext.Site.GetCatalog(116);
                var folderlocation = HostingEnvironment.MapPath(string.Format("~/{0}", rootFolderName));
                // When the folder cannot be mapped, nothing is uploaded and nothing is logged.
                if (folderlocation != null)
                {
                    var fileNames = Directory.GetFiles(folderlocation, "*", SearchOption.AllDirectories);
                    foreach (var file in fileNames)
                    {
                        var remoteLocation = string.Format(displayTemplatesType == DisplayTemplatesType.Search ? "_catalogs/masterpage/Display Templates/Search/{0}" : 
                                                                                                                  "_catalogs/masterpage/Display Templates/Filters/{0}", 
                                                                                                                  new FileInfo(file).Name);
                        UploadFilesToLibary(clientContext, list, file, remoteLocation);
                    }
                    SmartPreviewLogger.Info("[ProvisioningHelper][DeployDisplayTemplates] Smart Previews Display Templates deployed.");
                }
            }
            catch (Exception e)
            {
                SmartPreviewLogger.Error("[ProvisioningHelper][DeployDisplayTemplates] Could not create the Smart Previews Display Templates: ", e);
                throw e;
            }
        }

        /// <summary>
        /// Adds the Smart Previews result types to the site-level search configuration unless the
        /// exported configuration already contains SMART_PREVIEWS_RESULT_TYPE_NAME. It needs a
        /// current HTTP request, because the fragment path is resolved through HttpContext.Current
        /// before the try block. Errors inside the try are logged and swallowed, so callers get no
        /// sign of failure.
        /// </summary>
        public static void CreateResultType(ClientContext clientContext)
        {
            string resultTypesConfigFilePath = System.Web.HttpContext.Current.Server.MapPath(RESULT_TYPES_XML_RELATIVE_PATH);
            SmartPreviewLogger.ConfigureLogger();
            try
            {
                // Check if the Smart Previews Result type configuration file exists
                if (System.IO.File.Exists(resultTypesConfigFilePath))
                {
                    var resultTypesConfigString = System.IO.File.ReadAllText(resultTypesConfigFilePath);

                    // Get the current SPO Search configuration
                    var currentSearchConfiguration = GetCurrentSearchConfiguration(clientContext);

                    // Check if the Smart Previews result types exist
                    if (!currentSearchConfiguration.Contains(SMART_PREVIEWS_RESULT_TYPE_NAME))
                    {
                        // Regular expression to search for the start element <ResultTypes xmlns...
                        var regexStartResultTypes = new Regex(RESULT_TYPES_START_ELEMENT);

                        if (regexStartResultTypes.IsMatch(currentSearchConfiguration))
                        {
                            // The fragment goes right after the matched start tag, at Index plus
                            // the tag's length. For example, a start tag matched at offset 500
                            // with length 120 gives insertion at 620, making the fragment the
                            // first child of ResultTypes.
                            int startElementIndex = regexStartResultTypes.Match(currentSearchConfiguration).Value.Length;
                            int startResultTypesIndex = regexStartResultTypes.Match(currentSearchConfiguration).Index;
                            var newSearchConfiguration = currentSearchConfiguration.Insert(startElementIndex + startResultTypesIndex, resultTypesConfigString);
                            UpdateSearchConfiguration(clientContext, newSearchConfiguration);
                        }
                        else
                        {
                            // Regular expression to search for the empty element <ResultTypes ... \/>, indicating if there are no result types
                            Regex regexEmptyResultTypes = new Regex(RESULT_TYPES_EMPTY_ELEMENT);
                            // If neither form of the element is present, the configuration is left
                            // unchanged and nothing is logged.
                            if (regexEmptyResultTypes.IsMatch(currentSearchConfiguration))
                            {
                                var emptyResultTypesElement = regexEmptyResultTypes.Match(currentSearchConfiguration).Value;
                                // The self-closing element is expanded into an open and close pair
                                // with the same namespace. The start-tag pattern can then match,
                                // and the fragment is inserted between the two tags.
                                currentSearchConfiguration = currentSearchConfiguration.Replace(emptyResultTypesElement, "<ResultTypes xmlns:d4p1=\"http://schemas.datacontract.org/2004/07/Microsoft.Office.Server.Search.Administration\"></ResultTypes>");

                                int startElementIndex = regexStartResultTypes.Match(currentSearchConfiguration).Value.Length;
                                int startResultTypesIndex = regexStartResultTypes.Match(currentSearchConfiguration).Index;
                                var newSearchConfiguration = currentSearchConfiguration.Insert(startElementIndex + startResultTypesIndex, resultTypesConfigString);
                                UpdateSearchConfiguration(clientContext, newSearchConfiguration);
                            }
                        }
                    }
                    else
                    {
                        SmartPreviewLogger.Info("[ProvisioningHelper][CreateResultType] Smart Previews Result Types already exist.");
                    }
                }
                else
                {
                    SmartPreviewLogger.Error("[ProvisioningHelper][CreateResultType] Smart Previews Result Types Configuration file was not found. Please consult the Administrator Guide and configure the Smart Previews Result Types manually.");
                }
            }
            catch(Exception e)
            {
                SmartPreviewLogger.Error("[ProvisioningHelper][CreateResultType] Smart Previews Result Types creation failed. Please consult the Administrator Guide and configure the Smart Previews Result Types manually.");
                SmartPreviewLogger.Error("[ProvisioningHelper][CreateResultType] Error Message: ", e);
            }
            
    }        

        /// <summary>
        /// Exports the search configuration owned at site-collection level. The ClientResult holds
        /// a value only after ExecuteQuery has run.
        /// </summary>
        private static string GetCurrentSearchConfiguration(ClientContext context)
        {
            var searchConfigurationPortability = new SearchConfigurationPortability(context);
            var searchObjectOwner = new SearchObjectOwner(context, SearchObjectLevel.SPSite);
            ClientResult<string> configuration = searchConfigurationPortability.ExportSearchConfiguration(searchObjectOwner);
            context.ExecuteQuery();

            return configuration.Value;
        }

        /// <summary>
        /// Imports the full exported document, now containing the inserted fragment, at the same
        /// site-collection level it was exported from.
        /// </summary>
        private static void UpdateSearchConfiguration(ClientContext context, string newConfiguration)
        {
            var searchConfigurationPortability = new SearchConfigurationPortability(context);
            var searchObjectOwner = new SearchObjectOwner(context, SearchObjectLevel.SPSite);
            searchConfigurationPortability.ImportSearchConfiguration(searchObjectOwner, newConfiguration);
            context.ExecuteQuery();

            SmartPreviewLogger.Info("[ProvisioningHelper][CreateResultType] Smart Previews Result Types created.");
        }


        /// <summary>
        /// Looks up the list by title and creates fullFolderPath under its root folder. A null or
        /// empty path throws ArgumentNullException.
        /// </summary>
        private static Folder CreateFolder(Web web, string listTitle, string fullFolderPath)
        {
            if (string.IsNullOrEmpty(fullFolderPath)) throw new ArgumentNullException("fullFolderPath");

            var list = web.Lists.GetByTitle(listTitle);

            return CreateFolderInternal(web, list.RootFolder, fullFolderPath);
        }

        /// <summary>
        /// Creates one folder per recursion level. For SmartPreview/css it adds SmartPreview under
        /// parentFolder, executes the query, then recurses with css under the new folder. The split
        /// drops empty segments, and the deepest folder is returned.
        /// </summary>
        private static Folder CreateFolderInternal(Web web, Folder parentFolder, string fullFolderPath)
        {
            string[] folderNames = fullFolderPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string folderName = folderNames[0];
            Folder curFolder = parentFolder.Folders.Add(folderName);
            web.Context.Load(curFolder);
            web.Context.ExecuteQuery();
            if (folderNames.Length > 1)
            {
                var leftFolders = string.Join("/", folderNames, 1, folderNames.Length - 1);
                return CreateFolderInternal(web, curFolder, leftFolders);
            }

            return curFolder;
        }

        /// <summary>
        /// Uploads the local file at fileUrl to remoteFileUrl in the list, replacing any existing
        /// file. A file that exists and is not checked out is checked out first. It is then always
        /// checked in as a major version, each step with its own ExecuteQuery.
        /// </summary>
        private static void UploadFilesToLibary(ClientContext clientContext, List list, string fileUrl, string remoteFileUrl)
        {
            FileCreationInformation newFile = new FileCreationInformation
            {
                Content = System.IO.File.ReadAllBytes(fileUrl),
                Url = remoteFileUrl,
                Overwrite = true
            };
            Microsoft.SharePoint.Client.File uploadFile = list.RootFolder.Files.Add(newFile);
            clientContext.Load(uploadFile);
            clientContext.ExecuteQuery();
            if (uploadFile.Exists && uploadFile.CheckOutType == CheckOutType.None)
            {
                uploadFile.CheckOut();
                clientContext.ExecuteQuery();
            }
            uploadFile.CheckIn(String.Empty, CheckinType.MajorCheckIn);
            clientContext.ExecuteQuery();
        }
    }
}
