using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RallaRen.DocumentPreview.WebServices.DTO.ResearchNotebook;
using RallaRen.Library.Entities;
using RallaRen.PreviewConsumption.Common;

namespace SmartPreviewService.Providers
{
    public class WorkspaceProvider : IWorkspaceProvider
    {
        #region Public Methods

        /// <summary>
        /// Each call builds a new client, which loads its own Unity container and settings.
        /// </summary>
        public  IWorkspace GetWorkspace()
        {
            return new Workspace()
            {
                WorkspaceProviderClient = new WorkspaceProviderClient()
            };
        }

        #endregion
    }

    public class Workspace : IWorkspace
    {
        #region Fields

        /// <summary>
        /// Delay between polls of DownloadFile while an export is pending.
        /// </summary>
        private const int DownloadTimeout = 500; // [mS]

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the workspace provider client.
        /// </summary>
        /// <value>
        /// The workspace provider client.
        /// </value>
        public WorkspaceProviderClient WorkspaceProviderClient { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Return the workspace objects.
        /// </summary>
        /// <param name="searchTag">Search tag to select a subset of the workspace objects. Optional.</param>
        /// <returns>The sequence of workspace objects.</returns>
        public IEnumerable<WorkspaceObject> GetWorkspaceObjects(string searchTag)
        {
            if (WorkspaceProviderClient == null)
            {
                throw new ApplicationException("WorkspaceServiceClient is null.");
            }

            var notebookPages = WorkspaceProviderClient.GetResearchNotebook(searchTag);

            // Each notebook item is paired with its serialized page value, then mapped to a
            // WorkspaceObject.
            return notebookPages.Select(item => new
            {
                item,
                wpv = new WorkspacePageValue(item.ID.DocumentUri,
                                             item.ID.LuceneDocumentId.ToString(
                                                 System.Globalization.CultureInfo.InvariantCulture),
                                             item.ID.DocumentTitle,
                                             item.ID.PageNumber.ToString(
                                                 System.Globalization.CultureInfo.InvariantCulture),
                                             item.ID.SnippetDocumentId.ToString(),
                                             item.SnippetDocumentUri,
                                             null)
            }).Select(a =>
            {
                WorkspaceObject wo = new WorkspaceObject();
                // Converted to UTC with a fixed format so dates compare the same on every server.
                // For example, 5 March 2021 14:07:09 UTC becomes "2021/03/05 14:07:09".
                wo.date = a.item.Created.ToUniversalTime().ToString("yyyy/MM/dd HH:mm:ss");
                // Every item is reported as a Page, snippets included.
                wo.type = ItemType.Page.ToString();
                wo.value = a.wpv.GetSerializedValue();
                wo.order = a.item.Order.ToString();
                return wo;
            }).ToList();
        }

        /// <summary>
        /// Delete the list of the objects from workspace.
        /// </summary>
        /// <param name="objectList">The list of workspace objects to be deleted.</param>
        /// <returns>The number of deleted objects.</returns>
        public int DeleteWorkspaceObjects(IEnumerable<WorkspaceObject> objectList)
        {
            if (WorkspaceProviderClient == null)
            {
                throw new ApplicationException("WorkspaceServiceClient is null.");
            }

            // Counts calls made, not rows the service confirms as deleted.
            int nObjects = 0;

            foreach (WorkspaceObject workspaceObject in objectList)
            {
                NotebookPageKeyData tempKey = new NotebookPageKeyData();
                WorkspacePageValue wpv = new WorkspacePageValue(workspaceObject.value);
                tempKey.DocumentUri = wpv.documentPath;
                // Int32.Parse throws on a malformed or null value, which stops the loop part way
                // through, leaving earlier deletes done.
                tempKey.LuceneDocumentId = Int32.Parse(wpv.docIndex);
                tempKey.DocumentTitle = wpv.title;
                tempKey.PageNumber = Int32.Parse(wpv.pageNumber);
                tempKey.SnippetDocumentId = Int32.Parse(wpv.snippetDocumentId);
                WorkspaceProviderClient.DeletePageFromResearchNotebook(tempKey);
                nObjects++;
            }

            return nObjects;
        }

        /// <summary>
        /// Waits until the exported file is available and downloads it.
        /// </summary>
        /// <param name="procToken">The processing token ID.</param>
        /// <param name="result">The result of excel file creation.</param>
        /// <returns>The exported file.</returns>
        private byte[] DownloadFileFromClient(string procToken, byte[] result)
        {
            // Polls with no upper limit: if the export never produces a file, this loop never
            // ends.
            while (result == null)
            {
                Thread.Sleep(DownloadTimeout);
                result = WorkspaceProviderClient.DownloadFile(procToken);
            }
            return result;
        }

        /// <summary>
        /// Export the workspace objects to Excel spredsheet.
        /// </summary>
        /// <param name="templateUri">The template excel file's unc path. Optional.</param>
        /// <param name="selectedWorkspaceItems">The sequence of objects to be exported.</param>
        /// <returns>The exported Excel file.</returns>
        public byte[] ExportToExcel(string templateUri, ExcelExportableWorkspaceObject[] selectedWorkspaceItems)
        {
            if (WorkspaceProviderClient == null)
            {
                throw new ApplicationException("WorkspaceServiceClient is null.");
            }

            string procToken = WorkspaceProviderClient.ExportResearchNotebookToExcel(templateUri, null, selectedWorkspaceItems);
            // Tries once straight away so a file that is ready already skips the first sleep.
            byte[] result = WorkspaceProviderClient.DownloadFile(procToken);

            result = DownloadFileFromClient(procToken, result);

            return result;
        }

        /// <summary>
        /// Export the workspace objects to PowerPoint file.
        /// </summary>
        /// <returns>The PowerPoint file.</returns>
        public byte[] ExportToPowerPoint(string selectedWorkspaceItems)
        {
            if (WorkspaceProviderClient == null)
            {
                throw new ApplicationException("LongitudeServiceClient is null.");
            }

            string procToken = WorkspaceProviderClient.ExportResearchNotebookToPowerPoint(selectedWorkspaceItems);
            byte[] result = WorkspaceProviderClient.DownloadFile(procToken);

            result = DownloadFileFromClient(procToken, result);

            return result;
        }

        /// <summary>
        /// Exports to Word document.
        /// </summary>
        /// <returns>The exported file.</returns>
        /// <exception cref="System.ApplicationException">LongitudeServiceClient is null.</exception>
        public byte[] ExportToWord(string selectedWorkspaceItems)
        {
            if (WorkspaceProviderClient == null)
            {
                throw new ApplicationException("LongitudeServiceClient is null.");
            }

            string procToken = WorkspaceProviderClient.ExportResearchNotebookToWord(selectedWorkspaceItems);
            byte[] result = WorkspaceProviderClient.DownloadFile(procToken);

            result = DownloadFileFromClient(procToken, result);

            return result;
        }

        /// <summary>
        /// Exports to ZIP archive.
        /// </summary>
        /// <returns>The exported file.</returns>
        /// <exception cref="ApplicationException">LongitudeServiceClient is null.</exception>
        public byte[] ExportToZip(string selectedWorkspaceItems)
        {
            if (WorkspaceProviderClient == null)
            {
                throw new ApplicationException("LongitudeServiceClient is null.");
            }

            string procToken = WorkspaceProviderClient.ExportResearchNotebookToZip(selectedWorkspaceItems);
            byte[] result = WorkspaceProviderClient.DownloadFile(procToken);

            result = DownloadFileFromClient(procToken, result);

            return result;
        }

        /// <summary>
        /// Add list of objects to workspace.
        /// </summary>
        /// <param name="wsObj">The workspace object.</param>
        /// <returns>True if the operation is successful.</returns>
        public bool AddWorkspaceObject(WorkspaceObject wsObj)
        {
            if (WorkspaceProviderClient == null)
            {
                throw new ApplicationException("WorkspaceServiceClient is null.");
            }

            NotebookPageKeyData pageId = new NotebookPageKeyData();
            WorkspacePageValue wpv = new WorkspacePageValue(wsObj.value);

            pageId.DocumentUri = wpv.documentPath;
            pageId.LuceneDocumentId = Int32.Parse(wpv.docIndex);
            pageId.DocumentTitle = wpv.title;
            pageId.PageNumber = Int32.Parse(wpv.pageNumber);

            NotebookPageData resultantPage = null;
            if (String.IsNullOrEmpty(wpv.snippetHtml))
            {
                resultantPage = WorkspaceProviderClient.AddPageToResearchNotebook(pageId);
                // A page with no snippet is stored with SnippetDocumentId -1 and no snippet URI,
                // and this is the value later parsed back into keys.
                wpv.snippetDocumentId = "-1";
                wpv.snippetDocumentUri = null;
            }
            else
            {
                resultantPage = WorkspaceProviderClient.AddSnippetToResearchNotebook(pageId, wpv.snippetHtml);
                // Reads resultantPage.ID without a null check, so a null reply from the snippet
                // call throws here.
                wpv.snippetDocumentId = resultantPage.ID.SnippetDocumentId.ToString();
                wpv.snippetDocumentUri = resultantPage.SnippetDocumentUri;
            }
            // wsObj.value is updated only on success, so on false the caller keeps its original
            // value.
            if (resultantPage != null && resultantPage.ID.PageNumber != -1034)
            {
                // -1034 is special code returned from longitude web service indicating the document has restricted access
                // and cannot be exported to powerpoint
                wsObj.value = wpv.GetSerializedValue();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Updates the order of the objects in the research notebook.
        /// </summary>
        /// <param name="objectList">The workspace objects.</param>
        /// <returns>True if successful.</returns>
        public bool UpdateObjectOrder(IEnumerable<WorkspaceObject> objectList)
        {
            if (WorkspaceProviderClient == null)
            {
                throw new ApplicationException("WorkspaceServiceClient is null.");
            }

            // The keys keep the order in which objectList is enumerated, and that order is what
            // gets sent to the service.
            List<NotebookPageKeyData> pageKeys = new List<NotebookPageKeyData>();
            foreach (WorkspaceObject workspaceObject in objectList)
            {
                NotebookPageKeyData notePageKey = new NotebookPageKeyData();
                WorkspacePageValue wpv = new WorkspacePageValue(workspaceObject.value);
                notePageKey.DocumentUri = wpv.documentPath;
                notePageKey.LuceneDocumentId = Int32.Parse(wpv.docIndex);
                notePageKey.DocumentTitle = wpv.title;
                notePageKey.PageNumber = Int32.Parse(wpv.pageNumber);
                notePageKey.SnippetDocumentId = Int32.Parse(wpv.snippetDocumentId);
                pageKeys.Add(notePageKey);
            }

            WorkspaceProviderClient.ChangePageOrderInResearchNotebook(pageKeys);

            // Returns true whenever the service call does not throw.
            return true;
        }

        /// <summary>
        /// Adds the tags for the specified workspace object.
        /// </summary>
        /// <param name="workspaceObject">The workspace object.</param>
        /// <param name="tagsList">the comma separated tag list.</param>
        /// <returns>True if operation is successful</returns>
        /// <exception cref="ApplicationException">WorkspaceServiceClient is null.</exception>
        public bool AddTags(WorkspaceObject workspaceObject, string tagsList)
        {
            if (WorkspaceProviderClient == null)
            {
                throw new ApplicationException("WorkspaceServiceClient is null.");
            }

            NotebookPageKeyData notePageKey = new NotebookPageKeyData();
            WorkspacePageValue wpv = new WorkspacePageValue(workspaceObject.value);
            notePageKey.DocumentUri = wpv.documentPath;
            notePageKey.LuceneDocumentId = Int32.Parse(wpv.docIndex);
            notePageKey.DocumentTitle = wpv.title;
            notePageKey.PageNumber = Int32.Parse(wpv.pageNumber);
            notePageKey.SnippetDocumentId = Int32.Parse(wpv.snippetDocumentId);

            WorkspaceProviderClient.AddTagsToResearchNotebook(notePageKey, tagsList);

            return true;
        }

        /// <summary>
        /// Gets the tags for the specified research notebook item.
        /// </summary>
        /// <param name="workspaceObject">The workspace object.</param>
        /// <returns>the comma separated tag list.</returns>
        /// <exception cref="ApplicationException">WorkspaceServiceClient is null.</exception>
        public string GetTags(WorkspaceObject workspaceObject)
        {
            if (WorkspaceProviderClient == null)
            {
                throw new ApplicationException("WorkspaceServiceClient is null.");
            }

            NotebookPageKeyData notePageKey = new NotebookPageKeyData();
            WorkspacePageValue wpv = new WorkspacePageValue(workspaceObject.value);
            notePageKey.DocumentUri = wpv.documentPath;
            notePageKey.LuceneDocumentId = Int32.Parse(wpv.docIndex);
            notePageKey.DocumentTitle = wpv.title;
            notePageKey.PageNumber = Int32.Parse(wpv.pageNumber);
            notePageKey.SnippetDocumentId = Int32.Parse(wpv.snippetDocumentId);

            return WorkspaceProviderClient.GetTagsOfResearchNotebook(notePageKey);
        }

        /// <summary>
        /// Gets all the available tags (all the research notebook tags which have references above 0).
        /// </summary>
        /// <returns>The available tags.</returns>
        public IEnumerable<WorkspaceTagInfo> GetAvailableTags()
        {
            // Unlike the other members, there is no null check on the client here, so a null
            // client gives a NullReferenceException.
            return WorkspaceProviderClient.GetAvailableTags();
        }

        #endregion

        #region Nested Types

        private enum ItemType
        {
            /// <summary>
            /// Its name, not its number, is written into WorkspaceObject.type.
            /// </summary>
            Page = 1

        }

        #endregion
    }
}
