namespace RallaRen.DocumentViewer.Service
{
	using System.IO.Compression;
	using System.Linq;
	using System.Security.Principal;
	using System.Web;
	using System.Web.Script.Serialization;

	using RallaRen.PreviewConsumption.Common;
	using RallaRen.PreviewConsumption.Common.Workspace;
	using RallaRen.PreviewConsumption.Processing;
	using RallaRen.PreviewConsumption.Processing.Workspace;

	/// <summary>
	/// Required compatibility mode makes HttpContext and the ASP.NET session available inside
	/// operations, and hosting without ASP.NET compatibility fails.
	/// </summary>
	[System.ServiceModel.Activation.AspNetCompatibilityRequirements(RequirementsMode = System.ServiceModel.Activation.AspNetCompatibilityRequirementsMode.Required)]
	public class WorkspaceService : IWorkspaceService
	{
		#region CONSTANTS
		/// <summary>
		/// These error texts are shared by all operations as the message returned to clients, so
		/// changing one changes what callers see.
		/// </summary>
		private static string WORKSPACE_GET = "An error occurred while getting the workspace objects.";
		private static string WORKSPACE_ADD = "An error occurred while adding the object to the workspace.";
		private static string WORKSPACE_DEL = "An error occurred while deleting the object from the workspace.";
		private static string WORKSPACE_EXP = "An error occurred while exporting the workspace items.";
		private static string WORKSPACE_GET_TAGS = "An error occurred while getting the tags of the workspace object.";
		private static string WORKSPACE_ADD_TAGS = "An error occurred while adding the tags to the workspace object.";
		#endregion
	}
}
