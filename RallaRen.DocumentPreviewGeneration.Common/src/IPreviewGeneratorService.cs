/*
 * Declares the WCF contract through which a file transfer request is sent and a generated preview
 * result is returned to the caller.
 */
using RallaRen.LongitudePreviewServices.LongitudeServiceClientInterface;
using System.ServiceModel;

namespace RallaRen.DocumentPreviewGeneration.Common
{
    [ServiceContract()]
    public interface IPreviewGeneratorService
    {
        /// <summary>
        /// Request-reply call; a fault carries a PreviewGenerationResult too.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        [FaultContract(typeof(PreviewGenerationResult))]
        PreviewGenerationResult DataForPreview(FileTransferRequest request);
    }
}
