using System.Collections.Generic;

namespace RallaRen.Longitude.WebAdmin.Mvc.Models
{
    /// <summary>The import rule form of the CreateImportRule view.</summary>
    public class ImportRuleViewModel
    {
        public string Name { get; set; }
        public string DocumentUri { get; set; }
        public ComparisonType ComparisonType { get; set; }
        public ActionType ActionType { get; set; }
        public List<string> AllMIMETypes { get; set; }
        public List<string> SelectedMIMETypes { get; set; }
        public List<PreviewDatabaseViewModel> AllPreviewDatabases { get; set; }
        public PreviewDatabaseViewModel SelectedDatabase { get; set; }
    }
}

namespace RallaRen.Longitude.WebAdmin.Mvc
{
    /// <summary>How the rule form compares a document URL.</summary>
    public enum ComparisonType
    {
        MatchRegex
    }

    /// <summary>What the rule form does with a matching document.</summary>
    public enum ActionType
    {
        SetPreviewDatabase
    }
}
