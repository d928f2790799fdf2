/*
 * Decides whether the current user may preview documents and keeps granted paths in the preview
 * cache. Single-document checks come through IsAuthorizedCall on a worker thread. Each check tries
 * a stylesheet bypass first, then the cached PreviewState user list, then a live query through the
 * checker from AccessCheckerFactory, whose answer goes to CacheRunner.ValidateAccess.
 * EnsureAndCachePermissionOverFiles asks the checker once for a batch of paths and records the
 * user on each granted path, unless the SkipPreloadPermissionsQuery setting turns that preload
 * off.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using SmartPreviewAppWeb.Logging;
using SmartPreviewAppWeb.Managers;
using SmartPreviewAppWeb.Utilities;
using System.Web;

namespace SmartPreviewAppWeb.Authorization
{
    public class AuthorizationManager
    {
        public const int NrOfRetries = 5;
        private const string USERIDENTIFIER = "UserId";
        private const string CssResource = "pageCSS.css";
        /// <summary>
        /// One static stopwatch times both IsAuthorizedCall and EnsureAndCachePermissionOverFiles.
        /// </summary>
        private static readonly Stopwatch _stopWatch = new Stopwatch();

        public static bool SkipPreloadPermissionsQuery
        {
            get
            {
                // A missing or unparsable setting counts as false, so preloading stays on by
                // default.
                var parseSuccess = bool.TryParse(ConfigurationManager.AppSettings["SkipPreloadPermissionsQuery"],
                    out var retVal);
                if (parseSuccess)
                    return retVal;
                return false;
            }
        }

        #region IsAuthorizedCall
        /// <summary>
        /// Validates if the request holds permissions granted by SharePoint for the document that is being previewed. Method prepared to be called for multi-threaded purposes.  
        /// </summary>
        /// <param name="param"> Object of type RequestThreadParameters created for each document.</param>
        public static void IsAuthorizedCall(Object param)
        {
            // The cast runs outside the try, so a wrong argument type throws without signalling
            // Reset.
            var p = (RequestThreadParameters) param;
            try
            {
                _stopWatch.Restart();
                p.Result = ResolveAuth(p.SecurityContext, p.DocumentPath);
                _stopWatch.Stop();
                SmartPreviewLogger.Info("[PerformanceTracking][ValidateUserPermission] Time elapsed: {0} ms", _stopWatch.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                // On failure, Result keeps the false value set by the RequestThreadParameters
                // constructor, so an error denies access.
                SmartPreviewLogger.Error("[AuthorizationManager][IsAuthorizedCall] Cannot validate the request: ", ex);
            }
            finally
            {
                // Reset is signalled even after an exception, so once the cast has succeeded the
                // waiting thread is released.
                p.Reset.Set();
            }
        }

        private static bool ResolveAuth(SecurityContext securityContext, string documentpath)
        {
            // For css resources bypass authentication, no need to check for the file in the list
            if (String.Compare(documentpath, CssResource, true) == 0) return true;

            // Retrieve user id from context
            string userId = SmartPreview.Common.Contracts.ServiceContext.Current[USERIDENTIFIER].ToString();

            // Check if permissions are cached
            if (CachingManager.Instance.Get<PreviewState>(documentpath) != null
                && CachingManager.Instance.Get<PreviewState>(documentpath).UsersIds != null
                && CachingManager.Instance.Get<PreviewState>(documentpath).UsersIds.Contains(userId))
            {
                SmartPreviewLogger.Debug("[ResolveAuth] Grant permission entry for resource key '{0}' and user '{1}' was found in the security cache.", documentpath, userId);
                return true;
            }

            // Check permissions in SharePoint
            IEnumerable<string> grantPermissionDocument = CheckUserAccess(securityContext, new[] { documentpath });

            // Paths are compared case-insensitively, so a checker result of "Docs/A.docx" grants a
            // request for "docs/a.docx".
            bool isPermissionGranted = (grantPermissionDocument.Any(d => d.ToLower() == documentpath.ToLower()));
            // The final answer is the return value of CacheRunner.ValidateAccess, not
            // isPermissionGranted directly.
            return CacheRunner.ValidateAccess(documentpath, userId, isPermissionGranted);
        }
        #endregion

        public static IEnumerable<string> CheckUserAccess(SecurityContext securityContext, string[] documentpath)
        {
            SmartPreviewLogger.Trace("[CheckUserAccess] Method called for {0} document paths: '{1}'.", documentpath.Length, String.Join("\r\n", documentpath ?? new string[0]));

            // A new checker, with its configuration load, is built on every call.
            var checker = AccessCheckerFactory.GetInstance(securityContext);
            IEnumerable<string> result = checker.CheckUserAccess(documentpath);

            // The result may be null, because the SharePoint checker returns null without a client
            // context; this logging handles that case.
            SmartPreviewLogger.Trace("[CheckUserAccess] Method finished, returning {0} document paths: '{1}'.", result?.Count() ?? 0, String.Join("\r\n", result ?? new string[0]));
            return result;
        }

        public static void EnsureAndCachePermissionOverFiles(string[] paths, SecurityContext securityContext)
        {
            if (SkipPreloadPermissionsQuery)
                return;
            var results = new List<string>();
            try
            {
                _stopWatch.Restart();
                // If the checker throws, or returns null (which ToList rejects), the exception is
                // logged and results stays empty, so nothing is cached.
                results = CheckUserAccess(securityContext, paths).ToList();
                results = FilterResults(results, paths);
                _stopWatch.Stop();
                SmartPreviewLogger.Info("[PerformanceTracking][EnsureAndCachePermissionOverFiles] Time elapsed: {0} ms", _stopWatch.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                SmartPreviewLogger.Error("[AuthorizationManager][EnsureAndCachePermissionOverFiles] Cannot add the service response to cache: ", ex);
            }
            if (results != null && results.Any())
            {
                UpdateDocumentPermission(results, securityContext);
            }
        }
        
        /// <summary>
        /// Keeps, in the order of paths, the first checker result that equals each non-blank path
        /// or its URL-decoded form (ordinal, case-sensitive). For example, path "a%20b.docx"
        /// matches result "a b.docx", and the result string is the one kept. Paths with no match
        /// are dropped, and duplicate paths give duplicate entries.
        /// </summary>
        private static List<string> FilterResults(List<string> results, string[] paths)
        {
            var finals = new List<string>();
            foreach (var path in paths)
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                var result = results.FirstOrDefault(d => d.Equals(path) || d.Equals(HttpUtility.UrlDecode(path)));
                if (!string.IsNullOrWhiteSpace(result))
                {
                    finals.Add(result);
                }
            }

            return finals;
        }

        private static void UpdateDocumentPermission(List<string> documentPaths, SecurityContext securityContext)
        {
            if (documentPaths == null)
                return;
            // The user here is taken from securityContext.UserId, whereas ResolveAuth reads the id
            // from ServiceContext.Current.
            var userId = securityContext.UserId;

            foreach (var documentPath in documentPaths)
            {
                SmartPreviewLogger.Debug($"[UpdateDocumentPermission] For Key and userEmail: {documentPath}--> {userId}");
                CacheRunner.UpdatePreviewState(documentPath, userId);
            }

        }
    }
}
