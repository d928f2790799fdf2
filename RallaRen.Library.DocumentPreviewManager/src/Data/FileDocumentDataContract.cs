/*
 * Message carrying one file document, declared known as FileDocument for serialization, plus a
 * Terminate flag; GetNextDocument in IDocumentQueueManager returns it.
 */
using System.Runtime.Serialization;
using RallaRen.Library.Entities.Enums;
using RallaRen.Longitude.Import;
using RallaRen.Longitude;
using RallaRen.Longitude.Converter;

namespace RallaRen.Library.DocumentPreviewManager.Data
{
    [DataContract]
    [KnownType( typeof( FileDocument ) )]
    public class FileDocumentDataContract
    {
        [DataMember]
        public IFileDocument Document { get; set; }

        [DataMember]
        public bool Terminate { get; set; }
    }
}
