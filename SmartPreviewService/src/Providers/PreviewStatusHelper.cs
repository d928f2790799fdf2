using System.Collections.Generic;
using RallaRen.LongitudePreviewServices.LongitudeServiceClientInterface;
using RallaRen.Library.Entities;
using RallaRen.LongitudePreviewServices.CommonInterfaces;

namespace SmartPreviewService.Providers
{
    /// <summary>
    /// Provides the readiness status of previews from the document information
    /// </summary>
    public class PreviewStatusHelper : RallaRen.LongitudePreviewServices.PreviewService.Interfaces.IPreviewStatusHelper
    {
        #region Public Methods

        /// <summary>
        /// Get a list of all document's preview readiness statuses
        /// </summary>
        /// <param name="docInfo">List of document information</param>
        /// <param name="documentsInformation">Readiness of all files from industry server</param>
        /// <returns>Key-value pair of document's preview readiness</returns>
        public Dictionary<string, ActionType> GetPreviewsStatuses(IEnumerable<DocumentInformation> docInfo, DocumentsInformationQueryResult documentsInformation)
        {
            // Always returns an empty dictionary and ignores both arguments, so callers see no
            // statuses.
            return new Dictionary<string, ActionType>();
        }

        /// <summary>
        /// Get a list of all document's preview readiness statuses
        /// </summary>
        /// <param name="docInfo">List of document information</param>
        /// <returns>Key-value pair of document's preview readiness</returns>
        public Dictionary<string, ActionType> GetPreviewsStatuses(List<DocumentInformation> docInfo)
        {
            // This method is not implemented - SPO doesn't supply size and last modified date properties
            return new Dictionary<string, ActionType>();
        }

        /// <summary>
        /// Nothing is stored from the container, so calling this has no effect.
        /// </summary>
        public void Initialize(IUnityContainerLoader unityContainer)
        {
            // no need for initialization
        }

        #endregion Public Methods
    }
}
