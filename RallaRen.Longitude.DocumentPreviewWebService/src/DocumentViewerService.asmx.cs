/*
 * Exposes a script-enabled ASMX web service that forwards document preview, thumbnail, review,
 * action tracking and research notebook requests to a preview service client resolved from a Unity
 * container. Each web method that uses the client wraps the call in
 * ExecuteMethodWithErrorHandling. That method catches any exception, tags it with a correlation
 * ID, logs it to the log manager or else to the Windows event log, and returns a ServerResult
 * whose ErrorData reports the failure. Some methods return the whole ServerResult, while others
 * return only ResultData, so their callers see a default value instead of error details. The
 * container is built once per AppDomain, and dependencies are resolved on each construction.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.Xml.Serialization;
using RallaRen.DocumentPreview.Common.WebServices;
using RallaRen.DocumentPreview.WebControls;
using RallaRen.DocumentPreview.WebServices.DTO;
using RallaRen.DocumentPreview.WebServices.DTO.ResearchNotebook;
using System.Web.Script.Services;
using RallaRen.Longitude.DocumentPreviewWebService.Interfaces;
using System.Configuration;
using Microsoft.Practices.Unity.Configuration;
using Unity;
using RallaRen.LongitudePreviewServices.LongitudeServiceClientInterface;
using System.Web.Script.Serialization;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Longitude.Logging;
using RallaRen.Longitude.BrowserFilter;

namespace RallaRen.Longitude.DocumentPreviewWebService
{
    [WebService(Namespace = "http://www.previewvendor.example/Longitude")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [ScriptService]
    public class DocumentViewerService : WebService, IDocumentViewerService, IPreviewAvailabilityProvider
    {
        /// <summary>
        /// One serializer per instance; only IsPreviewEnabled uses it, to build its JSON text by
        /// hand.
        /// </summary>
        JavaScriptSerializer m_JsonSerializer = new JavaScriptSerializer();

        /// <summary>
        /// Placed in every ErrorData built by GetErrorData, next to either a correlation ID or the
        /// exception text.
        /// </summary>
        private const string ExceptionDetailsMessageForClient = "Please consult server logs for exception details.";
        private static readonly IUnityContainer m_UnityContainer;
        readonly ILongitudePreviewServiceClient m_LongitudeServiceClient;
        /// <summary>
        /// Static, so each construction overwrites it and the static ExecuteMethodWithErrorHandling
        /// shares it; while it is null, errors go to the Windows event log instead.
        /// </summary>
        private static ILogManager m_LogManager;
        readonly IConfigurationManager m_ConfigurationManager;

        /// <summary>
        /// Declared inside the class, this delegate hides System.Func&lt;TResult&gt; here, so every
        /// lambda passed to ExecuteMethodWithErrorHandling converts to this type.
        /// </summary>
        private delegate TResult Func<TResult>();

        static DocumentViewerService()
        {
            // Runs once per AppDomain before first use, so all instances share one container built
            // from the "unity" configuration section.
            m_UnityContainer = GetUnityContainer();
        }

        public DocumentViewerService()
        {
            // All three resolutions share one try block, so a failure in one skips the ones after
            // it, which then stay null.
            try
            {
                m_LogManager = m_UnityContainer.Resolve<ILogManager>();
                m_ConfigurationManager = m_UnityContainer.Resolve<IConfigurationManager>();
                m_LongitudeServiceClient = m_UnityContainer.Resolve<ILongitudePreviewServiceClient>();
            } catch (Exception ex)
            {
                // ToLower makes the match case-insensitive; on a match the constructor returns
                // with the unresolved fields left null, and a later call that uses them throws
                // inside ExecuteMethodWithErrorHandling and gets an error result.
                if (HttpContext.Current.Request.Url.AbsoluteUri.ToLower().Contains("diagnose"))
                {
                    //We don't want to catch an exception which occurs while trying to 
                    //diagnose the system if it's caused by the various components not running

                    return;
                }

                // Logging and the browser message below both use this returned exception, so the
                // ID shown to the user matches the logged entry.
                Exception exceptionWithCorrelationId = CorrelatedException.Get(ex);

                // Non-null here only if this construction or an earlier one resolved it;
                // ILogManager is resolved first, so it may be set even when a later resolution
                // failed.
                if (m_LogManager != null)
                {
                    m_LogManager.GetLogger(typeof(DocumentViewerService)).Error("There was an error processing the request", exceptionWithCorrelationId);
                }
                else
                {
                    //Windows Event log
                    var innerExceptionText = exceptionWithCorrelationId.InnerException != null
                                             ? exceptionWithCorrelationId.InnerException.ToString() + Environment.NewLine
                                             : string.Empty;

                    // The event log entry holds the message, then the inner exception text on its
                    // own line if there is one, then the stack trace.
                    CorrelatedException.LogEvent(exceptionWithCorrelationId.Message + Environment.NewLine + innerExceptionText + exceptionWithCorrelationId.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                }

                //Show the correlation ID to the browser
                if (exceptionWithCorrelationId != null && exceptionWithCorrelationId.Data.Contains("CorrelationID"))
                {
                    // Writes the ID as plain text and ends the response, so the requested web
                    // method does not run; without a correlation ID, construction completes
                    // normally with null dependencies.
                    Context.Response.Write(string.Format("Correlation ID: {0}", exceptionWithCorrelationId.Data["CorrelationID"].ToString()));
                    Context.Response.Flush();
                    Context.Response.End();
                }
            }
        }

        #region Public web methods
        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]        
        public string IsPreviewEnabled(string userAgent)
        {
            // Any exception from the browser check, InvalidSupportedViewerException included,
            // comes back as ResultData false with IsSuccess false.
            var result = ExecuteMethodWithErrorHandling(
                            () => { return IsPreviewEnabledInternal(userAgent); } );

            // Serializes to e.g. {"d":true,"success":true}; because the method returns a string,
            // this JSON reaches the client as string content that it must parse itself.
            var obj = new { d = result.ResultData, success = result.ErrorData.IsSuccess };

            return m_JsonSerializer.Serialize(obj);
        }

        [WebMethod]
        public ServerResult<DocumentPackageData> DownloadDocument(string documentUri, string[] requestedProperties, PreviewVersionData existingPreviewVersion)
        {
            // Returns the whole ServerResult, so callers receive both the package data and
            // ErrorData.
            return ExecuteMethodWithErrorHandling(
                            () => { return m_LongitudeServiceClient.DownloadDocument(documentUri, requestedProperties, existingPreviewVersion); } );
        }

        [WebMethod]
        public ServerResult<DocumentPageData> DownloadPage(string documentUri, int luceneDocumentId, int pageNumber, List<string> existingResourceIds)
        {
            return ExecuteMethodWithErrorHandling(
                            () => { return m_LongitudeServiceClient.DownloadPage(documentUri, luceneDocumentId, pageNumber, existingResourceIds); } );
        }

        [WebMethod]
        [XmlInclude(typeof(DownloadActionData))]
        [XmlInclude(typeof(PreviewActionData))]
        [XmlInclude(typeof(EmailActionData))]
        [XmlInclude(typeof(PrintActionData))]
        public ServerResult<string> TrackAction(ActionData action)
        {
            // The explicit <string> is needed because a lambda that only returns null gives the
            // compiler no type to infer; ResultData is always null here, and only ErrorData
            // carries meaning.
            return ExecuteMethodWithErrorHandling<string>(
                            () => { m_LongitudeServiceClient.TrackAction(action); return null; } );
        }

        /// <summary>
        /// This was the method called up until V5.0. Has been kept for backwards
        /// compatibility reasons.
        /// </summary>
        [WebMethod]
        [Obsolete("Only for backwards compatibility. Use the <b>CheckForPreviews</b> method instead")]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public string GetItemsPreviewExist(string[] ItemUrls)
        {
            // Delegates so both names behave the same, including returning null on failure.
            return CheckForPreviews(ItemUrls);
        }

        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public string CheckForPreviews(string[] ItemUrls)
        {
            var result = ExecuteMethodWithErrorHandling(
                           () => { return m_LongitudeServiceClient.GetItemsPreviewExist(ItemUrls); });
            
            // Only ResultData is returned: on failure it is null, and the correlation ID reaches
            // the logs but not the caller.
            return result.ResultData;
        }

        [WebMethod]
        public void QueuedGeneration(string queuedData)
        {
            // The result is discarded, so a failed request is logged while the caller still gets a
            // normal empty response; returning string.Empty only lets T be inferred.
            var result = ExecuteMethodWithErrorHandling(
                () =>
                {
                    m_LongitudeServiceClient.QueuedGeneration( queuedData );
                    return string.Empty;
                } );
        }

        [WebMethod]
        public byte[] GetThumbnail(string documentId, int luceneDocumentId, int pageId, int thumbnailXDimension, int thumbnailYDimension)
        {
            var result = ExecuteMethodWithErrorHandling(
                () =>
                {
                    return m_LongitudeServiceClient.GetThumbnail(documentId, luceneDocumentId, pageId, thumbnailXDimension, thumbnailYDimension);
                } );

            // Null when the client call throws; the error details stay in the logs.
            return result.ResultData;
        }

        [WebMethod]
        public ServerResult<ReviewData> PublishReview(string documentId, PublishReviewData data)
        {
            return ExecuteMethodWithErrorHandling(
                            () => { return m_LongitudeServiceClient.PublishReview(documentId, data); } );
        }

        [WebMethod]
        public ServerResult<List<ReviewData>> GetReviews(string documentId)
        {
            return ExecuteMethodWithErrorHandling(
                            () => { return m_LongitudeServiceClient.GetReviews(documentId); } );
        }

        [WebMethod]
        public ServerResult<List<NotebookPageData>> GetResearchNotebook(string searchTag)
        {
            return ExecuteMethodWithErrorHandling(
                () => { return m_LongitudeServiceClient.GetResearchNotebook(searchTag); });
        }

        [WebMethod]
        public ServerResult<NotebookPageData> AddPageToResearchNotebook(NotebookPageKeyData pageID)
        {
            return ExecuteMethodWithErrorHandling(() =>
                {
                    return m_LongitudeServiceClient.AddPageToResearchNotebook(pageID);
                } );
        }

        [WebMethod]
        public ServerResult<string> AddTagsToResearchNotebook(NotebookPageKeyData pageId, string tagsList)
        {
            return ExecuteMethodWithErrorHandling<string>(() =>
                {
                    m_LongitudeServiceClient.AddTagsToResearchNotebook(pageId, tagsList);
                    return null;
                } );
        }

        [WebMethod]
        public ServerResult<string> GetTagsOfResearchNotebook(NotebookPageKeyData pageId)
        {
            return ExecuteMethodWithErrorHandling<string>(() =>
                {
                    // The tags returned by the client are passed back to the caller.
                    return m_LongitudeServiceClient.GetTagsOfResearchNotebook(pageId);
                } );
        }

        [WebMethod]
        public ServerResult<string> DeletePageFromResearchNotebook(NotebookPageKeyData pageID)
        {
            return ExecuteMethodWithErrorHandling<string>(
                () =>
                {
                    m_LongitudeServiceClient.DeletePageFromResearchNotebook(pageID);
                    return null;
                } );
        }

        [WebMethod]
        public ServerResult<string> ChangePageOrderInResearchNotebook(List<NotebookPageKeyData> pages)
        {
            return ExecuteMethodWithErrorHandling<string>(() =>
                {
                    m_LongitudeServiceClient.ChangePageOrderInResearchNotebook(pages);
                    return null;
                } );
        }

        [WebMethod]
        public ServerResult<string> CleanResearchNotebook()
        {
            return ExecuteMethodWithErrorHandling<string>(() =>
            {                
                m_LongitudeServiceClient.CleanResearchNotebook();
                return null;
            } );
        }

        [WebMethod]
        public ServerResult<string> ExportResearchNotebookToZip(string selectedWorkspaceItems)
        {
            return ExecuteMethodWithErrorHandling(() =>
                {
                    return m_LongitudeServiceClient.ExportResearchNotebookToZip(selectedWorkspaceItems);
                } );
        }

        [WebMethod]
        public ServerResult<string> ExportResearchNotebookToWord(string selectedWorkspaceItems)
        {
            return ExecuteMethodWithErrorHandling(() =>
                {
                    return m_LongitudeServiceClient.ExportResearchNotebookToWord(selectedWorkspaceItems);
                } );
        }

        [WebMethod]
        public ServerResult<string> ExportResearchNotebookToPowerPoint(string selectedWorkspaceItems)
        {
            return ExecuteMethodWithErrorHandling(() =>
                {
                    return m_LongitudeServiceClient.ExportResearchNotebookToPowerPoint(selectedWorkspaceItems);
                } );
        }

        [WebMethod]
        public ServerResult<string> ExportResearchNotebookToExcel(string templateUri, string[] documentProperties, string selectedWorkspaceItems)
        {
            return ExecuteMethodWithErrorHandling(() =>
                {
                    return m_LongitudeServiceClient.ExportResearchNotebookToExcel(templateUri, documentProperties, selectedWorkspaceItems);
                } );
        }

        [WebMethod]
        public ServerResult<byte[]> DownloadFile(string token)
        {
            var result = ExecuteMethodWithErrorHandling(
                () =>
                {
                    return m_LongitudeServiceClient.DownloadFile(token);
                } );

            return result;
        }
        #endregion

        #region Private/Internal methods

        /// <summary>
        /// Runs del and packs the outcome into a ServerResult. On success, ResultData holds del's
        /// return value and ErrorData is new. On any exception, ResultData is default(T) (null,
        /// false or 0) and ErrorData comes from GetErrorData with IsSuccess forced to false, so
        /// callers must inspect ErrorData.
        /// </summary>
        private static ServerResult<T> ExecuteMethodWithErrorHandling<T>(Func<T> del)
        {
            var serverResult = new ServerResult<T>();

            try
            {
                // Set before the call so a successful result never has a null ErrorData, which
                // IsPreviewEnabled reads directly.
                serverResult.ErrorData = new ErrorData();
                serverResult.ResultData = del.Invoke();
            }
            catch (Exception originalEx)
            {
                Exception exceptionWithCorrelationId = CorrelatedException.Get(originalEx);

                serverResult.ErrorData = GetErrorData(exceptionWithCorrelationId);
                serverResult.ErrorData.IsSuccess = false;
                serverResult.ResultData = default(T);

                if (m_LogManager != null)
                {
                    m_LogManager.GetLogger(typeof(DocumentViewerService)).Error("There was an error processing the request", exceptionWithCorrelationId);
                }
                else
                {
                    //Windows Event log
                    var innerExceptionText = exceptionWithCorrelationId.InnerException != null
                                             ? exceptionWithCorrelationId.InnerException.ToString() + Environment.NewLine
                                             : string.Empty;

                    CorrelatedException.LogEvent(exceptionWithCorrelationId.Message + Environment.NewLine + innerExceptionText + exceptionWithCorrelationId.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                }
            }

            return serverResult;
        }

        private static ErrorData GetErrorData(Exception ex)
        {
            // A correlation ID, when present, replaces the exception text in the client-facing
            // data; otherwise the first argument is the full ex.ToString() output, including type,
            // message and stack trace.
            if (ex.Data.Contains("CorrelationID"))
            {
                return new ErrorData(ex.Data["CorrelationID"].ToString(), ExceptionDetailsMessageForClient);
            }

            return new ErrorData(ex.ToString(), ExceptionDetailsMessageForClient);
        }

        internal bool IsPreviewEnabledInternal(string userAgent)
        {
            // A new checker is built on each call from the rules the loader returns.
            var browserChecker = new BrowserChecker(new BrowserRuleLoader(m_ConfigurationManager).LoadRules());
            
            // Invalid is thrown instead of being answered, so IsPreviewEnabled reports success
            // false rather than a plain false.
            if (browserChecker.BrowserSupportForUserAgent(userAgent) == SupportedViewer.Invalid)
            {
                throw new InvalidSupportedViewerException("The supported viewer entered in the UserAgentsList.xml file is invalid.");
            }

            // The user agent is checked a second time; any value other than None, with Invalid
            // already excluded, counts as enabled.
            return browserChecker.BrowserSupportForUserAgent(userAgent) != SupportedViewer.None;
        }

        /// <summary>
        /// Same steps as in DocumentLibraryPluginSettings, so each service type builds its own
        /// container from the same "unity" section.
        /// </summary>
        private static IUnityContainer GetUnityContainer()
        {
            UnityContainer result = new UnityContainer();
            UnityConfigurationSection section = (UnityConfigurationSection)ConfigurationManager.GetSection("unity");
            section.Configure(result);
            return result;
        }

        #endregion


    }
}
