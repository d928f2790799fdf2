using System.Collections.Generic;
using RallaRen.Library.Entities;
using RallaRen.LongitudePreviewServices.CommonInterfaces;
using RallaRen.LongitudePreviewServices.LongitudeServiceClientInterface;

namespace RallaRen.LongitudePreviewServices.PreviewService.Interfaces
{
    /// <summary>Decides, per document, whether its preview is stored, generated on the fly, queued or excluded.</summary>
    public interface IPreviewStatusHelper
    {
        void Initialize(IUnityContainerLoader unityContainer);
        Dictionary<string, ActionType> GetPreviewsStatuses(List<DocumentInformation> docInfo);
        Dictionary<string, ActionType> GetPreviewsStatuses(IEnumerable<DocumentInformation> docInfo, DocumentsInformationQueryResult documentsInformation);
    }
}
