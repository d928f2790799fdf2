/*
 * Defines the contract for generating a preview on demand: the caller streams one file in a
 * FileTransferRequest, and DataForPreview answers with a PreviewPackageData holding the container
 * id, its full-text catalog and per-document metadata. The file name and URI travel as message
 * headers, so the body holds only the stream. A failure comes back as a fault carrying
 * PreviewGenerationFaultInformation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace RallaRen.LongitudePreviewServices.LongitudeServiceClientInterface
{
    /// <summary>The on-demand preview generation service: a file in, its preview package out.</summary>
    [ServiceContract]
    public interface IPreviewGeneratorHelperService
    {
        /// <summary>
        /// The FaultContract lets the service return a typed fault whose detail is a
        /// PreviewGenerationFaultInformation, which a WCF client receives as FaultException of that
        /// type.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(PreviewGenerationFaultInformation))]
        PreviewPackageData DataForPreview(FileTransferRequest request);
    }

    /// <summary>A file streamed to the preview generator; name and URI travel as headers.</summary>
    [MessageContract]
    public class FileTransferRequest : IDisposable
    {
        /// <summary>
        /// MustUnderstand set to true makes the receiver reject the message unless it processes
        /// this header.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public string FileName { get; set; }

        [MessageHeader(MustUnderstand = true)]
        public string DocumentUri { get; set; }

        /// <summary>
        /// A WCF streamed message carries its stream as the only body member, which is why the name
        /// and URI are headers.
        /// </summary>
        [MessageBodyMember(Order = 1)]
        public Stream Data { get; set; }

        /// <summary>
        /// The request owns its stream: Dispose closes it and clears the property, so a second
        /// Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (Data != null)
            {
                Data.Close();
                Data = null;
            }
        }
    }

    /// <summary>A generated preview: the container's id, its full-text index and its documents.</summary>
    [DataContract]
    public class PreviewPackageData
    {
        [DataMember] public int DocumentContainerId { get; set; }
        [DataMember] public byte[] DocumentFullTextCatalog { get; set; }
        /// <summary>
        /// Holds one entry per document in the container, each with its Lucene id, page count, file
        /// name and key/value metadata.
        /// </summary>
        [DataMember] public List<DocumentMetaData> Documents { get; set; }
    }

    [DataContract]
    public class DocumentMetaData
    {
        [DataMember] public int LuceneDocumentId { get; set; }
        [DataMember] public int PageCount { get; set; }
        [DataMember] public string FileName { get; set; }
        [DataMember] public byte DocumentStemmer { get; set; }
        [DataMember] public List<DocumentMetadataItem> Metadata { get; set; }
    }

    [DataContract]
    public class DocumentMetadataItem
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Key { get; set; }
        [DataMember] public string Value { get; set; }
    }

    [DataContract]
    public class PreviewGenerationFaultInformation
    {
        [DataMember] public string Message { get; set; }
        [DataMember] public string Details { get; set; }
    }
}
