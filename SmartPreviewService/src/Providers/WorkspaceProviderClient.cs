using RallaRen.DocumentPreview.WebServices.DTO.ResearchNotebook;
using RallaRen.LongitudePreviewServices.PreviewService;
using RallaRen.PreviewConsumption.Common;
using RallaRen.Library.Entities;
using System.Collections.Generic;
using System.Linq;

namespace SmartPreviewService.Providers
{
    public class WorkspaceProviderClient
    {
        public const string PreviewServiceUrlKey = "PreviewServiceUrl";
        private DocumentViewerServiceImpl _documentServiceImpl;
        private UnityContainerLoader _unityContainer;
        private Dictionary<string, string> _settings = new Dictionary<string, string>();

        /// <summary>
        /// Each client loads its own container and settings, so creating a client is not cheap.
        /// </summary>
        public WorkspaceProviderClient()
        {
            _unityContainer = new UnityContainerLoader();
            _unityContainer.LoadContainer("Repositories." + _unityContainer.ConfigurationSettings.GetStorageType());

            _documentServiceImpl = new DocumentViewerServiceImpl(_unityContainer);
            LoadSettings();
        }

        /// <summary>
        /// Gets the specified setting.
        /// </summary>
        /// <param name="settingName">Name of the setting.</param>
        /// <returns>The setting value, or null if it is not defined.</returns>
        public string GetSetting(string settingName)
        {
            if (_settings.ContainsKey(settingName))
            {
                return _settings[settingName];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Loads the settings.
        /// </summary>
        private void LoadSettings()
        {
            // The indexer adds or overwrites the key, so calling this again is harmless.
            _settings[PreviewServiceUrlKey] = SmartPreview.Common.Utils.Util.GetConfiguration(SmartPreview.Common.Utils.ConfigInfo.SearchPreviewServiceUrl);
        }


        /// <summary>
        /// Return the workspace objects (Research Notebook Pages from the DB).
        /// </summary>
        /// <param name="searchTag">Search tag to select a subset of the Research Notesbook items.</param>
        /// <returns>The sequence of workspace objects.</returns>
        public List<NotebookPageData> GetResearchNotebook(string searchTag)
        {
            return _documentServiceImpl.GetResearchNotebook(searchTag);
        }

        /// <summary>
        /// Add a page to the Research Notebook corresponding to the specified key.
        /// </summary>
        /// <param name="pageID">ID of a previously successfully downloaded page.</param>
        /// <returns>The added item.</returns>
        public NotebookPageData AddPageToResearchNotebook(NotebookPageKeyData pageID)
        {
            return _documentServiceImpl.AddPageToResearchNotebook(pageID);
        }

        /// <summary>
        /// Add a snippet of the page to the Research Notebook corresponding to the specified page key and snippet's HTML representation.
        /// </summary>
        /// <param name="pageID">ID of a previously successfully downloaded page.</param>
        /// <param name="snippetHtml">HTML representation of the snippet to be added.</param>
        /// <returns>The added item.</returns>
        public NotebookPageData AddSnippetToResearchNotebook(NotebookPageKeyData pageID, string snippetHtml)
        {
            // The snippet call is the only one here that needs the preview service URL.
            return _documentServiceImpl.AddSnippetToResearchNotebook(pageID, snippetHtml, GetSetting(PreviewServiceUrlKey));
        }

        /// <summary>
        /// Cleans the research notebook.
        /// </summary>
        public void CleanResearchNotebook()
        {
            _documentServiceImpl.CleanResearchNotebook();
        }

        /// <summary>
        /// Execute a job to export Research Notebook content into Excel file.
        /// </summary>
        /// <param name="templateUri">The URI for Excel template. Given a name of file belonging to system folder, replaces the default template name. Otherwise (given a unc path), takes priority over the system settings.</param>
        /// <param name="applicationProxyName">Name of the application proxy (required in SharePoint hosting context only).</param>
        /// <param name="selectedWorkspaceItems">A list of items to be exported. Duplicate and null values are ignored. This parameter is optional and should be used only when needed.</param>
        /// <returns>
        /// An URI to locate result of export.
        /// </returns>
        public string ExportResearchNotebookToExcel(string templateUri, string applicationProxyName, ExcelExportableWorkspaceObject[] selectedWorkspaceItems)
        {
            return _documentServiceImpl.ExportResearchNotebookToExcel(templateUri, applicationProxyName, selectedWorkspaceItems);
        }

        /// <summary>
        /// Execute a job to export Research Notebook content into PowerPoint folder.
        /// </summary>
        /// <param name="selectedWorkspaceItems">A list of items to be exported. Duplicate and null values are ignored. This parameter is optional and should be used only when needed.</param>
        /// <returns>
        /// An URI to locate result of export.
        /// </returns>
        public string ExportResearchNotebookToPowerPoint(string selectedWorkspaceItems)
        {
            return _documentServiceImpl.ExportResearchNotebookToPowerPoint(selectedWorkspaceItems);
        }

        /// <summary>
        /// Execute a job to export Research Notebook content into a Word alterntive text file.
        /// </summary>
        /// <param name="selectedWorkspaceItems">A list of items to be exported. Duplicate and null values are ignored. This parameter is optional and should be used only when needed.</param>
        /// <returns>
        /// An URI to locate result of export.
        /// </returns>
        public string ExportResearchNotebookToWord(string selectedWorkspaceItems)
        {
            return _documentServiceImpl.ExportResearchNotebookToWord(selectedWorkspaceItems);
        }

        /// <summary>
        /// Returns a token that DownloadFile accepts, like the other export calls.
        /// </summary>
        public string ExportResearchNotebookToZip(string selectedWorkspaceItems)
        {
            return _documentServiceImpl.ExportResearchNotebookToZip(selectedWorkspaceItems);
        }

        /// <summary>
        /// Change the order of pages in the research notebook.
        /// </summary>
        /// <param name="pageKeys">The pages identified by document id, page number, and snippet flag.</param>
        public void ChangePageOrderInResearchNotebook(List<NotebookPageKeyData> pageKeys)
        {
           _documentServiceImpl.ChangePageOrderInResearchNotebook(pageKeys);
        }

        /// <summary>
        /// Deletes the page from research notebook.
        /// </summary>
        /// <param name="pageID">The item id.</param>
        public void DeletePageFromResearchNotebook(NotebookPageKeyData pageID)
        {
            _documentServiceImpl.DeletePageFromResearchNotebook(pageID);
        }

        /// <summary>
        /// Downloads the file for the specified job ID.
        /// </summary>
        /// <param name="token">The token (job ID).</param>
        /// <returns>The downloaded file bytes.</returns>
        public byte[] DownloadFile(string token)
        {
            return _documentServiceImpl.DownloadFile(token);
        }

        /// <summary>
        /// Adds the tag for the specified research notebook item.
        /// </summary>
        /// <param name="pageID">The research notebook item.</param>
        /// <param name="tagsList">The tags list (comma separated tags).</param>
        public void AddTagsToResearchNotebook(NotebookPageKeyData pageID, string tagsList)
        {
            _documentServiceImpl.AddTagsToResearchNotebook(pageID, tagsList);
        }
        /// <summary>
        /// Gets the tags for the specified research notebook item.
        /// </summary>
        /// <param name="pageID">The research notebook item id.</param>
        /// <returns>The tags list (comma separated tags).</returns>
        public string GetTagsOfResearchNotebook(NotebookPageKeyData pageID)
        {
            return _documentServiceImpl.GetTagsOfResearchNotebook(pageID);
        }

        /// <summary>
        /// Gets all the available tags (all the research notebook tags which have references above 0).
        /// </summary>
        /// <returns>The available tags.</returns>
        public IEnumerable<WorkspaceTagInfo> GetAvailableTags()
        {
            // The mapping uses ToList, so the tags are copied into a list before returning rather
            // than evaluated lazily.
            return _documentServiceImpl.GetAvailableTags()
                .Select(x => new WorkspaceTagInfo() {tag = x.Tag, refCount = x.RefCount}).ToList();
        }
    }
}
