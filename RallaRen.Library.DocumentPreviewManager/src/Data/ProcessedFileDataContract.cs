using System.Runtime.Serialization;
using RallaRen.Library.Entities.Enums;
using RallaRen.Longitude.Import;
using RallaRen.Longitude;
using RallaRen.Longitude.Converter;

namespace RallaRen.Library.DocumentPreviewManager.Data
{
    /// <summary>
    /// Class is used for serializing and sending processed document information
    /// </summary>
    [DataContract]
    [KnownType( typeof( Longitude.FileDocument ) )]
    [KnownType( typeof( FileProcessedEventArgs ) )]
    public class ProcessedFileDataContract
    {
        [DataMember]
        public FileProcessedEventArgs ProcessedFileEventArgs { get; set; }
    }
}
