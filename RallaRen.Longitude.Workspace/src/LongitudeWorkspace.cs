/*
 * Implements the workspace interface on top of a preview service client. Each method rebuilds a
 * notebook page key from a workspace object's serialized page value and forwards it to that
 * client. Reads turn notebook entries back into workspace objects with UTC dates and re-serialized
 * values. Each export starts a job that returns a token, then polls DownloadFile until the bytes
 * arrive. The client must be assigned before any public method runs, and it is the only state
 * shared besides the polling delay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

using RallaRen.Longitude.Logging;
using RallaRen.DocumentPreview.WebServices.DTO.ResearchNotebook;
using RallaRen.LongitudePreviewServices.LongitudeServiceClientInterface;
using RallaRen.PreviewConsumption.Common;
using RallaRen.Library.Entities;

namespace RallaRen.Longitude
{
    public class LongitudeWorkspace : IWorkspace
    {
        /// <summary>
        /// Milliseconds slept between DownloadFile polls in DownloadFileFromClient, so a finished
        /// export is picked up at most about 500 ms after it becomes available, plus the call time.
        /// </summary>
        int DownloadTimeout = 500;
        
        /// <summary>
        /// Its only member's name, "Page", is written into WorkspaceObject.type for every item
        /// GetWorkspaceObjects returns.
        /// </summary>
        enum ItemType
        {
            Page = 1
        }

        private ILongitudePreviewServiceClient longitudePreviewServiceClient;
        /// <summary>
        /// Every public method checks this for null first and throws ApplicationException if it is
        /// unset; LongitudeWorkspaceProvider assigns it when it creates the workspace.
        /// </summary>
        public ILongitudePreviewServiceClient LongitudeServiceClient
        {
            get { return longitudePreviewServiceClient;  }
            set { longitudePreviewServiceClient = value; }
        }

        /// <summary>
        /// The value's docIndex and pageNumber must parse as Int32, or Int32.Parse throws before
        /// the service is called; this parse is repeated in every method that builds a page key.
        /// </summary>
        public bool AddWorkspaceObject(WorkspaceObject wsObj)
        {
            if (this.LongitudeServiceClient == null)
            {
                throw new ApplicationException("LongitudeServiceClient is null.");
            }

            NotebookPageKeyData pageKey = new NotebookPageKeyData();
            WorkspacePageValue wpv = new WorkspacePageValue(wsObj.value);
            pageKey.DocumentUri = wpv.documentPath;
            pageKey.LuceneDocumentId = Int32.Parse(wpv.docIndex);
            pageKey.DocumentTitle = wpv.title;
            pageKey.PageNumber = Int32.Parse(wpv.pageNumber);

            NotebookPageData pageData;
            // With no snippet HTML the whole page is added; the snippet id becomes "-1" and the
            // URI null, the same marker the other methods turn back into SnippetDocumentId -1.
            if (string.IsNullOrEmpty(wpv.snippetHtml))
            {
                pageData = LongitudeServiceClient.AddPageToResearchNotebook(pageKey);

                wpv.snippetDocumentId = "-1";
                wpv.snippetDocumentUri = null;
            }
            else
            {
                // With snippet HTML the snippet document id and URI come from the service's reply,
                // so the serialized value can later address that exact snippet.
                pageData = LongitudeServiceClient.AddSnippetToResearchNotebook(pageKey, wpv.snippetHtml, "http://localhost:1238/previewgeneratorservice");

                wpv.snippetDocumentId = pageData.ID.SnippetDocumentId.ToString();
                wpv.snippetDocumentUri = pageData.SnippetDocumentUri;
            }
            
            // wsObj.value is only rewritten on success; a null reply or a returned page number of
            // -1034 leaves the caller's object unchanged and yields false.
            if (pageData != null && pageData.ID.PageNumber != -1034)
            {
                wsObj.value = wpv.GetSerializedValue();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// ToList runs the service query and the mapping immediately, so errors surface here rather
        /// than when the caller enumerates. Numbers are formatted with the invariant culture. The
        /// date uses a 24-hour pattern, but its "/" and ":" are the current culture's separators,
        /// since no culture is passed.
        /// </summary>
        public IEnumerable<WorkspaceObject> GetWorkspaceObjects(string searchTerm)
        {
            if (this.LongitudeServiceClient == null)
            {
                throw new ApplicationException("LongitudeServiceClient is null.");
            }

            // map notebook page data to workspaceObjects
            return LongitudeServiceClient.GetResearchNotebook(searchTerm)
                .Select(item => new { item, wpv = new WorkspacePageValue(item.ID.DocumentUri, item.ID.LuceneDocumentId.ToString(CultureInfo.InvariantCulture),
                            item.ID.DocumentTitle, item.ID.PageNumber.ToString(CultureInfo.InvariantCulture), item.ID.SnippetDocumentId.ToString(), item.SnippetDocumentUri, null) })
                .Select(n => new WorkspaceObject
                {
                    // WorkspaceObject.date is always expected to be in UTC.
                    date = n.item.Created.ToUniversalTime().ToString("yyyy/MM/dd HH:mm:ss"),
                    type = ItemType.Page.ToString(),
                    value = n.wpv.GetSerializedValue(),
                    order = n.item.Order.ToString()
                })
                .ToList();
        }

        /// <summary>
        /// Returns the number of delete calls made, not a count confirmed by the service; an empty
        /// list returns 0. An exception partway through stops the loop, and earlier deletions stay
        /// done.
        /// </summary>
        public int DeleteWorkspaceObjects(IEnumerable<WorkspaceObject> objectList)
        {
            if (this.LongitudeServiceClient == null)
            {
                throw new ApplicationException("LongitudeServiceClient is null.");
            }

            int objectsDeleted = 0;

            foreach (WorkspaceObject wsObj in objectList)
            {
                NotebookPageKeyData pageKey = new NotebookPageKeyData();
                WorkspacePageValue wpv = new WorkspacePageValue(wsObj.value);
                pageKey.DocumentUri = wpv.documentPath;
                pageKey.LuceneDocumentId = Int32.Parse(wpv.docIndex);
                pageKey.DocumentTitle = wpv.title;
                pageKey.PageNumber = Int32.Parse(wpv.pageNumber);
                // A null or empty snippet id maps to -1, matching what AddWorkspaceObject stores
                // for whole-page entries.
                pageKey.SnippetDocumentId = string.IsNullOrEmpty(wpv.snippetDocumentId) ? -1
                    : Int32.Parse(wpv.snippetDocumentId);

                LongitudeServiceClient.DeletePageFromResearchNotebook(pageKey);

                objectsDeleted++;
            }

            return objectsDeleted;
        }
        /// <summary>
        /// Returns at once without sleeping if result is already non-null; otherwise it sleeps and
        /// polls until a non-null array comes back, with no limit on attempts, blocking the calling
        /// thread the whole time.
        /// </summary>
        private byte[] DownloadFileFromClient(string procToken, byte[] result)
        {
            while ( result == null )
            {
                Thread.Sleep(DownloadTimeout);
                //wait for the process to finish running.
                result = LongitudeServiceClient.DownloadFile(procToken);
            }
            return  result;
        }

        /// <summary>
        /// Selected items are sent as their indexes joined by commas; for example, indexes 3, 7 and
        /// 12 become "3,7,12". An empty array yields an empty string.
        /// </summary>
        public byte[] ExportToExcel(string templateUri, ExcelExportableWorkspaceObject[] selectedWorkspaceItems)
        {
            if (this.LongitudeServiceClient == null)
            {
                throw new ApplicationException("LongitudeServiceClient is null.");
            }

            string selectedItems = string.Join(",", selectedWorkspaceItems.Select(x=>x.WorkspaceObjectIndex.ToString()).ToArray());
            // Field names passed to the service so they are left out of the Excel export.
            string[] toBeExcluded = new string[]
            {
                "Author",
                "Write",
                "PublicUrl"
            };

            string procToken = LongitudeServiceClient.ExportResearchNotebookToExcel(templateUri, toBeExcluded, selectedItems);

            // One download attempt is made before polling, so a job that is already finished
            // returns without any sleep.
            byte[] result = LongitudeServiceClient.DownloadFile(procToken);
            result = DownloadFileFromClient(procToken, result);
            return result;
        }

        /// <summary>
        /// Unlike ExportToExcel, the selection string is passed to the service exactly as the
        /// caller supplied it.
        /// </summary>
        public byte[] ExportToPowerPoint(string selectedWorkspaceItems)
        {
            if (this.LongitudeServiceClient == null)
            {
                throw new ApplicationException("LongitudeServiceClient is null.");
            }

            string procToken = LongitudeServiceClient.ExportResearchNotebookToPowerPoint(selectedWorkspaceItems);

            byte[] result = LongitudeServiceClient.DownloadFile(procToken);
            result = DownloadFileFromClient(procToken, result);

            return result;
        }

        /// <summary>
        /// Same start-then-poll flow as the other exports, using the Word export call.
        /// </summary>
        public byte[] ExportToWord(string selectedWorkspaceItems)
        {
            if (this.LongitudeServiceClient == null)
            {
                throw new ApplicationException("LongitudeServiceClient is null.");
            }

            string procToken = LongitudeServiceClient.ExportResearchNotebookToWord(selectedWorkspaceItems);

            byte[] result = LongitudeServiceClient.DownloadFile(procToken);
            result = DownloadFileFromClient(procToken, result);

            return result;
        }

        /// <summary>
        /// Same start-then-poll flow, using the zip export call.
        /// </summary>
        public byte[] ExportToZip(string selectedWorkspaceItems)
        {
            if (this.LongitudeServiceClient == null)
            {
                throw new ApplicationException("LongitudeServiceClient is null.");
            }

            string procToken = LongitudeServiceClient.ExportResearchNotebookToZip(selectedWorkspaceItems);
            
            byte[] result = LongitudeServiceClient.DownloadFile(procToken);
            result = DownloadFileFromClient(procToken, result);

            return result;
        }

        /// <summary>
        /// Keys are sent in the order objectList enumerates, so that order is what the service
        /// receives as the new page order. The method returns true unless a parse or the service
        /// call throws.
        /// </summary>
        public bool UpdateObjectOrder(IEnumerable<WorkspaceObject> objectList)
        {
            if (this.LongitudeServiceClient == null)
            {
                throw new ApplicationException("LongitudeServiceClient is null.");
            }

            List<RallaRen.DocumentPreview.WebServices.DTO.ResearchNotebook.NotebookPageKeyData> pageKeyDataList =
                new List<RallaRen.DocumentPreview.WebServices.DTO.ResearchNotebook.NotebookPageKeyData>();
            foreach (WorkspaceObject wsObj in objectList)
            {
                NotebookPageKeyData pageKey = new NotebookPageKeyData();
                WorkspacePageValue wpv = new WorkspacePageValue(wsObj.value);
                pageKey.DocumentUri = wpv.documentPath;
                pageKey.LuceneDocumentId = Int32.Parse(wpv.docIndex);
                pageKey.DocumentTitle = wpv.title;
                pageKey.PageNumber = Int32.Parse(wpv.pageNumber);
                pageKey.SnippetDocumentId = string.IsNullOrEmpty(wpv.snippetDocumentId) ? -1
                    : Int32.Parse(wpv.snippetDocumentId);

                pageKeyDataList.Add(pageKey);
            }

            // All keys go to the service in a single call, and only after every value has parsed,
            // so a bad entry means nothing is sent.
            LongitudeServiceClient.ChangePageOrderInResearchNotebook(pageKeyDataList);

            return true;
        }

        /// <summary>
        /// tagsList is forwarded to the service unparsed. The method returns true whenever the call
        /// does not throw.
        /// </summary>
        public bool AddTags(WorkspaceObject workspaceObject, string tagsList)
        {
            if (this.LongitudeServiceClient == null)
            {
                throw new ApplicationException("LongitudeServiceClient is null.");
            }

            NotebookPageKeyData pageKey = new NotebookPageKeyData();
            WorkspacePageValue wpv = new WorkspacePageValue(workspaceObject.value);
            pageKey.DocumentUri = wpv.documentPath;
            pageKey.LuceneDocumentId = Int32.Parse(wpv.docIndex);
            pageKey.DocumentTitle = wpv.title;
            pageKey.PageNumber = Int32.Parse(wpv.pageNumber);
            pageKey.SnippetDocumentId = string.IsNullOrEmpty(wpv.snippetDocumentId) ? -1
                : Int32.Parse(wpv.snippetDocumentId);

            LongitudeServiceClient.AddTagsToResearchNotebook(pageKey, tagsList);

            return true;
        }

        /// <summary>
        /// Builds the same page key as AddTags, including the snippet id, so the tags returned
        /// belong to that exact page or snippet.
        /// </summary>
        public string GetTags(WorkspaceObject workspaceObject)
        {
            if (this.LongitudeServiceClient == null)
            {
                throw new ApplicationException("LongitudeServiceClient is null.");
            }

            NotebookPageKeyData pageKey = new NotebookPageKeyData();
            WorkspacePageValue wpv = new WorkspacePageValue(workspaceObject.value);
            pageKey.DocumentUri = wpv.documentPath;
            pageKey.LuceneDocumentId = Int32.Parse(wpv.docIndex);
            pageKey.DocumentTitle = wpv.title;
            pageKey.PageNumber = Int32.Parse(wpv.pageNumber);
            pageKey.SnippetDocumentId = string.IsNullOrEmpty(wpv.snippetDocumentId) ? -1
                : Int32.Parse(wpv.snippetDocumentId);

            return LongitudeServiceClient.GetTagsOfResearchNotebook(pageKey);
        }

        /// <summary>
        /// Copies each tag and its reference count into a WorkspaceTagInfo, and materializes the
        /// list so the service is queried once, now.
        /// </summary>
        public IEnumerable<WorkspaceTagInfo> GetAvailableTags()
        {
            if (this.LongitudeServiceClient == null)
            {
                throw new ApplicationException("LongitudeServiceClient is null.");
            }

            return LongitudeServiceClient.GetAvailableTags()
                                         .Select(x => new WorkspaceTagInfo()
                                         {
                                             tag = x.Tag,
                                             refCount = x.RefCount
                                         })
                                         .ToList();
        }
    }
}
