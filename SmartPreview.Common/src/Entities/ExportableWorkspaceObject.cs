using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SmartPreview.Common.Entities
{
    /// <summary>
    /// A workspace object picked for an Excel export: its position in the workspace and the
    /// metadata values (property name to value) to write for it.
    /// </summary>
    [DataContract]
    public class ExportableWorkspaceObject
    {
        [DataMember]
        public int WorkspaceObjectIndex { get; set; }

        [DataMember]
        public Dictionary<string, string> MetadataProperties { get; set; }

        public ExportableWorkspaceObject(int workspaceObjectIndex)
        {
            WorkspaceObjectIndex = workspaceObjectIndex;
            MetadataProperties = new Dictionary<string, string>();
        }
    }
}
