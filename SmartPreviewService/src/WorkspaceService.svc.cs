/*
 * Exposes workspace operations as a WCF service. Each operation forwards its arguments, apart from
 * the security context, to one ProcessRequestManager through HandleExceptions from FaultService
 * and returns the result as-is. Export operations get byte arrays back from the manager and wrap
 * them in MemoryStreams; the void export variants always throw NotSupportedException and point to
 * their stream versions. The static CurrentContext property reads the ServiceContextExtension
 * attached to the current WCF instance context.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using SmartPreview.Common.Configuration;
using SmartPreview.Common.Contracts;
using SmartPreview.Common.Entities;
using SmartPreview.Common.Utils;
using SmartPreviewService.Logging;
using SmartPreviewService.Managers;

namespace SmartPreviewService
{
    /// <summary>
    /// Allowed lets the service run whether or not the host enables ASP.NET compatibility mode.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class WorkspaceService : FaultService, IWorkspaceService
    {
        #region Members

        /// <summary>
        /// Created with the service instance and shared by all of its operations.
        /// </summary>
        private readonly ProcessRequestManager _requestManager = new ProcessRequestManager();

        #endregion

        #region Properties

        /// <summary>
        /// Never returns null: outside a WCF operation, or when no extension is attached, it
        /// returns a new ServiceContextExtension that is not added to the instance context.
        /// </summary>
        public static ServiceContextExtension CurrentContext
        {
            get
            {
                if (OperationContext.Current == null || OperationContext.Current.InstanceContext == null) return new ServiceContextExtension();
                
                ServiceContextExtension retVal = null;

                try
                {
                    // Any exception from the lookup is swallowed and treated like a missing
                    // extension.
                    retVal = OperationContext.Current.InstanceContext.Extensions.Find<ServiceContextExtension>();
                }
                catch 
                {
                }

                if (retVal == null) retVal = new ServiceContextExtension();

                return retVal;
            }
        }

        #endregion

        #region Public Methods

        public string GetWorkspaceObjects(string searchTag, string securityContext)
        {
            // securityContext is not passed on; only the search tag reaches the manager.
            return HandleExceptions(() => _requestManager.GetWorkspaceObjects(searchTag));
        }

        public string AddWorkspaceObject(string date, string type, string value, string securityContext)
        {
            return HandleExceptions(() => _requestManager.AddWorkspaceObject(date, type, value));
        }

        public string DeleteWorkspaceObjects(string[] objectList, string securityContext)
        {
            return HandleExceptions(() => _requestManager.DeleteWorkspaceObjects(objectList));
        }

        public Stream ExportToZipStream(string selectedWorkspaceItems, string securityContext)
        {
            // The returned bytes are wrapped in a stream positioned at 0, which lets this method
            // return data where the void ExportToZip cannot.
            var binaryData = HandleExceptions(() => _requestManager.ExportToZip(selectedWorkspaceItems));

            return new MemoryStream(binaryData);
        }

        public Stream ExportToWordStream(string selectedWorkspaceItems, string securityContext)
        {
            var binaryData = HandleExceptions(() => _requestManager.ExportToWord(selectedWorkspaceItems));

            return new MemoryStream(binaryData);
        }

        public Stream ExportToExcelStream(string templateUri, ExportableWorkspaceObject[] selectedWorkspaceItems, string securityContext)
        {
            // Logs the item count before the export starts, so the count appears even if the
            // export later fails.
            PreviewLogger.Instance.Debug(string.Format("[ExportToExcelStream] Method called for {0} workspace items.",
                selectedWorkspaceItems.Length));

            foreach (var workspaceItem in selectedWorkspaceItems)
            {
                // Each item's metadata is rendered as "key: value" pairs joined by ", ", so two
                // properties give "[Author: A, Pages: 3]".
                PreviewLogger.Instance.Debug(string.Format("[ExportToExcelStream] Workspace item index: {0}, metadata properties: [{1}].",
                    workspaceItem.WorkspaceObjectIndex, string.Join(", ", workspaceItem.MetadataProperties.Select(x => x.Key + ": " + x.Value).ToArray())));
            }

            // Unlike the other exports, this one takes the template URI and typed items rather
            // than a serialized string.
            var binaryData = HandleExceptions(() => _requestManager.ExportToExcel(templateUri, selectedWorkspaceItems));

            return new MemoryStream(binaryData);
        }

        public Stream ExportToPowerPointStream(string selectedWorkspaceItems, string securityContext)
        {
            var binaryData = HandleExceptions(() => _requestManager.ExportToPowerPoint(selectedWorkspaceItems));

            return new MemoryStream(binaryData);
        }

        public string UpdateObjectOrder(string[] objectList, string securityContext)
        {
            return HandleExceptions(() => _requestManager.UpdateObjectOrder(objectList));
        }

        public string AddTags(string wsObjectValue, string tagsList, string securityContext)
        {
            // Both the object value and the tag list are forwarded as strings, with no parsing
            // here.
            return HandleExceptions(() => _requestManager.AddTags(wsObjectValue, tagsList));
        }

        public string GetTags(string wsObjectValue, string securityContext)
        {
            return HandleExceptions(() => _requestManager.GetTags(wsObjectValue));
        }

        public string GetAvailableTags(string securityContext)
        {
            // Takes no arguments besides the security context, which is not used.
            return HandleExceptions(() => _requestManager.GetAvailableTags());
        }

        /// <summary>
        /// Has no body; a call returns without touching the manager.
        /// </summary>
        public void Preflight() { }

        #endregion

        #region Not Implemented Methods

        /// <summary>
        /// This calls will fail since the signature has the return type as void. The associated method that has to be 
        /// called instead is ExportToZipStream
        /// </summary>
        public void ExportToZip(string selectedWorkspaceItems, string securityContext)
        {
            // Always throws, naming ExportToZipStream as the operation to use.
            throw new NotSupportedException("Use ExportToZipStream method");
        }

        /// <summary>
        /// This calls will fail since the signature has the return type as void. The associated method that has to be 
        /// called instead is ExportToWordStream
        /// </summary>
        public void ExportToWord(string selectedWorkspaceItems, string securityContext)
        {
            throw new NotSupportedException("Use ExportToWordStream method");
        }

        /// <summary>
        /// This calls will fail since the signature has the return type as void. The associated method that has to be 
        /// called instead is ExportToExcelStream
        /// </summary>
        public void ExportToExcel(string templateUri, string selectedWorkspaceItems, string securityContext)
        {
            throw new NotSupportedException("Use ExportToExcelStream method");
        }

        /// <summary>
        /// This calls will fail since the signature has the return type as void. The associated method that has to be 
        /// called instead is ExportToPowerPointStream
        /// </summary>
        public void ExportToPowerPoint(string selectedWorkspaceItems, string securityContext)
        {
            throw new NotSupportedException("Use ExportToPowerPointStream method");
        }

        #endregion
    }
}
