/*
 * Holds the names of managed properties as string fields. The first three are readonly and
 * FilePathFieldName is a private constant. The remaining public static fields are writable, so any
 * caller can change one of those names for the whole process.
 */
using System.IO;
using RallaRen.Longitude.Common;
    

namespace RallaRen.Longitude.Common.SharepointProvider.Common
{
    public static class ManagedPropertiesConstants
    {
        public static readonly string LastModifiedTimeFieldName = "LastModifiedTime";
        public static readonly string ContentTypeFieldName = "ContentType";
        public static readonly string LongitudeContentTypeFieldName = "LngContentType";
        private const string FilePathFieldName = "FilePath";
    
        public static string LongitudeIdentifierFieldName = "LongitudeIdentifier";
        public static string ContentSourceFieldName = "ContentSource";
        public static string PathFieldName = "Path";
        public static string SessionIdentifierName = "SessionIdentifier";
        public static string FileSize = "Size";
        public static string LongitudeContentClassName = "LngContentClass";
    }
}
