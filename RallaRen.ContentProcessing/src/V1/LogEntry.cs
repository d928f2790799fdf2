/*
 * Pairs a LogLevel with message text as a data-contract log record.
 */
using System.Runtime.Serialization;

namespace RallaRen.ContentProcessing.V1
{
    [DataContract]
    public sealed class LogEntry
    {
        [DataMember] public LogLevel Level { get; set; }
        [DataMember] public string Message { get; set; }
    }
}
