/*
 * Exposes workspace operations (listing, adding, deleting, reordering and tagging objects, and
 * exporting them to Zip, Word, Excel or PowerPoint) as a WCF service. Each method logs its
 * arguments and passes ProxyRouter.SendRequest a call on the routed IWorkspaceService instance,
 * plus an error callback that turns the exception into a response through HandleException. The
 * export methods write the returned bytes straight into the current HTTP response and pick the
 * content type after the call, based on whether the error callback ran. AddWorkspaceObject first
 * wraps snippet HTML in a full page styled with workspace CSS that is read from disk once.
 * ExportToExcel does the most locally: it loads all workspace objects through GetWorkspaceObjects,
 * keeps the selected ones, fetches their document metadata in one batch and only then forwards the
 * enriched objects.
 */
using SmartPreview.Common.Contracts;
using SmartPreview.Common.Entities;
using SmartPreviewAppWeb.Authorization;
using SmartPreviewAppWeb.Caching;
using SmartPreviewAppWeb.Logging;
using SmartPreviewAppWeb.Proxy;
using SmartPreviewAppWeb.Utilities;
using RallaRen.PreviewConsumption.Common;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Threading;
using System.Web;
using System.Web.Caching;
using System.Web.Script.Serialization;

namespace SmartPreviewAppWeb.Services
{
    using SmartPreview.Common;
    using SmartPreviewAppWeb.Managers;
    using System.Collections.Generic;

    /// <summary>
    /// With compatibility mode Allowed, HttpContext.Current is non-null only when the host enables
    /// ASP.NET compatibility, and the CSS loader and every export method here dereference it.
    /// </summary>
    [ErrorBehavior(typeof(GlobalErrorHandler))]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class WorkspaceProxyService : ErrorHandler, IWorkspaceService, IService
    {
        /// <summary>
        /// The factory runs at most once per service instance, even under concurrent first access;
        /// it needs HttpContext.Current at that moment, and if the file read throws, Lazy caches
        /// that exception so every later Value access rethrows it.
        /// </summary>
        private Lazy<string> _workspaceCss = new Lazy<string>(() =>
        {
            var cssFile = HttpContext.Current.Server.MapPath("~/SmartPreview/HTMLViewer/src/css/workspace.css");
            return File.ReadAllText(cssFile);
        }, LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Runs once, before the type is first used, so logging is configured before any service
        /// method logs.
        /// </summary>
        static WorkspaceProxyService()
        {
            SmartPreviewLogger.ConfigureLogger();
        }

        public string Endpoint
        {
            get
            {
                return "WorkspaceService.svc";
            }
        }

        public string GetWorkspaceObjects(string searchTag, string securityContext)
        {
            SmartPreviewLogger.Info("[GetWorkspaceObjects] searchTag: " + searchTag);
            // Same pattern as the other forwarding methods: Utility.NoCache wraps the operation
            // name as the first routing argument, the lambda makes the real call on the routed
            // service and the second lambda converts a failure into the returned string.
            return ProxyRouter.SendRequest<IWorkspaceService>(this, Utility.NoCache("GetWorkspaceObjects"), securityContext, s => s.GetWorkspaceObjects(searchTag, securityContext), e => HandleException(e, "GetWorkspaceObjects"));
        }

        public string AddWorkspaceObject(string date, string type, string value, string securityContext)
        {
            SmartPreviewLogger.Info("[AddWorkspaceObject] value: " + Utility.EscapeString(value));

            // Only a value whose snippetHtml is non-empty is rewritten and reserialized; any other
            // value is forwarded exactly as the client sent it.
            var page = new WorkspacePageValue(value);
            if (!string.IsNullOrEmpty(page.snippetHtml))
            {
                page.snippetHtml = FormatSnippetHtml(_workspaceCss.Value, page.snippetHtml);
                value = page.GetSerializedValue();
            }

            return ProxyRouter.SendRequest<IWorkspaceService>(this, Utility.NoCache("AddWorkspaceObject"), securityContext, s => s.AddWorkspaceObject(date, type, value, securityContext), e => HandleException(e, "AddWorkspaceObject"));
        }

        public string DeleteWorkspaceObjects(string[] objectList, string securityContext)
        {
            SmartPreviewLogger.Info("[DeleteWorkspaceObjects] objects: " + objectList?.ToString());
            return ProxyRouter.SendRequest<IWorkspaceService>(this, Utility.NoCache("DeleteWorkspaceObjects"), securityContext, s => s.DeleteWorkspaceObjects(objectList, securityContext), e => HandleException(e, "DeleteWorkspaceObjects"));
        }

        public void ExportToZip(string selectedWorkspaceItems, string securityContext)
        {
            SmartPreviewLogger.Info("[ExportToZip]");

            // The error lambda assigns hasError through HandleException's out parameter, and the
            // content type below reads it, so it must be set only after SendRequest returns.
            var hasError = false;
            var bytes = ProxyRouter.SendRequest<IWorkspaceService, byte[]>(this, Utility.NoCache("ExportToZip"), securityContext, s => ResponseUtils.AsBytes(s.ExportToZipStream(selectedWorkspaceItems, securityContext)), e => ResponseUtils.AsBytes(HandleException(e, out hasError, "ExportToZip")));
            // On failure the body is the error JSON sent as application/json, but the attachment
            // header still names WorkspaceExport.zip.
            HttpContext.Current.Response.ContentType = hasError ? "application/json" : "application/octet-stream";
            HttpContext.Current.Response.AddHeader("content-disposition", "attachment;filename=WorkspaceExport.zip");
            HttpContext.Current.Response.BinaryWrite(bytes);
        }

        public void ExportToWord(string selectedWorkspaceItems, string securityContext)
        {
            SmartPreviewLogger.Info("[ExportToWord]");

            bool hasError = false;
            var bytes = ProxyRouter.SendRequest<IWorkspaceService, byte[]>(this, Utility.NoCache("ExportToWord"), securityContext, s => ResponseUtils.AsBytes(s.ExportToWordStream(selectedWorkspaceItems, securityContext)), e => ResponseUtils.AsBytes(HandleException(e, out hasError, "ExportToWord")));
            HttpContext.Current.Response.ContentType = hasError ? "application/json" : "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
            HttpContext.Current.Response.AddHeader("content-disposition", "attachment;filename=WorkspaceExport.docx");
            HttpContext.Current.Response.BinaryWrite(bytes);
        }

        public void ExportToExcel(string templateUri, string selectedWorkspaceItems, string securityContext)
        {
            SmartPreviewLogger.Debug("[ExportToExcel] Method called with arguments: templateUri: '{0}', selectedWorkspaceItems: '{1}'.", templateUri, selectedWorkspaceItems);

            var hasError = false;

            // Passes an empty search tag and goes through this class's own proxied call, so the
            // full object list makes an extra round trip before the export itself.
            var objects = GetWorkspaceObjects("", securityContext);
            SmartPreviewLogger.Debug("[ExportToExcel] Workspace objects JSON: '{0}'.", objects);

            var workspaceObjects = new JavaScriptSerializer().Deserialize<WorkspaceObject[]>(objects);
            SmartPreviewLogger.Debug("[ExportToExcel] Deserialized the JSON to {0} objects.", workspaceObjects.Length);

            // Filter only the selected workspace objects for exporting.
            var selectedItems = new HashSet<int> (
                selectedWorkspaceItems
                .Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => Convert.ToInt32(x.Trim())));

            // Given "3, 5,,7" the set above is {3, 5, 7}, because empty entries are dropped and
            // each entry is trimmed; a non-numeric entry makes Convert.ToInt32 throw. The two
            // lists below are filled together, so index i refers to the same object in both, which
            // the metadata loop relies on.
            var orderedDocPaths = new List<string>();
            var filteredWorkspaceObjects = new List<WorkspaceObject>();

            foreach (var obj in workspaceObjects)
            {
                // Kept objects follow the order of the workspace list, not the order of the ids in
                // the selection string.
                if (selectedItems.Contains(Convert.ToInt32(obj.order)))
                {
                    // Cache filtered values.
                    filteredWorkspaceObjects.Add(obj);

                    // Cache path as well for side-by-side metadata membership.
                    var workspaceObject = new WorkspacePageValue(obj.value);
                    orderedDocPaths.Add(workspaceObject.documentPath);
                }
            }

            SetupMode setupMode;
            // The TryParse result is ignored, so a missing or unparseable setting leaves setupMode
            // at the enum member whose value is zero.
            Enum.TryParse(ConfigurationManager.AppSettings["SetupMode"], out setupMode);
            SmartPreviewLogger.Debug("[ExportToExcel] Setup mode: '{0}'.", setupMode);

            // Retrieve document metadata.
            string[] metadataProperties;
            // The property names differ by back end; any other mode asks for an empty property
            // list.
            switch (setupMode)
            {
                case SetupMode.SmartHub:    
                    metadataProperties = new[] { "DisplayAuthor", "Date", "ClickURI" };
                    break;
                
                case SetupMode.Sharepoint:
                    metadataProperties = new[] { "Author", "Write", "OriginalPath" };
                    break;
                
                default:
                    metadataProperties = new string[] { };
                    break;
            }
            
            // Retrieve and set metadata in exportable objects.
            var securityContextObject = new JavaScriptSerializer().Deserialize<SecurityContext>(securityContext);
            // The factory result is cast directly, so an instance that does not implement
            // IMetadataProvider throws InvalidCastException here.
            var metaDataProvider = (IMetadataProvider)AccessCheckerFactory.GetInstance(securityContextObject);
            // Distinct stops a path from being requested twice when several selected snippets come
            // from one document; the result is keyed by path, so each such snippet still finds its
            // entry.
            var documents = metaDataProvider.GetMetadataBatch(orderedDocPaths.Distinct().ToArray(), metadataProperties);
            SmartPreviewLogger.Debug("Retrieved document metadata: {0} entries.", documents.Count);

            var exportableWorkspaceObjects = new List<ExportableWorkspaceObject>();
            // If orders 3 and 7 both point to path P and P is in the result, both exported objects
            // get P's metadata; an object whose path is absent is dropped with a warning, so the
            // export can hold fewer items than were selected.
            for (var i = 0; i < filteredWorkspaceObjects.Count; ++i)
            {
                // Get the order and the metadata in parallel.
                var exportableObject = new ExportableWorkspaceObject(Convert.ToInt32(filteredWorkspaceObjects[i].order));
                var documentPath = orderedDocPaths[i];

                if (documents.ContainsKey(documentPath))
                {
                    foreach (var pair in documents[documentPath])
                    {
                        // Convert.ToString turns a null metadata value into an empty string rather
                        // than failing.
                        exportableObject.MetadataProperties[pair.Key] = Convert.ToString(pair.Value);
                    }
                
                    exportableWorkspaceObjects.Add(exportableObject);
                }
                else
                {
                    SmartPreviewLogger.Warn("[ExportToExcel] Document with path '{0}' was not found and will not be added in the exported file!", documentPath);
                }
            }

            // Call the hybrid exporter function and get the exported stream.
            SmartPreviewLogger.Debug("[ExportToExcel] Calling hybrid service to export {0} workspace objects.", exportableWorkspaceObjects.Count);
            // Unlike the other exports, this sends the prepared objects with their metadata
            // instead of the raw selection string.
            var bytes = ProxyRouter.SendRequest<IWorkspaceService, byte[]>(this, Utility.NoCache("ExportToExcel"), securityContext, s => ResponseUtils.AsBytes(s.ExportToExcelStream(templateUri,
                exportableWorkspaceObjects.ToArray(),
                securityContext)), e => ResponseUtils.AsBytes(HandleException(e, out hasError, "ExportToExcel")));
            
            HttpContext.Current.Response.ContentType = hasError ? "application/json" : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
            HttpContext.Current.Response.AddHeader("content-disposition", "attachment;filename=WorkspaceExport.xlsx");
            HttpContext.Current.Response.BinaryWrite(bytes);
        }

        public void ExportToPowerPoint(string selectedWorkspaceItems, string securityContext)
        {
            SmartPreviewLogger.Info("[ExportToPowerPoint]");

            var hasError = false;
            var bytes = ProxyRouter.SendRequest<IWorkspaceService, byte[]>(this, Utility.NoCache("ExportToPowerPoint"), securityContext, s => ResponseUtils.AsBytes(s.ExportToPowerPointStream(selectedWorkspaceItems, securityContext)), e => ResponseUtils.AsBytes(HandleException(e, out hasError, "ExportToPowerPoint")));
            HttpContext.Current.Response.ContentType = hasError ? "application/json" : "application/vnd.openxmlformats-officedocument.presentationml.presentation";
            HttpContext.Current.Response.AddHeader("content-disposition", "attachment;filename=WorkspaceExport.pptx");
            HttpContext.Current.Response.BinaryWrite(bytes);
        }

        public string UpdateObjectOrder(string[] objectList, string securityContext)
        {
            SmartPreviewLogger.Info("[UpdateObjectOrder] objects " + objectList?.ToString());
            return ProxyRouter.SendRequest<IWorkspaceService>(this, Utility.NoCache("UpdateObjectOrder"), securityContext, s => s.UpdateObjectOrder(objectList, securityContext), e => HandleException(e, "UpdateObjectOrder"));
        }

        public string AddTags(string wsObjectValue, string tagsList, string securityContext)
        {
            SmartPreviewLogger.Info(string.Format("[AddTags] wsObjectValue: {0} tagsList: {1} ", wsObjectValue, tagsList));
            return ProxyRouter.SendRequest<IWorkspaceService>(this, Utility.NoCache("AddTags"), securityContext, s => s.AddTags(wsObjectValue, tagsList, securityContext), e => HandleException(e, "AddTags"));
        }

        public string GetTags(string wsObjectValue, string securityContext)
        {
            SmartPreviewLogger.Info("[GetTags] wsObjectValue " + wsObjectValue);
            return ProxyRouter.SendRequest<IWorkspaceService>(this, Utility.NoCache("GetTags"), securityContext, s => s.GetTags(wsObjectValue, securityContext), e => HandleException(e, "GetTags"));
        }

        public string GetAvailableTags(string securityContext)
        {
            SmartPreviewLogger.Info("[GetAvailableTags]");
            return ProxyRouter.SendRequest<IWorkspaceService>(this, Utility.NoCache("GetAvailableTags"), securityContext, s => s.GetAvailableTags(securityContext), e => HandleException(e, "GetAvailableTags"));
        }

        #region Dummy methods for generation proxy code
        public void Preflight()
        {
        }

        /// <summary>
        /// Calling this or the other Stream methods on this class throws NotSupportedException; the
        /// export methods above call them only on the routed instance s inside SendRequest.
        /// </summary>
        public Stream ExportToWordStream(string selectedWorkspaceItems, string securityContext)
        {
            throw new NotSupportedException();
        }

        public Stream ExportToExcelStream(string templateUri, ExportableWorkspaceObject[] selectedWorkspaceItems, string securityContext)
        {
            throw new NotSupportedException();
        }

        public Stream ExportToPowerPointStream(string selectedWorkspaceItems, string securityContext)
        {
            throw new NotSupportedException();
        }

        public Stream ExportToZipStream(string selectedWorkspaceItems, string securityContext)
        {
            throw new NotSupportedException();
        }
        #endregion

        /// <summary>
        /// The CSS and snippet are passed as format arguments, so braces inside them are not read
        /// as format items; the snippet HTML is inserted into the body without encoding.
        /// </summary>
        private static string FormatSnippetHtml(string styleCss, string snippetContentHtml)
        {
            return string.Format("<!DOCTYPE html><html lang='en'><head><meta charset ='utf-8'><title>Snippet</title><style>{0}</style></head><body>{1}</body></html>",
                styleCss, snippetContentHtml);
        }
    }
}
