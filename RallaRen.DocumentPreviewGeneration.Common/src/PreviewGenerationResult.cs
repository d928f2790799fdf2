/*
 * Defines the WCF message returned for a preview request. The preview package travels as the
 * message body, while the error text, processing status and two optional flags travel as message
 * headers.
 */
using RallaRen.LongitudePreviewServices.LongitudeServiceClientInterface;
using System.ServiceModel;
using RallaRen.Library.Entities.Enums;

namespace RallaRen.DocumentPreviewGeneration.Common
{
    [MessageContract]
    public class PreviewGenerationResult
    {
        [MessageBodyMember]
        public PreviewPackageData PreviewData { get; set; }
        [MessageHeader]
        public string ErrorMessage { get; set; }
        [MessageHeader]
        public string ErrorDetails { get; set; }
        [MessageHeader]
        public ProcessedFileStatus Status { get; set; }
        [MessageHeader]
        public bool? BeOCRed { get; set; }
        [MessageHeader]
        public bool? HasAttachments { get; set; }
    }
}
