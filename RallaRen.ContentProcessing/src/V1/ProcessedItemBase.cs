/*
 * Extends ItemBase with a serialized array of log entries and an optional integer error code.
 */
using System;
using System.Runtime.Serialization;

namespace RallaRen.ContentProcessing.V1
{
    [Serializable]
    [DataContract(Namespace = "")]
    public class ProcessedItemBase : ItemBase
    {
        [DataMember] public LogEntry[] Logs { get; set; }

        [DataMember(Name = "ErrorCode", IsRequired = false)]
        public int ErrorCode { get; set; }
    }
}
