/*
 * A log line of a processed item: its level and its message text.
 */
using System.Runtime.Serialization;

namespace RallaRen.ContentProcessing
{
    [DataContract(Namespace = "")]
    public class LogEntry
    {
        [DataMember] public LogLevel Level { get; set; }
        [DataMember] public string Message { get; set; }
    }
}
