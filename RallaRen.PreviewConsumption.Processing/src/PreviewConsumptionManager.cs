/*
 * Acts as the static entry point for preview consumption. It resolves the preview, workspace,
 * cache and logging services from Unity configuration once, then serves document names, page
 * counts, attachments, HTML pages, thumbnails, highlights, hit maps, bookmarks and workspace
 * operations, mostly by delegating to PreviewDataProcessor. Documents are always loaded as the
 * root preview at index 1, and higher indexes are read as attachments of that root. Rendered
 * pages, embedded resources, thumbnails and the page stylesheet go into the shared resource cache
 * under keys joined with KEY_SEPARATOR. GetResource later splits those same keys to serve a
 * resource or, on a miss, to regenerate the page or thumbnail that produces it, so key building
 * and key parsing must stay in step.
 */
using RallaRen.DocumentConversion.Bookmarks; 
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.Longitude.Logging;
using RallaRen.PreviewConsumption.Common;
using RallaRen.PreviewConsumption.Common.Lucene;
using RallaRen.Silverlight;
using RallaRen.Thumbnails.Engine;
using RallaRen.Thumbnails.WPFRenderer;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Unity;
using Microsoft.Practices.Unity.Configuration;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace RallaRen.PreviewConsumption.Processing
{
    /// <summary>
    /// All state is static and set up by the static constructor, so every caller in the process
    /// shares one provider set, one cache and one configuration.
    /// </summary>
    public static class PreviewConsumptionManager
    {
        /// <summary>
        /// Source of root previews; GetIPreview is its only reader.
        /// </summary>
        private static IPreviewProvider m_PreviewProvider = null;
        private static IWorkspaceProvider m_WorkspaceProvider = null;
        /// <summary>
        /// Shared store for pages, embedded resources, thumbnails and the stylesheet, addressed by
        /// a document key and a resource name; entries written here are what GetResource later
        /// serves.
        /// </summary>
        private static IResourceCache m_ResourceCache;
        private static ILogManager m_Logger = null;
        /// <summary>
        /// Stays true when the RENRINOPerformGCCollect setting is missing or not a boolean; the
        /// constructor also copies the final value into WPFUtils.
        /// </summary>
        private static bool m_PerformGCCollect = true;
        /// <summary>
        /// Stays false when RENRINOForceInternalRendering is missing or not a boolean; this class
        /// only exposes it.
        /// </summary>
        private static bool m_ForceInternalRendering = false;
        /// <summary>
        /// Minutes used by GetExpirationTimeSpan; set to 60 when the CacheTimeoutMinutes setting is
        /// missing or not an integer.
        /// </summary>
        private static int m_CacheTimeoutMinutes;
        private static string LOGGER_NAME = "PreviewConsumption";
        /// <summary>
        /// Joins every part of document and resource keys; no part is escaped, so a document id or
        /// resource name containing this text would split into extra parts and be misread by
        /// DeserializeKey and GetAndReturnResource.
        /// </summary>
        private static string KEY_SEPARATOR = "@_pc!res_~";
        /// <summary>
        /// Start of background image resource names; DeserializeKey reads the page number that
        /// directly follows it.
        /// </summary>
        private static string RES_PREFIX = "/backgroundImage";
        /// <summary>
        /// Ends that page number inside the resource name.
        /// </summary>
        private static string RES_SEP = "-";

        /// <summary>
        /// Used as both document key and resource name for the single page stylesheet shared by all
        /// documents.
        /// </summary>
        public static string CSS_RESOURCE_KEY = "pageCSS.css";
        /// <summary>
        /// Must keep its single {0} placeholder, which MakeKey(int) fills with the page index.
        /// </summary>
        public static string HTML_RESOURCE_KEY = "HTML{0}";

        public static bool PerformGCCollect
        {
            get
            {
                return m_PerformGCCollect;
            }
        }

        public static bool ForceInternalRendering
        {
            get
            {
                return m_ForceInternalRendering;
            }
        }

        /// <summary>
        /// Runs once before first use. If the unity section is absent, GetSection returns null and
        /// Configure fails; an exception here surfaces as TypeInitializationException and the class
        /// cannot be used for the rest of the process.
        /// </summary>
        static PreviewConsumptionManager()
        {
            IUnityContainer container = new UnityContainer();
            UnityConfigurationSection section = (UnityConfigurationSection)ConfigurationManager.GetSection("unity");
            section.Configure(container);
            // The log manager is resolved first because PreviewConsumptionLogger reads m_Logger
            // and is used in the setting checks below.
            m_Logger = container.Resolve<ILogManager>();
            m_PreviewProvider = container.Resolve<IPreviewProvider>();
            m_WorkspaceProvider = container.Resolve<IWorkspaceProvider>();
            m_ResourceCache = container.Resolve<IResourceCache>();

            // Appsetting for performing GC Collect or not after the preview rendering is complete
            bool boolPerformGCCollect;
            // A missing or non-boolean value keeps the default from the field initializer.
            if (bool.TryParse(ConfigurationManager.AppSettings["RENRINOPerformGCCollect"], out boolPerformGCCollect))
            {
                PreviewConsumptionLogger.Debug(string.Format("Perform GC Collect after preview rendering set to: {0}", boolPerformGCCollect));
                m_PerformGCCollect = boolPerformGCCollect;
            }
            else
            {
                PreviewConsumptionLogger.Debug(string.Format("Perform GC Collect after preview rendering set to default value: {0}", m_PerformGCCollect));
            }
            // Copied even when the default is kept, so the WPF renderer follows the same setting.
            WPFUtils.PerformGCCollect = m_PerformGCCollect;

            // Appsetting for forcing internal rendering or not
            bool boolForceInternalRendering;
            if (bool.TryParse(ConfigurationManager.AppSettings["RENRINOForceInternalRendering"], out boolForceInternalRendering))
            {
                PreviewConsumptionLogger.Debug(string.Format("Force internal rendering set to : {0}", boolForceInternalRendering));
                m_ForceInternalRendering = boolForceInternalRendering;
            }
            else
            {
                PreviewConsumptionLogger.Debug(string.Format("Force internal rendering set to default value: {0}", m_ForceInternalRendering));
            }

            // On failure TryParse writes 0, which is why the default 60 is assigned explicitly; a
            // parsed 0 or negative value is kept as it is.
            if (int.TryParse(ConfigurationManager.AppSettings["CacheTimeoutMinutes"], out m_CacheTimeoutMinutes))
            {
                PreviewConsumptionLogger.Debug(string.Format("Cache Duration is set to: {0} minutes.", m_CacheTimeoutMinutes));
            }
            else
            {
                m_CacheTimeoutMinutes = 60;
                PreviewConsumptionLogger.Debug(string.Format("Cache Duration is set by default to: {0} minutes.", m_CacheTimeoutMinutes));
            }

        }
        /// <summary>
        /// Asks the log manager for the named logger on every access rather than holding it in a
        /// field.
        /// </summary>
        public static ILongitudeLog PreviewConsumptionLogger
        {
            get
            {
                return m_Logger.GetLogger(LOGGER_NAME);
            }
        }

        public static IResourceCache ResourceCache
        {
            get
            {
                return m_ResourceCache;
            }
        }
        /// <summary>
        /// Converts the configured minutes to a TimeSpan, so 60 gives one hour; this class does not
        /// pass it to the cache itself.
        /// </summary>
        public static TimeSpan GetExpirationTimeSpan
        {
            get 
            {
                return TimeSpan.FromMinutes(m_CacheTimeoutMinutes);
            }
        }

        /// <summary>
        /// Resolves the preview for docIndex and returns the name read by PreviewDataProcessor; a
        /// null name is returned as is and only replaced in the log text.
        /// </summary>
        public static string GetDocumentName(string documentId, int docIndex)
        {
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Getting - Document name for document: documentPath: {0}, docIndex: {1}", documentId, docIndex));            
            string result = PreviewDataProcessor.GetDocumentName(GetIPreview(documentId, docIndex));
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Ready - Document name for document: documentPath: {0}, docIndex: {1}, name: {2}", documentId, docIndex, result ?? "null"));
            return result;
        }

        public static int GetPageCount(string documentId, int docIndex)
        {
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Getting - Page count for document: documentPath: {0}, docIndex: {1}", documentId, docIndex));            
            int result = PreviewDataProcessor.GetPageCount(GetIPreview(documentId, docIndex));            
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Ready - Page count for document: documentPath: {0}, docIndex: {1}, count: {2}", documentId, docIndex, result));
            return result;           
        }

        /// <summary>
        /// Attachments are listed from the root preview at index 1; a null result is passed through
        /// unchanged.
        /// </summary>
        public static Dictionary<string, string>[] GetAttachmentList(string documentId)
        {
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Getting - Attachment list for document: documentPath: {0}", documentId));           
            Dictionary<string, string>[] result = PreviewDataProcessor.GetAttachmentList(GetIPreview(documentId, 1));            
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Ready - Attachment list for document: documentPath: {0}, attachmentCount: {1}", documentId, (result != null) ? result.Length.ToString() : "null"));
            return result;            
        }
        
        /// <summary>
        /// Returns the HTML of one page from the cache when present, otherwise by generating and
        /// caching it. On a cache hit outResources is left untouched, so callers receive resources
        /// only on the generating path. resourcesUri must be absolute, because its scheme becomes
        /// part of the document key and new Uri throws UriFormatException for relative text.
        /// </summary>
        public static string GetHtmlPage(string documentId, int docIndex, int pageIndex, string resourcesUri, string cssUri, Dictionary<string, byte[]> outResources, bool useExistingResources = true)
        {
            string documentKey = MakeKey(documentId, docIndex, new Uri(resourcesUri).Scheme);
            PreviewConsumptionLogger.Debug(string.Format("[PreviewConsumptionManager.GetHtmlPage] Document key: '{0}'.", documentKey));
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Getting - Html Page for document: documentPath: {0}, docIndex: {1}, pageIndex: {2}", documentId, docIndex, pageIndex));
            // Pages are cached as UTF-8 bytes under names from MakeKey(pageIndex), such as HTML0
            // for page 0, in the document's key.
            object cachedPage = m_ResourceCache.TryGetResource(documentKey, MakeKey(pageIndex));                
            if (cachedPage != null)
            {
                PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Ready - Html Page (from cache) for document: documentPath: {0}, docIndex: {1}, pageIndex: {2}", documentId, docIndex, pageIndex));
                return Encoding.UTF8.GetString((byte[])cachedPage); 
            }
            string resultWithCachingAndGet = GenerateHtmlPage(documentId, docIndex, pageIndex, resourcesUri, cssUri, outResources, useExistingResources);
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Ready - Html Page (generated) for document: documentPath: {0}, docIndex: {1}, pageIndex: {2}", documentId, docIndex, pageIndex));
            return resultWithCachingAndGet;
        }

        /// <summary>
        /// Renders one page with PreviewDataProcessor and stores the page and every resource in the
        /// cache. Resource keys handed to the converter are full URIs, and the converter gets
        /// resourcesUri plus the URL-encoded document key as its base. With useExistingResources
        /// false no cached resources are offered and the page itself is not cached.
        /// </summary>
        private static string GenerateHtmlPage(string documentId, int docIndex, int pageIndex, string resourcesUri, string cssUri, Dictionary<string, byte[]> outResources, bool useExistingResources = true)
        {
            string result = null;
            IPreview preview = GetIPreview(documentId, docIndex);                          
            string documentKey = MakeKey(documentId, docIndex, new Uri(resourcesUri).Scheme);
            PreviewConsumptionLogger.Debug(string.Format("[PreviewConsumptionManager.GenerateHtmlPage] Document key: '{0}'.", documentKey));
            Dictionary<string, byte[]> resources = new Dictionary<string, byte[]>();        
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Getting - Html Page (generating) for document: documentPath: {0}, docIndex: {1}, pageIndex: {2}", documentId, docIndex, pageIndex));            
            // Resources already cached for this document are offered to the converter in the same
            // full URI form, so they can be reused instead of rendered again.
            if (useExistingResources)
            {
                Dictionary<string, byte[]> existingResources = m_ResourceCache.GetExistingResources(documentKey);
                PreviewConsumptionLogger.Debug(string.Format("[PreviewConsumptionManager.GenerateHtmlPage] Enumerating {0} cached resources...'", existingResources.Count));
                foreach (string resourceName in existingResources.Keys)
                {                        
                    // For a resourcesUri R, document key K and resource name N the entry is stored
                    // under R + UrlEncode(K + N); the caching and copying loops below undo exactly
                    // this shape.
                    string resourceFullUri = resourcesUri + HttpUtility.UrlEncode(MakeKey(documentKey, resourceName));
                    PreviewConsumptionLogger.Debug(string.Format("[PreviewConsumptionManager.GenerateHtmlPage] Existing resource name: '{0}', generated resource key: '{1}'. Resource will be added to collection with the generated key.'", resourceName, resourceFullUri));
                    resources.Add(resourceFullUri, existingResources[resourceName]);
                }
                PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Getting - Html Page (generating using existing resources) for document: documentPath: {0}, docIndex: {1}, pageIndex: {2}", documentId, docIndex, pageIndex));                
            }
            // Every entry in resources after this call, reused or not, is cached and copied out
            // below.
            result = PreviewDataProcessor.ConvertHtmlPage(preview, pageIndex, resourcesUri + HttpUtility.UrlEncode(documentKey), cssUri, resources);             
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Ready - Html Page (generated - now caching) for document: documentPath: {0}, docIndex: {1}, pageIndex: {2}", documentId, docIndex, pageIndex));
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Ready - Html Page (generated - now caching) for document: documentPath: {0}, docIndex: {1}, pageIndex: {2}", documentId, docIndex, pageIndex));
            // A render for the resources alone (GetAndReturnResource) has no stylesheet link and
            // leaves the cached page as it is.
            if (useExistingResources)
                m_ResourceCache.CacheResource(documentKey, MakeKey(pageIndex), Encoding.UTF8.GetBytes(result));
            PreviewConsumptionLogger.Debug(string.Format("[PreviewConsumptionManager.GenerateHtmlPage] Caching {0} resources...'", resources.Count));
            foreach (string resourceKey in resources.Keys)
            {
                string generatedResourceDocKey;
                string generatedResourceResourceName;
                // UrlDecode turns the key back into R + K + N; splitting on KEY_SEPARATOR leaves R
                // fused to the document id in the first part, so only the resource name is used
                // and the entry is cached under this method's own documentKey.
                DeserializeKey(HttpUtility.UrlDecode(resourceKey), out generatedResourceDocKey, out generatedResourceResourceName);
                PreviewConsumptionLogger.Debug(string.Format("[PreviewConsumptionManager.GenerateHtmlPage] Caching resource with key '{0}', generated resource name: '{1}'.'", resourceKey, generatedResourceResourceName));
                m_ResourceCache.CacheResource(documentKey, generatedResourceResourceName, resources[resourceKey]);
            }
            PreviewConsumptionLogger.Debug(string.Format("[PreviewConsumptionManager.GenerateHtmlPage] Adding existing resources to output...'", resources.Count));
            // Entries are copied out with the resourcesUri prefix removed and decoded to K + N,
            // the form GetResource receives; Dictionary.Add throws ArgumentException if
            // outResources already holds one of these keys.
            if (outResources != null && resources != null)
            {
                foreach (string resourceKey in resources.Keys)
                {
                    outResources.Add(HttpUtility.UrlDecode(resourceKey.Substring(resourcesUri.Length)), resources[resourceKey]);
                }
            }
            return result;           
        }

        /// <summary>
        /// Passes the root preview and docIndex separately, leaving the choice of attachment to
        /// PreviewDataProcessor.
        /// </summary>
        public static string GetHighlightForPage(string documentId, int docIndex, int pageIndex, Dictionary<string, string[]> searchTerm, string pageHtml, bool keepStopwords = false)
        {
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Getting - Highlight for document: documentPath: {0}, docIndex: {1}, pageIndex: {2}", documentId, docIndex, pageIndex));            
            string result = PreviewDataProcessor.GetHighlightForPage(GetIPreview(documentId, 1), docIndex, pageIndex, searchTerm, pageHtml, keepStopwords);            
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Ready - Highlight for document: documentPath: {0}, docIndex: {1}, pageIndex: {2}", documentId, docIndex, pageIndex));            
            return result;            
        }

        /// <summary>
        /// Builds one Lucene searcher from the root preview and reuses it for each term, giving one
        /// HitmapItem per term in input order; repeated terms give repeated items. A null
        /// searchTerms array fails already in the first log call, where string.Join throws
        /// ArgumentNullException.
        /// </summary>
        public static List<HitmapItem> GetHitmapList(string documentPath, string[] searchTerms, bool keepStopwords = false)
        {
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Getting - Hitmap list for document: documentPath: {0}, searchTerms: {1}.", documentPath, string.Join(",", searchTerms)));             
            Stopwatch stopwatch = Stopwatch.StartNew();
            List<HitmapItem> result = new List<HitmapItem>();                                        
            IPreview preview = GetIPreview(documentPath, 1);
            IndexSearcher searcher = GetLuceneSearcher(preview);
            foreach (string searchTerm in searchTerms)
            {
                HitmapItem hitmapItem = new HitmapItem(searchTerm, PreviewDataProcessor.GetHits(preview, searcher, searchTerm, keepStopwords));
                result.Add(hitmapItem);
            }
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Ready - Hitmap list for document: documentPath: {0}, searchTerms: {1}. Duration {2} (ms).", documentPath, string.Join(",", searchTerms), stopwatch.ElapsedMilliseconds));
            return result;            
        }

        /// <summary>
        /// Reads up to three bookmark sections from preview metadata in fixed order: table of
        /// contents, figures, tables. Missing metadata entries are skipped, so the array holds zero
        /// to three items; a value that deserializes to a null section adds a null item through
        /// MapBookmarks.
        /// </summary>
        public static BookmarksSection[] GetBookmarks(string documentPath, int docIndex)
        {
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Getting - Bookmarks for document: documentPath: {0}, documentIndex: {1}.", documentPath, docIndex));
            Stopwatch stopwatch = Stopwatch.StartNew();
            List<BookmarksSection> result = new List<BookmarksSection>();

            var doc = GetIPreview(documentPath, docIndex);

            Metadata bookmarksToc = doc.GetMetadata("BookmarksTOC");
            if (bookmarksToc != null)
            {
                var section = BookmarksHelper.DeserializeBookmarks(bookmarksToc.Value);
                result.Add(MapBookmarks(section));
            }

            Metadata bookmarksFigures = doc.GetMetadata("BookmarksFigures");
            if (bookmarksFigures != null)
            {
                var section = BookmarksHelper.DeserializeBookmarks(bookmarksFigures.Value);
                result.Add(MapBookmarks(section));
            }

            Metadata bookmarksTables = doc.GetMetadata("BookmarksTables");
            if (bookmarksTables != null)
            {
                var section = BookmarksHelper.DeserializeBookmarks(bookmarksTables.Value);
                result.Add(MapBookmarks(section));
            }

            string operation = string.Format("PreviewConsumptionManager: Ready - Bookmarks for document: {0}{1}{2}",
                string.Format("documentPath: {0}, ", documentPath),
                string.Format("documentIndex: {0}. ", docIndex),
                string.Format("Duration {0} (ms).", stopwatch.ElapsedMilliseconds));

            PreviewConsumptionLogger.Debug(operation);
            return result.ToArray();
        }

        /// <summary>
        /// Returns the thumbnail URI and sets thumbnailBytes, reading the cache first and otherwise
        /// rendering the page at width by height and caching the bytes. An empty resourcesUri gives
        /// an empty scheme instead of being parsed, and the returned value is then only the key
        /// text.
        /// </summary>
        public static string GetThumbnailForPage(string documentId, int docIndex, int pageIndex, int width, int height, string resourcesUri, out byte[] thumbnailBytes)
        {
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager", string.Format("Thumbnail requested for documentPath '{0}', docIndex {1}, pageIndex {2}.", documentId, docIndex, pageIndex));
            var scheme = resourcesUri.Length > 0 ? new Uri(resourcesUri).Scheme : string.Empty;
            var documentKey = MakeKey(documentId, docIndex, scheme);
            // Page 2 at 100 by 80 gives 2, 100 and 80 joined by KEY_SEPARATOR; appended to the
            // document key this forms the six-part key that GetAndReturnResource treats as a
            // thumbnail.
            var resourceKey = MakeKey(pageIndex, width, height);
            // The document id is URL-encoded in the returned URI but not in documentKey, so the
            // URI text and the cache key differ in that part.
            var result = resourcesUri + MakeKey(HttpUtility.UrlEncode(documentId), docIndex, scheme) + resourceKey;

            // check the cache
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager", string.Format("Checking the resource cache for document key '{0}' and resource key '{1}'.", documentKey, resourceKey));
            thumbnailBytes = m_ResourceCache.TryGetResource(documentKey, resourceKey);
            if (thumbnailBytes != null)
            {
                PreviewConsumptionLogger.Debug("PreviewConsumptionManager", string.Format("Thumbnail was found in the cache, returning {0} bytes.", thumbnailBytes.Length));
                return result;
            }
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager", "Thumbnail was not found in the cache, generate it.");

            // generate
            using (var stream = PreviewDataProcessor.GetThumbnailForPage(GetIPreview(documentId, docIndex), pageIndex, width, height))
            {
                // The rendered stream is disposed as soon as its bytes are copied out.
                thumbnailBytes = stream.ToArray();
            }

            PreviewConsumptionLogger.Debug("PreviewConsumptionManager", string.Format("Thumbnail was generated. Saving it to cache and returning {0} bytes.", thumbnailBytes.Length));

            // save
            m_ResourceCache.CacheResource(documentKey, resourceKey, thumbnailBytes);
            return result;
        }

        /// <summary>
        /// Returns the URI of the stored first-page thumbnail and sets thumbnailBytes from the
        /// cache or, failing that, from the preview's stored thumbnail for page 0, caching what it
        /// finds. Nothing is rendered here.
        /// </summary>
        public static string GetThumbnailForDocument(string documentId, int docIndex, string resourcesUri, out byte[] thumbnailBytes)
        {
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager", string.Format("Thumbnail requested for the first page of documentPath '{0}'", documentId));
            var scheme = resourcesUri.Length > 0 ? new Uri(resourcesUri).Scheme : string.Empty;
            var documentKey = MakeKey(documentId, docIndex, scheme);
            // Width and height 0 mark this entry as the stored document thumbnail;
            // GetAndReturnResource uses the same zeros to route a cache miss back to this method.
            var resourceKey = MakeKey(0, 0, 0);
            var result = resourcesUri + MakeKey(HttpUtility.UrlEncode(documentId), docIndex, scheme) + resourceKey;

            // check the cache
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager", string.Format("Checking the resource cache for document key '{0}' and resource key '{1}'.", documentKey, resourceKey));
            thumbnailBytes = m_ResourceCache.TryGetResource(documentKey, resourceKey);
            if (thumbnailBytes != null)
            {
                PreviewConsumptionLogger.Debug("PreviewConsumptionManager", string.Format("Thumbnail was found in the cache, returning {0} bytes.", thumbnailBytes.Length));
                return result;
            }
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager", "Thumbnail was not found in the cache, checking the storage.");

            // retrieve it from the storage
            var preview = GetIPreview(documentId, docIndex);
            thumbnailBytes = preview.GetPageThumbnail(0);

            if (thumbnailBytes != null)
            {
                PreviewConsumptionLogger.Debug("PreviewConsumptionManager", string.Format("Thumbnail was found in the database, caching it and returning {0} bytes.", thumbnailBytes.Length));
                // save it
                m_ResourceCache.CacheResource(documentKey, resourceKey, thumbnailBytes);
                return result;
            }

            PreviewConsumptionLogger.Debug("PreviewConsumptionManager", "Thumbnail was not found in the storage, return an empty byte array.");
            // When neither the cache nor the preview has a thumbnail, thumbnailBytes is still null
            // and the URI is returned anyway.
            return result;
        }

        /// <summary>
        /// Searches the root preview's full-text index, with docIndex passed through so
        /// PreviewDataProcessor picks the document; a new searcher is built on each call.
        /// </summary>
        public static int GetRelevantPage(string documentId, int docIndex, List<string> searchTerms, StartPageType startPageType, bool keepStopwords = false)
        {
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Getting - Relevant page for document: documentPath: {0}, docIndex: {1}", documentId, docIndex));
            var preview = GetIPreview(documentId, 1);
            var searcher = GetLuceneSearcher(preview);
            int result = PreviewDataProcessor.GetRelevantPage(preview, searcher, docIndex, searchTerms, startPageType, keepStopwords);
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Ready - Relevant page for document: documentPath: {0}, docIndex: {1}, result: {2}", documentId, docIndex, result));            
            return result;            
        }

        /// <summary>
        /// Searches the root preview's full-text index to choose a document index according to
        /// startDocType; a new searcher is built on each call.
        /// </summary>
        public static int GetRelevantDoc(string documentId, List<string> searchTerms, StartDocType startDocType, bool keepStopwords = false)
        {
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Getting - Relevant docIndex for document: documentPath: {0}", documentId));
            var preview = GetIPreview(documentId, 1);
            var searcher = GetLuceneSearcher(preview);
            int result = PreviewDataProcessor.GetRelevantDoc(preview, searcher, searchTerms, startDocType, keepStopwords);
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Ready - Relevant docIndex for document: documentPath: {0}, result: {1}", documentId, result));
            return result;           
        }

        /// <summary>
        /// Serves a resource whose key is a document key plus resource name, trying in order the
        /// cache, then the shared stylesheet, then regeneration of the page or thumbnail that
        /// yields it. resourcesUri is needed only for regeneration.
        /// </summary>
        public static byte[] GetResource(string resourceKey, string resourcesUri)
        {
            byte[] content = null;
            string documentKey = null;
            string resourceName = null;
            
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Getting - Resource for resourceKey: {0}", resourceKey));
            // The stylesheet key is handled inside DeserializeKey, so it reaches the cache lookup
            // with both document key and name equal to pageCSS.css.
            DeserializeKey(resourceKey, out documentKey, out resourceName);
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Getting - Resource (deserialized) for documentKey:{0}, resourceName: {1}", documentKey, resourceName));

            content = m_ResourceCache.TryGetResource(documentKey, resourceName);
            if (content != null)
            {
                PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Ready - Resource (from cache) for documentKey:{0}, resourceName: {1}, length: {2}", documentKey, resourceName, (content != null) ? content.Length.ToString() : "null"));
                return content;
            }

            // Reached only while the stylesheet is not cached; once written here later requests
            // are served from the cache.
            if (resourceKey == CSS_RESOURCE_KEY)
            {
                content = CacheAndReturnPageCssStyle();
                PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Ready - Resource - CSS (generated) for documentKey:{0}, resourceName: {1}, length: {2}", documentKey, resourceName, (content != null) ? content.Length.ToString() : "null"));
                return content;
            }

            // This is the fallback: if there is no resource available in the cache, generate the html page for the resource
            byte[] result = GetAndReturnResource(resourceKey, resourcesUri);            
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Ready - Resource - BackgroundImage (generated) for documentKey:{0}, resourceName: {1}, length: {2}", documentKey, resourceName, (result != null) ? result.Length.ToString() : "null"));
            return result;            
        }

        /// <summary>
        /// Parses the key the same way as GetResource and asks the cache; a key with too few parts
        /// raises ArgumentException from DeserializeKey.
        /// </summary>
        public static DateTime? GetLastModifiedTime(string resourceKey)
        {
            string documentKey = null;
            string resourceName = null;
            DeserializeKey(resourceKey, out documentKey, out resourceName);
            return m_ResourceCache.GetLastModifiedTime(documentKey, resourceName);
        }

        /// <summary>
        /// Each workspace method fetches the workspace from the provider on every call, so a
        /// provider replaced through WorkspaceProvider takes effect on the next call.
        /// </summary>
        public static IEnumerable<WorkspaceObject> GetWorkspaceObjects(string searchTag)
        {
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Getting - Retrieving workspace objects");           
            IEnumerable<WorkspaceObject> objects = PreviewDataProcessor.GetWorkspaceObjects(m_WorkspaceProvider.GetWorkspace(), searchTag);            
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Ready - Retrieving workspace objects");
            return objects;
        }

        public static bool AddWorkspaceObject(WorkspaceObject wsObj)
        {
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Getting - Adding workspace object");            
            bool result = PreviewDataProcessor.AddWorkspaceObject(m_WorkspaceProvider.GetWorkspace(), wsObj);            
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Ready - Adding workspace object");
            return result;
        }

        public static int DeleteWorkspaceObjects(IEnumerable<WorkspaceObject> objectList)
        {
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Getting - Deleting workspace objects");
            int result = PreviewDataProcessor.DeleteWorkspaceObject(m_WorkspaceProvider.GetWorkspace(), objectList);
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Ready - Deleting workspace objects");
            return result;
        }

        public static byte[] ExportToZip(string selectedWorkspaceItems)
        {
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Getting - Zip Export");
            byte[] result = PreviewDataProcessor.ExportToZip(m_WorkspaceProvider.GetWorkspace(), selectedWorkspaceItems);
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Ready - Zip Export");
            return result;
        }

        public static byte[] ExportToWord(string selectedWorkspaceItems)
        {
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Getting - Word Export");
            byte[] result = PreviewDataProcessor.ExportToWord(m_WorkspaceProvider.GetWorkspace(), selectedWorkspaceItems);
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Ready - Word Export");
            return result;
        }

        /// <summary>
        /// Unlike the other exports, this calls the workspace directly instead of going through
        /// PreviewDataProcessor.
        /// </summary>
        public static byte[] ExportToExcel(string templateUri, ExcelExportableWorkspaceObject[] selectedWorkspaceItems)
        {
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Getting - Excel Export");
            byte[] result = m_WorkspaceProvider.GetWorkspace().ExportToExcel(templateUri, selectedWorkspaceItems);
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Ready - Excel Export");
            return result;
        }

        public static byte[] ExportToPowerPoint(string selectedWorkspaceItems)
        {
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Getting - PowerPoint Export");
            byte[] result = PreviewDataProcessor.ExportToPowerPoint(m_WorkspaceProvider.GetWorkspace(), selectedWorkspaceItems);
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Ready - PowerPoint Export");
            return result;
        }
        
        public static bool UpdateWorkspaceOrder(IEnumerable<WorkspaceObject> objectList)
        {
             PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Getting - Updating workspace order");            
             bool result = PreviewDataProcessor.UpdateObjectOrder(m_WorkspaceProvider.GetWorkspace(), objectList);             
             PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Ready - Updating workspace order");
             return result;
        }

        public static bool AddObjectTags(WorkspaceObject workspaceObject, string tagsList)
        {
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Getting - Adding tags");
            bool result = PreviewDataProcessor.AddTags(m_WorkspaceProvider.GetWorkspace(), workspaceObject, tagsList);
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Ready - Adding tags");
            return result;
        }

        public static String GetObjectTags(WorkspaceObject workspaceObject)
        {
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Getting - Get tags");
            string result = PreviewDataProcessor.GetTags(m_WorkspaceProvider.GetWorkspace(),workspaceObject);
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Ready - Get tags");
            return result;
        }

        public static IEnumerable<WorkspaceTagInfo> GetAvailableTags()
        {
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Getting - Get available tags.");
            IEnumerable<WorkspaceTagInfo> tags = m_WorkspaceProvider.GetWorkspace().GetAvailableTags();            
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Ready - Get available tags.");
            return tags;
        }
        
        /// <summary>
        /// Replaces the provider used by every workspace method in this class.
        /// </summary>
        internal static IWorkspaceProvider WorkspaceProvider
        {
            get
            {
                return m_WorkspaceProvider;
            }
            set
            {
                m_WorkspaceProvider = value;
            }
        }

        /// <summary>
        /// Passed unchanged to PreviewDataProcessor.GetRelevantDoc, which applies the choice.
        /// </summary>
        public enum StartDocType
        {
            FirstDoc,
            FirstRelevantDoc,
            MostRelevantDoc
        }

        /// <summary>
        /// Passed unchanged to PreviewDataProcessor.GetRelevantPage, which applies the choice.
        /// </summary>
        public enum StartPageType
        {
            FirstPage,
            FirstRelevantPage,
            MostRelevantPage
        }

        /// <summary>
        /// Converts a deserialized section into the service type, returning null for a null section
        /// and an empty entry list when Entries is null. Entries are ordered with OrderBy, which
        /// keeps their original order among entries on the same page.
        /// </summary>
        private static BookmarksSection MapBookmarks(RallaRen.DocumentConversion.Bookmarks.Section section)
        {
            if (section == null)
                return null;

            var entries = section.Entries ?? new List<RallaRen.DocumentConversion.Bookmarks.Entry>();
            return new BookmarksSection
            {
                Name = section.Name,
                Entries = entries.Select(e => new BookmarksEntry { Label = e.Name, Description = e.Description, Page = e.Page }).OrderBy(e => e.Page).ToList()
            };
        }

        /// <summary>
        /// Loads the root at index 1 from the provider and, for docIndex 2 or more, returns that
        /// attachment instead; 0, 1 and negative indexes all yield the root.
        /// </summary>
        public static IPreview GetIPreview(string documentId, int docIndex)
        {
            IPreview preview = m_PreviewProvider.GetPreviewForDocument(documentId, 1);

            // The preview root document is at index 1, all the rest must be obtained from the collection of attachments.
            if (docIndex > 1)
            {
                preview = preview.GetAttachment(docIndex);
            }
            return preview;
        }

        /// <summary>
        /// Builds a new reader and searcher on each call from the FullTextIndex property bytes; the
        /// cast throws InvalidCastException if that property holds something other than a byte
        /// array.
        /// </summary>
        public static IndexSearcher GetLuceneSearcher(IPreview preview)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Getting - Lucene Searcher"));
            var result = LuceneSearchHelper.CreateSearcher(LuceneSearchHelper.GetReader((byte[])preview.GetProperty("FullTextIndex")));
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Ready - Lucene Searcher. Duration: {0} (ms).", stopwatch.ElapsedMilliseconds));
            return result;
        }

        /// <summary>
        /// Regenerates a resource missing from the cache. A key of six or more parts is a thumbnail
        /// key; any other key names a page background resource, whose page is rendered again with
        /// its output collected. The entry whose key equals resourceKey is returned, or null if the
        /// render produced none.
        /// </summary>
        private static byte[] GetAndReturnResource(string resourceKey, string resourcesUri)
        {
            string documentId = null;
            int docIndex = -1;
            int pageIndex = -1;
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Getting - GetAndReturnResource for resourceKey: {0}", resourceKey));
            Dictionary<string, byte[]> resources = new Dictionary<string, byte[]>();
            string[] parts = resourceKey.Split(new[] { KEY_SEPARATOR }, StringSplitOptions.None);
            // Parts 0, 1, 3, 4 and 5 are document id, document index, page, width and height: id,
            // 2, scheme, 4, 200, 150 renders page 4 of attachment 2 at 200 by 150, while id, 1,
            // scheme, 0, 0, 0 reads the stored first-page thumbnail.
            if (parts.Length > 5)
            {
                byte[] thumbnailBytes;
                int thumbDocIndex = Int32.Parse(parts[1]);
                int width = Int32.Parse(parts[4]);
                int height = Int32.Parse(parts[5]);
                if (width == 0 && height == 0)
                    GetThumbnailForDocument(parts[0], thumbDocIndex, resourcesUri, out thumbnailBytes);
                else
                    GetThumbnailForPage(parts[0], thumbDocIndex, Int32.Parse(parts[3]), width, height, resourcesUri, out thumbnailBytes);
                return thumbnailBytes;
            }
            // Background keys carry the page number inside the resource name, and DeserializeKey
            // converts it to a zero-based page index.
            DeserializeKey(resourceKey, out documentId, out docIndex, out pageIndex);            
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Getting - Resource (deserialized) for document: documentPath: {0}, docIndex: {1}, pageIndex: {2}", documentId, docIndex.ToString(), pageIndex.ToString()));
            // Passing resources as outResources collects the output keyed as document key plus
            // name, the same form as resourceKey, which the lookup below relies on.
            GenerateHtmlPage(documentId, docIndex, pageIndex, resourcesUri, null, resources, false);
            PreviewConsumptionLogger.Debug(string.Format("PreviewConsumptionManager: Ready - Resource (generated) for document: documentPath: {0}, docIndex: {1}, pageIndex: {2}", documentId, docIndex.ToString(), pageIndex.ToString()));
            foreach(string key in resources.Keys)
            {
                if (key == resourceKey)
                    return resources[key];
            }
            return null;
        }

        /// <summary>
        /// Writes the page stylesheet into memory, caches it with the CSS key as both document key
        /// and name, and returns the bytes.
        /// </summary>
        private static byte[] CacheAndReturnPageCssStyle()
        {
            PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Getting - Page CSS");
            MemoryStream cssMemoryStream = null;
            byte[] result = null;
            try
            {
                cssMemoryStream = new MemoryStream();
                // AutoFlush makes each write reach the memory stream, so ToArray sees the whole
                // stylesheet without an explicit Flush; a StreamWriter built this way writes UTF-8
                // without a byte order mark.
                StreamWriter textWriter = new StreamWriter(cssMemoryStream)
                {
                    AutoFlush = true
                };
                PreviewDataProcessor.WritePageCssStyle(textWriter);
                result = cssMemoryStream.ToArray();
                // Since we already adquired it and it will no longer be used till the end of the function we do not need it in memory
                cssMemoryStream = null;
                // Closing the writer also closes the memory stream, which is why the local was set
                // to null so the finally block skips it on success; if writing throws, the finally
                // block disposes the stream instead.
                textWriter.Close();
                m_ResourceCache.CacheResource(CSS_RESOURCE_KEY, CSS_RESOURCE_KEY, result);
                PreviewConsumptionLogger.Debug("PreviewConsumptionManager: Ready - Page CSS");
                return result;
            }
            finally
            {
                // Dispose of our cssMemoryStream object in any case
                if (cssMemoryStream != null)
                    cssMemoryStream.Dispose();
            }
        }
                
        /// <summary>
        /// Cache name of a rendered page; page 3 becomes HTML3.
        /// </summary>
        private static string MakeKey(int pageIndex)
        {
            return string.Format(HTML_RESOURCE_KEY, pageIndex.ToString());
        }

        /// <summary>
        /// Plain concatenation: the document key already ends with KEY_SEPARATOR, so K + N splits
        /// into the three document parts followed by the name parts.
        /// </summary>
        private static string MakeKey(string documentKey, string resourceName)
        {
            return documentKey + resourceName.ToString();
        }

        /// <summary>
        /// Joins id, index and scheme, each followed by KEY_SEPARATOR; the trailing separator lets
        /// a resource name be appended directly. The scheme is part of the key, so one document
        /// requested over http and https is cached under two keys.
        /// </summary>
        private static string MakeKey(string documentId, int docIndex, string protocol)
        {
            return documentId + KEY_SEPARATOR + docIndex.ToString() + KEY_SEPARATOR + protocol + KEY_SEPARATOR;
        }

        /// <summary>
        /// Three parts without a trailing separator, so this name must come last in a key.
        /// </summary>
        private static string MakeKey(int pageIndex, int width, int height)
        {
            return pageIndex.ToString() + KEY_SEPARATOR + width.ToString() + KEY_SEPARATOR + height.ToString();
        }

        /// <summary>
        /// Reads id and docIndex from parts 0 and 1 and the page from part 3, the resource name.
        /// The number between RES_PREFIX and the first RES_SEP is one-based and reduced by one: a
        /// name starting /backgroundImage5- gives page index 4. Only a missing part becomes
        /// ArgumentException; a name without RES_SEP or with a non-numeric page raises what
        /// Substring or Parse throw.
        /// </summary>
        private static void DeserializeKey(string key, out string documentId, out int docIndex, out int pageIndex)
        {
            string[] array = key.Split(new[] { KEY_SEPARATOR }, StringSplitOptions.None);
            try
            {
                documentId = array[0];
                docIndex = Int32.Parse(array[1]);
                pageIndex = Int32.Parse(array[3].Substring(RES_PREFIX.Length, array[3].IndexOf(RES_SEP) - RES_PREFIX.Length)) - 1;
            }
            catch (IndexOutOfRangeException e)
            {
                throw new ArgumentException(string.Format("The resource key cannot be deserialized. Received resource key: {0}", key), e);
            }
        }

        /// <summary>
        /// Splits a document key plus resource name back into both. The stylesheet key has no
        /// separators and is mapped to itself for both outputs. The first three parts rebuild the
        /// document key with its trailing separator; the rest is the name, one part or, for
        /// thumbnail keys, three parts rejoined. Fewer than four parts, or exactly five, hit a
        /// missing index and become ArgumentException, and parts beyond the sixth are ignored.
        /// </summary>
        private static void DeserializeKey(string resourceKey, out string documentKey, out string resourceName)
        {
            if (resourceKey == CSS_RESOURCE_KEY)
            {
                documentKey = CSS_RESOURCE_KEY;
                resourceName = CSS_RESOURCE_KEY;
                return;
            }
            string[] array = resourceKey.Split(new[] { KEY_SEPARATOR }, StringSplitOptions.None);
            try
            {
                documentKey = array[0] + KEY_SEPARATOR + array[1] + KEY_SEPARATOR + array[2] + KEY_SEPARATOR;
                if (array.Length > 4)
                    resourceName = array[3] + KEY_SEPARATOR + array[4] + KEY_SEPARATOR + array[5];
                else
                    resourceName = array[3];
            }
            catch (IndexOutOfRangeException e)
            {
                throw new ArgumentException(string.Format("The resource key cannot be deserialized. Received resource key: {0}", resourceKey), e);
            }
        }
    }
}
