/*
 * Declares the workspace contract and the data types that cross it. A provider hands out an
 * IWorkspace, whose methods take and return WorkspaceObject items and tag counts, and return
 * exports as byte arrays. The classes here only hold data and implement no workspace behaviour.
 */
using System.Collections.Generic;

namespace RallaRen.PreviewConsumption.Common
{
    public interface IWorkspaceProvider
    {
        IWorkspace GetWorkspace();
    }

    /// <summary>The user's workspace (research notebook): saved pages and snippets, tags and exports.</summary>
    public interface IWorkspace
    {
        IEnumerable<WorkspaceObject> GetWorkspaceObjects(string searchTag);
        bool AddWorkspaceObject(WorkspaceObject wsObj);
        int DeleteWorkspaceObjects(IEnumerable<WorkspaceObject> objectList);
        /// <summary>
        /// The Zip, Word and PowerPoint exports take the selection as one string. The Excel export
        /// takes typed items and a template URI instead.
        /// </summary>
        byte[] ExportToZip(string selectedWorkspaceItems);
        byte[] ExportToWord(string selectedWorkspaceItems);
        byte[] ExportToExcel(string templateUri, ExcelExportableWorkspaceObject[] selectedWorkspaceItems);
        byte[] ExportToPowerPoint(string selectedWorkspaceItems);
        bool UpdateObjectOrder(IEnumerable<WorkspaceObject> objectList);
        bool AddTags(WorkspaceObject workspaceObject, string tagsList);
        string GetTags(WorkspaceObject workspaceObject);
        IEnumerable<WorkspaceTagInfo> GetAvailableTags();
    }

    /// <summary>A workspace item as the browser sends and receives it (lower-case JSON names).</summary>
    public class WorkspaceObject
    {
        /// <summary>
        /// A parameterless constructor lets serializers create the object and then set its
        /// properties.
        /// </summary>
        public WorkspaceObject()
        {
        }

        /// <summary>
        /// order is not set here and stays null until it is assigned.
        /// </summary>
        public WorkspaceObject(string date, string type, string value)
        {
            this.date = date;
            this.type = type;
            this.value = value;
        }

        public string date { get; set; }
        public string type { get; set; }
        /// <summary>A serialized <see cref="WorkspacePageValue"/>.</summary>
        public string value { get; set; }
        /// <summary>
        /// Held as text rather than a number, like the other fields.
        /// </summary>
        public string order { get; set; }
    }

    public class WorkspaceTagInfo
    {
        public string tag { get; set; }
        public int refCount { get; set; }
    }

    public enum ItemType
    {
        /// <summary>
        /// Page is 1, so the default enum value 0 matches no named member.
        /// </summary>
        Page = 1
    }

    /// <summary>A workspace item picked for the Excel export, with the document properties to fill in.</summary>
    public class ExcelExportableWorkspaceObject
    {
        /// <summary>
        /// Both values are stored as given, with no copying or null check.
        /// </summary>
        public ExcelExportableWorkspaceObject(int workspaceObjectIndex, Dictionary<string, string> metadataProperties)
        {
            WorkspaceObjectIndex = workspaceObjectIndex;
            MetadataProperties = metadataProperties;
        }

        public int WorkspaceObjectIndex { get; set; }
        public Dictionary<string, string> MetadataProperties { get; set; }
    }
}
