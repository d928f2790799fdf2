/*
 * Handles the service's preview and workspace calls by passing them to the static
 * PreviewConsumptionManager, or to a PreviewProviderClient for license and status. On the way in
 * it converts JSON string arguments into typed values, and on the way out it serializes results to
 * JSON strings or returns raw bytes. The constructor reads the cloud service address from app
 * settings and derives resourcesUri, which the page, resource and thumbnail methods pass down.
 * Nearly every method runs the same way: deserialize input, log a Getting message, call the back
 * end, log a Ready message, and on failure wrap the exception in PreviewException, log it with a
 * fixed text and rethrow. GetDocumentProfile differs because some of its failures come back as a
 * JSON error string from JSONError.Get instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using RallaRen.LongitudePreviewServices.LongitudeServiceClientInterface.Exceptions;
using RallaRen.PreviewConsumption.Common;
using SmartPreview.Common.Contracts;
using RallaRen.PreviewConsumption.Processing;
using System.Text;
using System.Linq;
using System.ServiceModel;
using System.Configuration;
using SmartPreview.Common.Entities;
using Unity;
using SmartPreviewService.Providers;
using System.Security.Policy;
using RallaRen.Library.Entities;
using SmartPreviewService.Logging;

namespace SmartPreviewService.Managers
{
    /// <summary>
    /// Instance state is limited to serviceAddress and resourcesUri, both fixed in the constructor;
    /// every call otherwise works through static PreviewConsumptionManager methods or a freshly
    /// created PreviewProviderClient.
    /// </summary>
    public class ProcessRequestManager
    {
        private const string PATHPROPERTY = "Path";
        /// <summary>
        /// App settings key whose value is the cloud service base address; the constructor appends
        /// a trailing slash to whatever it reads.
        /// </summary>
        private const string SERVICE_ADDRESS_KEY = "CloudServiceAddress";

        /// <summary>
        /// Fixed texts, one per operation, passed as the first argument to
        /// PreviewLogger.Instance.Error or JSONError.Get along with the exception or its formatted
        /// details.
        /// </summary>
        private const string HIGHLIGHT_ERROR = "An error occured while retrieving the highlight";
        private const string CONVERSION_ERROR = "An error occurred while converting the page";
        private const string PROFILE_ERROR = "An error occurred while retrieving the document information";
        private const string SERIALIZATION_ERROR = "An error occurred while preparing the document information result";
        private const string RESOURCE_ERROR = "An errror occurred while retrieving the resource";
        private const string SERIALIZER_ERROR = "An error occurred while deserializing the JSON";
        private const string STATUS_ERROR = "An error occurred while getting the status";
        private const string HITMAP_ERROR = "An error occurred while getting the hitmap";
        private const string BOOKMARKS_ERROR = "An error occurred while retrieving the bookmarks for the document.";
        /// <summary>
        /// Used only when GetIPreview throws PreviewGenerationServiceNotAvailableException in
        /// GetDocumentProfile; every other profile failure is logged with PROFILE_ERROR.
        /// </summary>
        private const string NOT_AVAILABLE_ERROR = "This action cannot be completed. Timeout exception.";

        /// <summary>
        /// Texts for the workspace methods; WORKSPACE_EXPORT is shared by all four exports because
        /// they all run through Export.
        /// </summary>
        private const string WORKSPACE_GET = "An error occurred while getting the workspace objects";
        private const string WORKSPACE_ADD = "An error occurred while adding the object to the workspace";
        private const string WORKSPACE_DEL = "An error occurred while deleting the object from the workspace";
        private const string WORKSPACE_EXPORT = "An error occurred while exporting the workspace items";
        private const string WORKSPACE_SORT = "An error occurred while sorting the workspace items";
        private const string WORKSPACE_ADD_TAGS = "An error occurred while adding the tags to the workspace item";
        private const string WORKSPACE_GET_TAGS = "An error occurred while getting the tags of the workspace item";
        private const string WORKSPACE_GET_AVAILABLE_TAGS = "An error occurred while getting available tags";

        /// <summary>
        /// Public and static, so every instance shares one serializer and each new
        /// ProcessRequestManager replaces it. GetPreviewStatus and GetDocumentProfile use it, while
        /// the other methods create local serializers, two of them under the same name.
        /// </summary>
        public static JavaScriptSerializer jSerializer;

        /// <summary>
        /// Labels an export in Export's log lines and in its null-result message; ToString gives
        /// the member name, for example ZIP.
        /// </summary>
        public enum ExportMode { WORD, ZIP, EXCEL, POWERPOINT };
        #region Exceptions

        // Gets the information about the exception
        private string GetPreviewExceptionDetails(PreviewException ex)
        {
            // Flattens the three parts into one line such as "Correlation ID: <id>, Error Message:
            // <text>, StackTrace: <trace>", so every log entry for a wrapped exception has the
            // same shape.
            return string.Format("Correlation ID: {0}, Error Message: {1}, StackTrace: {2}",
                                                    ex.GetCorrelationId(), ex.GetMessage(), ex.GetStack());
        }

        #endregion
        /// <summary>
        /// Set once in the constructor. After that serviceAddress always ends in "/", and
        /// resourcesUri is that address followed by the getResource query prefix, so appending a
        /// key gives a complete request.
        /// </summary>
        private string serviceAddress = null;
        private string resourcesUri = null;

        /// <summary>
        /// If the setting is missing, C# concatenation treats the null value as empty.
        /// serviceAddress then becomes just "/" and resourcesUri becomes
        /// "/getResource?resourceKey=", and no exception is thrown here.
        /// </summary>
        public ProcessRequestManager()
        {
            // Getting service adrress from configuration
            serviceAddress = ConfigurationManager.AppSettings[SERVICE_ADDRESS_KEY];
            serviceAddress += "/";
            // Replaces the shared static serializer each time an instance is built.
            jSerializer = new JavaScriptSerializer();
            resourcesUri = serviceAddress + "getResource?resourceKey=";
        }

        /// <summary>
        /// Opens a new PreviewProviderClient on every call and returns its license string
        /// unchanged; any failure, including creating the client, is wrapped in PreviewException
        /// and rethrown.
        /// </summary>
        public string GetLicense()
        {
            PreviewLogger.Instance.Info("Service: Getting License");
            // Getting license
            string license = "";
            try
            {
                PreviewProviderClient ppc = new PreviewProviderClient();
                license = ppc.GetLicense();
            }
            catch(Exception ex)
            {
                PreviewException pex = new PreviewException(ex);
                // Handling PreviewException
                PreviewLogger.Instance.Error(STATUS_ERROR, GetPreviewExceptionDetails(pex));
                throw pex;
            }
            PreviewLogger.Instance.Debug("Service: Ready - returning license");
            return license;
        }

        /// <summary>
        /// Each element of docInfos is a JSON DocumentInformation, and only its Url is forwarded;
        /// the provider's status string is returned unchanged. A null or empty array returns an
        /// empty string without contacting the provider.
        /// </summary>
        public string GetPreviewStatus(string[] docInfos )
        {
            string[] docs = null;
            PreviewLogger.Instance.Info("Service: Getting preview statuses");
            // If null string array - then return empty result
            if (docInfos == null || docInfos.Count() == 0)
                return string.Empty;
            try
            {
                // Deserialize input and get document paths only (docIndex doesn't matter here)
                docs = docInfos.Select(p => jSerializer.Deserialize<DocumentInformation>(p).Url).ToArray();
            }
            catch (Exception ex)
            {
                PreviewLogger.Instance.Error(SERIALIZER_ERROR, ex);
                throw new SerializerException<string[]>(string.Join(" ", docInfos));
            }
            PreviewLogger.Instance.Debug(string.Format("Service: Getting - preview status for documents: {0}", string.Join(" ", docs)));
            string status = "";

            // Get statuses
            try
            {
                // A new client is created for each status request; its failures are logged with
                // STATUS_ERROR and rethrown as PreviewException.
                PreviewProviderClient ppc = new PreviewProviderClient();
                status = ppc.GetStatuses(docs);
            }
            catch (Exception ex)
            {
                PreviewException pex = new PreviewException(ex);
                // Handling PreviewException
                PreviewLogger.Instance.Error(STATUS_ERROR, GetPreviewExceptionDetails(pex));
                throw pex;
            }

            PreviewLogger.Instance.Debug( string.Format("Service: Ready - returning preview status : {0}", status));
            // return statuses
            return status;
        }

        /// <summary>
        /// Builds the JSON DocumentProfile that tells a viewer which document and page to open
        /// first, plus the page count, attachments and bookmarks. searchTerm is a JSON array of
        /// strings. startDocType and startPageType are integer values of the
        /// PreviewConsumptionManager enums and count only when that array holds at least one term.
        /// </summary>
        public string GetDocumentProfile(string documentData, int docIndex, int pageIndex, string searchTerm,
            int startDocType, int startPageType, bool keepStopwords)
        {
            StringBuilder writer = new StringBuilder();
            // Defaults are the caller's document and page 1; they are returned unchanged unless
            // search terms or a positive pageIndex change them.
            int startDocument = docIndex;
            int startPage = 1;
            string[] searchTerms = null;

            PreviewLogger.Instance.Debug(
                    "Service: Getting - Document profile for document: path: "
                    + documentData + ", "
                    + string.Format("docIndex: {0}, ", docIndex)
                    + "searchTerm: " + searchTerm + ", "
                    + string.Format("startDocType: {0}, ", startDocType)
                    + string.Format("startPageType: {0}", startPageType)); 
            
            // A null or empty searchTerm skips deserialization and leaves searchTerms null. A JSON
            // empty array gives a zero-length array, which the next test also treats as having no
            // terms.
            if (!string.IsNullOrEmpty(searchTerm))
            {
                try
                {
                    searchTerms = jSerializer.Deserialize<string[]>(searchTerm);
                }
                catch (Exception ex)
                {
                    PreviewLogger.Instance.Error(SERIALIZER_ERROR, ex);
                    throw new SerializerException<string[]>(searchTerm);
                }
            }

            // Search terms take priority over pageIndex: when at least one term is present,
            // pageIndex is ignored and the start page comes from relevance or stays at 1.
            if (searchTerms != null && searchTerms.Length > 0)
            {
                PreviewConsumptionManager.StartDocType startDocTypeInternal;
                PreviewConsumptionManager.StartPageType startPageTypeInternal;

                try
                {
                    // The integer is turned into its decimal string and parsed as the enum; a
                    // parse failure is logged and reported as a SerializerException carrying that
                    // string.
                    startDocTypeInternal = (PreviewConsumptionManager.StartDocType)Enum.Parse
                        (typeof(PreviewConsumptionManager.StartDocType), startDocType.ToString());
                }
                catch (Exception ex)
                {
                    PreviewLogger.Instance.Error(SERIALIZER_ERROR, ex);
                    throw new SerializerException<PreviewConsumptionManager.StartDocType>(startDocType.ToString());
                }


                try
                {
                    // Parsed the same way as the document type, but separately, so a failure names
                    // which of the two values was rejected.
                    startPageTypeInternal = (PreviewConsumptionManager.StartPageType) Enum.Parse
                        (typeof(PreviewConsumptionManager.StartPageType), startPageType.ToString());
                }
                catch (Exception ex)
                {
                    PreviewLogger.Instance.Error(SERIALIZER_ERROR, ex);
                    throw new SerializerException<PreviewConsumptionManager.StartPageType>(startPageType.ToString());
                }

                try
                {
                    // startDocument keeps the caller's docIndex unless a relevance mode other than
                    // FirstDoc picks another document.
                    if (startDocTypeInternal != PreviewConsumptionManager.StartDocType.FirstDoc)
                    {
                        startDocument = PreviewConsumptionManager.GetRelevantDoc(documentData, new List<string>(searchTerms),
                            startDocTypeInternal, keepStopwords);
                    }

                    // The relevant page is searched for inside startDocument, so the page number
                    // belongs to the document that relevance picked, which need not be docIndex.
                    if (startPageTypeInternal != PreviewConsumptionManager.StartPageType.FirstPage)
                    {
                        startPage = PreviewConsumptionManager.GetRelevantPage(documentData, startDocument, new List<string>(searchTerms),
                            startPageTypeInternal, keepStopwords);
                    }
                    PreviewLogger.Instance.Debug(
                    string.Format("Service: Ready - Set start document to {0}, page {1}", 
                    startDocument, startPage));
                }
                catch (Exception ex)
                {
                    // Failures in relevance selection are thrown as PreviewException, unlike the
                    // name and bookmark failures further down, which return JSON errors.
                    PreviewException pex = new PreviewException(ex);
                    PreviewLogger.Instance.Error(PROFILE_ERROR,
                                GetPreviewExceptionDetails(pex));
                    throw pex;
                }
            }
            else if (pageIndex > 0)
            {
                // Applies only when there are no search terms. For example, pageIndex 3 gives
                // startPage 3, while 0 or a negative value leaves startPage at 1.
                startPage = pageIndex;
            }

            try
            {
                PreviewConsumptionManager.PreviewConsumptionLogger.Debug(
                    string.Format("Service: Getting - Preview for the document: path: {0}, docIndex: {1}",
                    documentData, docIndex));
                // The preview is requested for the caller's docIndex and its return value is not
                // kept. Because a failure throws, the name, page count and bookmarks below are
                // read only after this call has succeeded.
                PreviewConsumptionManager.GetIPreview(documentData, docIndex);
                PreviewConsumptionManager.PreviewConsumptionLogger.Debug(
                    string.Format("Service: Ready - Preview for the document: path: {0}, docIndex: {1}",
                    documentData, docIndex));
            }
            catch (PreviewGenerationServiceNotAvailableException pgna)
            {
                // Use PreviewException to pass correlation ID to the client
                PreviewException pex = new PreviewException(pgna);
                // Handling PreviewException
                PreviewLogger.Instance.Error(NOT_AVAILABLE_ERROR, GetPreviewExceptionDetails(pex));
                // The not-available case gets its own timeout text in the log; the general catch
                // that follows handles every other failure with PROFILE_ERROR.
                throw pex;
            }
            catch (Exception ex)
            {
                PreviewException pex = new PreviewException(ex);
                // Handling PreviewException
                PreviewLogger.Instance.Error(PROFILE_ERROR,
                            GetPreviewExceptionDetails(pex));
                throw pex;
            }

            string documentName = "";
            int pageCount = 0;
            Dictionary<string, string>[] attachments = null;
            try
            {
                // The name, page count and bookmarks are read for startDocument, which may differ
                // from the requested docIndex after relevance selection.
                documentName = PreviewConsumptionManager.GetDocumentName(documentData, startDocument);
                // Page count comes from startDocument, matching the start page chosen above.
                pageCount = PreviewConsumptionManager.GetPageCount(documentData, startDocument);
                // Attachments are listed for the whole documentData and take no document index.
                attachments = PreviewConsumptionManager.GetAttachmentList(documentData);
            }
            catch (Exception ex)
            {
                // From here on failures are not thrown. The JSON error string from JSONError.Get
                // is returned in place of the profile, so callers must handle both kinds of
                // result.
                return JSONError.Get(PROFILE_ERROR, ex, PreviewConsumptionManager.PreviewConsumptionLogger.Error);
            }
            // Return bookmarks information
            BookmarksSection[] bookmarks;
            try
            {
                PreviewConsumptionManager.PreviewConsumptionLogger.Debug(
                    string.Format("Service: Getting - Bookmarks for the document: path: {0}, docIndex: {1}",
                    documentData, docIndex));
                // Bookmarks are read for startDocument, although the surrounding log lines print
                // docIndex.
                bookmarks = PreviewConsumptionManager.GetBookmarks(documentData, startDocument);
                PreviewConsumptionManager.PreviewConsumptionLogger.Debug(
                    string.Format("Service: Ready - Bookmarks for the document: path: {0}, docIndex: {1}",
                    documentData, docIndex));
            }
            catch (Exception ex)
            {
                return JSONError.Get(BOOKMARKS_ERROR, ex, PreviewConsumptionManager.PreviewConsumptionLogger.Error);
            }

            try
            {
                // The start index and start page sent back reflect relevance selection whenever it
                // ran.
                var info = new DocumentProfile(documentName, startDocument,
                    startPage, pageCount, attachments, bookmarks);
                // Serialize writes straight into the StringBuilder, whose text is then returned as
                // the profile JSON.
                jSerializer.Serialize(info, writer);

                PreviewLogger.Instance.Debug(
                    "Service: Ready - Document profile for document: name: "
                    + info.DocumentName + ", "
                    + string.Format("startIndex: {0}, ", info.StartDocIndex)
                    + string.Format("startPage: {0}, ", info.StartPageNumber)
                    + string.Format("pageCount: {0}, ", info.PageCount)
                    + "attachmentCount: " + ((info.AttachmentList != null) ? info.AttachmentList.Length.ToString() : "null") + ", "
                    + "bookmarksCount: " + ((info.Bookmarks != null) ? info.Bookmarks.Length.ToString() : "null"));

                return writer.ToString();
            }
            catch (Exception e)
            {
                return JSONError.Get(SERIALIZATION_ERROR, e, PreviewConsumptionManager.PreviewConsumptionLogger.Error);
            }
        }

        /// <summary>
        /// Returns one page as HTML, optionally with search hits highlighted. pageNumber is
        /// 1-based, while the consumption layer takes a 0-based index.
        /// </summary>
        public string GetHtmlPage(string documentData, int docIndex, int pageNumber,
            string searchTerm, bool keepStopwords)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // For example, pageNumber 1 becomes pageIndex 0, and that index is used for both the
            // page and the highlight.
            int pageIndex = pageNumber - 1;
            string htmlPage = "";

            // Get page html
            try
            {
                PreviewLogger.Instance.Debug(string.Format("Service: Getting - HTML page for document: path: {0}, docIndex: {1}, pageNumber: {2}, searchTerms: {3}",
                    documentData, docIndex.ToString(), pageNumber.ToString(), searchTerm));

                // resourcesUri is passed down together with fixed null, null and true for the
                // remaining arguments; failures are logged with CONVERSION_ERROR.
                htmlPage = PreviewConsumptionManager.GetHtmlPage(documentData, docIndex, pageIndex, resourcesUri, null, null, true);

                PreviewLogger.Instance.Debug(string.Format("Service: Ready - HTML page for document: path: {0}, docIndex: {1}, pageNumber: {2}, searchTerms: {3}",
                    documentData, docIndex.ToString(), pageNumber.ToString(), searchTerm));
            }
            catch (Exception ex)
            {
                PreviewException pex = new PreviewException(ex);
                PreviewLogger.Instance.Error(CONVERSION_ERROR, GetPreviewExceptionDetails(pex));
                throw pex;
            }

            // Highlighting runs only for a non-empty searchTerm. Unlike GetDocumentProfile and
            // GetHitmap, it expects a JSON object that maps strings to string arrays, not a plain
            // array.
            if (searchTerm != null && searchTerm.Length > 0)
            {
                Dictionary<string, string[]> terms = null;

                try
                {
                    terms = serializer.Deserialize<Dictionary<string, string[]>>(searchTerm);
                }
                catch (Exception ex)
                {
                    PreviewLogger.Instance.Error(SERIALIZER_ERROR, ex);
                    throw new SerializerException<Dictionary<string, string[]>>(searchTerm);
                }

                // Get html page with highlight
                try
                {
                    PreviewLogger.Instance.Debug(string.Format("Service: Getting - Highlight for HTML page for document: path: {0}, docIndex: {1}, pageNumber: {2}, searchTerms: {3}",
                            documentData, docIndex.ToString(), pageNumber.ToString(), searchTerm));

                    // The highlight step receives the page built above and its output replaces it,
                    // so without search terms the unhighlighted page is returned.
                    htmlPage =
                        PreviewConsumptionManager.GetHighlightForPage(documentData, docIndex, pageIndex, terms, htmlPage, keepStopwords);
                    
                    PreviewLogger.Instance.Debug(string.Format("Service: Ready - Highlight for HTML page for document: path: {0}, docIndex: {1}, pageNumber: {2}, searchTerms: {3}",
                            documentData, docIndex.ToString(), pageNumber.ToString(), searchTerm));
                }
                catch (Exception ex)
                {
                    PreviewException pex = new PreviewException(ex);
                    // Handling PreviewException
                    PreviewLogger.Instance.Error(HIGHLIGHT_ERROR,
                        GetPreviewExceptionDetails(pex));
                    throw pex;
                }
            }

            return htmlPage;
        }

        /// <summary>
        /// Finds search-term hits across the whole document and returns them as a JSON array of
        /// HitmapItem, or an empty string when there are none.
        /// </summary>
        public string GetHitmap(string documentData, string searchTerm, bool keepStopwords)
        {
            // Creating the serializer
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            List<HitmapItem> hitList = new List<HitmapItem>(); // list where hitmap will be stored
            StringBuilder retString = new StringBuilder(); // string buidler to serialize hitmap object
            string[] terms = null;

            // Get searchterms
            try
            {
                // searchTerm must be a JSON array of strings; anything that fails to deserialize
                // is reported as a SerializerException carrying the original text.
                terms = serializer.Deserialize<string[]>(searchTerm);
            }
            catch (Exception ex)
            {
                PreviewLogger.Instance.Error(SERIALIZER_ERROR, ex);
                throw new SerializerException<string[]>(searchTerm);
            }

            // Get hitmap info
            try
            {
                PreviewLogger.Instance.Debug(string.Format("Service: Getting - Hitmap for HTML page for document: path: {0}, searchTerms: {1}",
                            documentData, searchTerm));

                // The list returned here replaces the empty one created above.
                hitList = PreviewConsumptionManager.GetHitmapList(documentData, terms, keepStopwords);

                PreviewLogger.Instance.Debug(string.Format("Service: Ready - Hitmap for HTML page for document: path: {0}, searchTerms: {1}",
                            documentData, searchTerm));
            }
            catch (Exception ex)
            {
                PreviewException pex = new PreviewException(ex);
                // Handling PreviewException
                PreviewLogger.Instance.Error(HITMAP_ERROR, GetPreviewExceptionDetails(pex));
                throw pex;
            }

            // If list of hits is not empty thenserialize it
            // otherwise serialize empty string
            if (hitList.Count > 0)
                serializer.Serialize(hitList.ToArray(), retString);
            else
                retString = new StringBuilder("");

            // Return hitmap info as a string
            return retString.ToString();
        }

        /// <summary>
        /// Fetches a resource by key through the consumption layer. When customCSS is given, the
        /// CSS is appended as bytes to the end of the resource. Any failure, including a missing
        /// resource, is wrapped as PreviewException.
        /// </summary>
        public byte[] GetResource(string resourceKey, string customCSS)
        {
            try
            {
                // Get resource
                PreviewLogger.Instance.Debug("Service: Getting resource");
                byte[] resource = PreviewConsumptionManager.GetResource(resourceKey, resourcesUri);

                if (!string.IsNullOrEmpty(customCSS))
                {
                    // Append the custom styles, pointing them to the cloud service root
                    string serviceRoot = serviceAddress.Replace("Services/PreviewProxyService.svc", "");
                    // Every %CLOUDSERVICEADDRESS% placeholder in the CSS is replaced with that
                    // root before the CSS is appended.
                    customCSS = customCSS.Replace("%CLOUDSERVICEADDRESS%", serviceRoot);
                    // ASCII encoding replaces any character outside that range with "?", so the
                    // appended CSS is one byte per character.
                    byte[] cssBytes = Encoding.ASCII.GetBytes(customCSS);
                    resource = resource.Concat(cssBytes).ToArray();
                }

                // A null resource becomes an exception here, which the catch below wraps and logs
                // like any other failure.
                if (resource != null)
                {
                    PreviewLogger.Instance.Debug(string.Format("Service: Ready - Getting resource: length: {0}",
                        (resource != null) ? resource.Length : 0)); 
                    return resource;
                }
                else
                {
                    throw new Exception(string.Format("The resource {0} could not be found or generated", resourceKey));
                }              
            }
            catch (Exception ex)
            {
                PreviewException pex = new PreviewException(ex);
                // Handling PreviewException
                PreviewLogger.Instance.Error(RESOURCE_ERROR,
                   GetPreviewExceptionDetails(pex));
                throw pex;
            }
        }


        /// <summary>
        /// Thumbnail bytes for one page at the requested width and height come back through the out
        /// parameter and are returned unchanged; failures are logged with RESOURCE_ERROR.
        /// </summary>
        public byte[] GetPageThumbnail(string documentId, int docIndex, int pageIndex, int width, int height)
        {
            try
            {
                byte[] resource;
                PreviewConsumptionManager.GetThumbnailForPage(documentId, docIndex, pageIndex, width, height, resourcesUri, out resource);
                return resource;
            }
            catch (Exception ex)
            {
                PreviewException pex = new PreviewException(ex);
                //Handling PreviewException
                PreviewLogger.Instance.Error(RESOURCE_ERROR,
                   GetPreviewExceptionDetails(pex));
                throw pex;
            }
        }

        /// <summary>
        /// Same as the page thumbnail, but for a whole document at the size the consumption layer
        /// chooses.
        /// </summary>
        public byte[] GetDocumentThumbnail(string documentId, int docIndex)
        {
            try
            {
                byte[] resource;
                PreviewConsumptionManager.GetThumbnailForDocument(documentId, docIndex, resourcesUri, out resource);
                return resource;
            }
            catch (Exception ex)
            {
                PreviewException pex = new PreviewException(ex);
                //Handling PreviewException
                PreviewLogger.Instance.Error(RESOURCE_ERROR,
                   GetPreviewExceptionDetails(pex));
                throw pex;
            }
        }

        // For the Smart Preview project - GetWorkspaceObjects method
        public string GetWorkspaceObjects(string searchTag)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            try
            {

                PreviewLogger.Instance.Debug(string.Format("Service: Getting - Workspace objects for search string '{0}'.", searchTag));
                // searchTag is passed through unchanged, and the returned collection is serialized
                // to a JSON string with a local serializer.
                var workspaceObjects = PreviewConsumptionManager.GetWorkspaceObjects(searchTag);
                PreviewLogger.Instance.Debug(string.Format("Service: Ready - Workspace objects: length: {0}", (workspaceObjects != null) ? workspaceObjects.Count().ToString() : "null"));

                return serializer.Serialize(workspaceObjects);
            }
            catch (Exception ex)
            {
                PreviewException pex = new PreviewException(ex);
                //Handling PreviewException
                PreviewLogger.Instance.Error(WORKSPACE_GET, GetPreviewExceptionDetails(pex));
                throw pex;
            }
        }

        /// <summary>
        /// Returns the stored object's value when the add succeeds and the text "False" when it
        /// reports failure, so callers compare the result against Boolean.FalseString.
        /// </summary>
        public string AddWorkspaceObject(string date, string type, string value)
        {
            try
            {
                PreviewLogger.Instance.Debug(string.Format("Service: Getting - Add workspace object: date: {0}, type: {1}, value: {2}", date, type, value));
                WorkspaceObject wso = new WorkspaceObject(date, type, value);
                bool result = PreviewConsumptionManager.AddWorkspaceObject(wso);
                PreviewLogger.Instance.Debug(string.Format("Service: Ready - Add workspace object: date: {0}, type: {1}, value: {2}, result: {3}", date, type, value, result));

                // bool.ToString gives "False" here, the same text the duplicate-key branch below
                // returns.
                return result ? wso.value : result.ToString();
            }
            catch (Exception ex)
            {
                PreviewException pex = new PreviewException(ex);
                //Handling PreviewException
                PreviewLogger.Instance.Error(WORKSPACE_ADD, GetPreviewExceptionDetails(pex));

                // A primary-key violation means an object with that key is already stored. It is
                // answered with "False", like an unsuccessful add, instead of an exception, though
                // it has still been logged above.
                if (pex.Message.StartsWith("Violation of PRIMARY KEY constraint")) return Boolean.FalseString;
                throw pex;
            }
        }

        /// <summary>
        /// Each string in objectList is a JSON WorkspaceObject. The consumption layer's result is
        /// turned into text with ToString and returned.
        /// </summary>
        public string DeleteWorkspaceObjects(string[] objectList)
        {
            IEnumerable<WorkspaceObject> workspaceObjects = null;
            JavaScriptSerializer jSerializer = new JavaScriptSerializer();

            try
            {
                workspaceObjects = objectList.Select(o => jSerializer.Deserialize<WorkspaceObject>(o));
            }
            catch (Exception ex)
            {
                PreviewLogger.Instance.Error(SERIALIZER_ERROR, ex);
                throw new SerializerException<WorkspaceObject>(string.Join(" ", objectList));
            }

            try
            {

                PreviewLogger.Instance.Debug(string.Format("Service: Getting - Delete workspace objects: length: {0}", (objectList != null) ? objectList.Count().ToString() : "null"));
                var result = PreviewConsumptionManager.DeleteWorkspaceObjects(workspaceObjects).ToString();
                PreviewLogger.Instance.Debug(string.Format("Service: Ready - Delete workspace objects: length: {0}, result: {1}", (objectList != null) ? objectList.Count().ToString() : "null", result ?? "null"));

                return result;
            }
            catch (Exception ex)
            {
                PreviewException pex = new PreviewException(ex);
                //Handling PreviewException
                PreviewLogger.Instance.Error(WORKSPACE_DEL, GetPreviewExceptionDetails(pex));
                throw pex;
            }
        }

        /// <summary>
        /// Wrapper shared by the four export methods. It runs the given delegate, treats a null
        /// byte array as a failure, and wraps any exception in PreviewException logged under
        /// WORKSPACE_EXPORT.
        /// </summary>
        private byte[] Export(Func<byte[]> method, ExportMode exportMode)
        {
            try
            {
                PreviewLogger.Instance.Debug("Service: Getting - Export to " + exportMode.ToString());
                // The delegate runs only here, inside the try, so errors raised by the export
                // itself are wrapped and logged.
                byte[] export = method();

                if (export != null)
                {
                    PreviewLogger.Instance.Debug(string.Format("Service: Ready - Export to " + exportMode.ToString() + ": length: {0}",
                        (export != null) ? export.Length.ToString() : "null"));
                    return export;
                }
                else
                {
                    throw new Exception("The " + exportMode.ToString() + " Export could not be generated");
                }

            }
            catch (Exception ex)
            {
                PreviewException pex = new PreviewException(ex);
                //Handling PreviewException
                PreviewLogger.Instance.Error(WORKSPACE_EXPORT, GetPreviewExceptionDetails(pex));
                throw pex;
            }
        }

        public byte[] ExportToZip(string selectedWorkspaceItems)
        {
            // The lambda delays the export until Export invokes it inside its error handling.
            return Export(() => PreviewConsumptionManager.ExportToZip(selectedWorkspaceItems), ExportMode.ZIP);
        }

        public byte[] ExportToWord(string selectedWorkspaceItems)
        {
            return Export(() => PreviewConsumptionManager.ExportToWord(selectedWorkspaceItems), ExportMode.WORD);
        }

        public byte[] ExportToExcel(string templateUri, ExportableWorkspaceObject[] selectedWorkspaceItems)
        {
            // Each item keeps its WorkspaceObjectIndex and MetadataProperties. This conversion
            // runs before Export and outside its try, so an exception here propagates without the
            // PreviewException wrapping.
            ExcelExportableWorkspaceObject[] workspaceItems = selectedWorkspaceItems.Select(x =>
            new ExcelExportableWorkspaceObject(x.WorkspaceObjectIndex, x.MetadataProperties)).ToArray();
            // templateUri and the converted items are captured by the lambda and used only when
            // Export invokes it.
            return Export(() => PreviewConsumptionManager.ExportToExcel(templateUri, workspaceItems), ExportMode.EXCEL);
        }

        public byte[] ExportToPowerPoint(string selectedWorkspaceItems)
        {
            return Export(() => PreviewConsumptionManager.ExportToPowerPoint(selectedWorkspaceItems), ExportMode.POWERPOINT);
        }

        // Workspace ordering method
        public string UpdateObjectOrder(string[] objectList)
        {
            IEnumerable<WorkspaceObject> workspaceObjects = null;
            JavaScriptSerializer jSerializer = new JavaScriptSerializer();

            try
            {
                // Decodes the items the same way as DeleteWorkspaceObjects; Select keeps the order
                // of objectList, and that order is what UpdateWorkspaceOrder receives.
                workspaceObjects = objectList.Select(o => jSerializer.Deserialize<WorkspaceObject>(o));
            }
            catch (Exception ex)
            {
                PreviewLogger.Instance.Error(SERIALIZER_ERROR, ex);
                throw new SerializerException<WorkspaceObject>(string.Join(" ", objectList));
            }
            
            try
            {
                PreviewLogger.Instance.Debug(string.Format("Service: Getting - Update workspace objects: length: {0}", (objectList != null) ? objectList.Count().ToString() : "null"));
                // The consumption layer's result is turned into text with ToString and returned;
                // failures are logged with WORKSPACE_SORT.
                var result = PreviewConsumptionManager.UpdateWorkspaceOrder(workspaceObjects).ToString();
                PreviewLogger.Instance.Debug(string.Format("Service: Ready - Update workspace objects: length: {0}, result: {1}", (objectList != null) ? objectList.Count().ToString() : "null", result ?? "null"));

                return result;
            }
            catch (Exception ex)
            {
                PreviewException pex = new PreviewException(ex);
                //Handling PreviewException
                PreviewLogger.Instance.Error(WORKSPACE_SORT, GetPreviewExceptionDetails(pex));
                throw pex;
            }
        }

        /// <summary>
        /// The object is identified by its value alone, so date and type are left empty. tagsList
        /// goes through as the caller's string, and the result is returned as text via ToString.
        /// </summary>
        public string AddTags(string wsObjectValue, string tagsList)
        {
            try
            {
                PreviewLogger.Instance.Debug(string.Format("Service: Getting - Add tags {0} to workspace object: {1}", tagsList, wsObjectValue));
                WorkspaceObject wso = new WorkspaceObject("", "", wsObjectValue);
                string result = PreviewConsumptionManager.AddObjectTags(wso, tagsList).ToString();
                PreviewLogger.Instance.Debug(string.Format("Service: Ready - Add tags: workspaceObject: {0}, tagsList: {1}, result: {2}", wso, tagsList, result ?? "null"));
                return result;
            }
            catch (Exception ex)
            {
                PreviewException pex = new PreviewException(ex);
                //Handling PreviewException
                PreviewLogger.Instance.Error(WORKSPACE_ADD_TAGS, GetPreviewExceptionDetails(pex));
                throw pex;
            }
        }

        // Get the tags of the workspace object
        public string GetTags(string wsObjectValue)
        {
            try
            {
                PreviewLogger.Instance.Debug(string.Format("Service: Getting - Get the tags of the workspace object: {0}", wsObjectValue));
                // Built with empty date and type, as in AddTags, because only the value is needed
                // for the lookup; the tag string from the consumption layer is returned unchanged.
                WorkspaceObject wso = new WorkspaceObject("", "", wsObjectValue);
                string result = PreviewConsumptionManager.GetObjectTags(wso);
                PreviewLogger.Instance.Debug(string.Format("Service:  Ready - Get the tags of the WorkspaceObject: {0}, tagsList: {1}", wso, result));
                return result;
            }
            catch (Exception ex)
            {
                PreviewException pex = new PreviewException(ex);
                //Handling PreviewException
                PreviewLogger.Instance.Error(WORKSPACE_GET_TAGS, GetPreviewExceptionDetails(pex));
                throw pex;
            }

        }

        // Get available tags
        public string GetAvailableTags()
        {
            try
            {
                PreviewLogger.Instance.Debug(string.Format("Service: Getting - Get available tags."));
                // The available tags are serialized to a JSON string with a local serializer
                // before being returned.
                var availableLabels = PreviewConsumptionManager.GetAvailableTags();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string result = serializer.Serialize(availableLabels);
                PreviewLogger.Instance.Debug(string.Format("Service:  Ready - Get available tag: '{0}'.", result));
                return result;
            }
            catch (Exception ex)
            {
                PreviewException pex = new PreviewException(ex);
                //Handling PreviewException
                PreviewLogger.Instance.Error(WORKSPACE_GET_AVAILABLE_TAGS, GetPreviewExceptionDetails(pex));
                throw pex;
            }

        }

        /// <summary>
        /// Static table shared by all instances that maps string keys to short image type names.
        /// </summary>
        private static Dictionary<string, string> ImageTypes = new Dictionary<string, string>() {
            { "89504E470D0A1A0A", "png" },
            { "FFD8FFE0", "jpeg" },
            { "49492A", "tiff" }
        };
    }
}
