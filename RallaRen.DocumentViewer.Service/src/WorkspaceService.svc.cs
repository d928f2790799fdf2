/*
 * Exposes workspace objects, their order and their tags, and exports them to Zip, Word, Excel and
 * PowerPoint files, passing each request to PreviewConsumptionManager. Operations that return text
 * run through Run, which answers an exception with JSON error text in place of the result. Export
 * operations instead write the produced bytes to the current HTTP response as a file download;
 * they log failures and answer with a status code. Object lists arrive as JSON strings and are
 * deserialized with the shared serializer.
 */
namespace RallaRen.DocumentViewer.Service
{
	using System.IO.Compression;
	using System.Linq;
	using System.Security.Principal;
	using System.Web;
	using System.Web.Script.Serialization;

	using RallaRen.PreviewConsumption.Common;
	using RallaRen.PreviewConsumption.Processing;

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

		private readonly JavaScriptSerializer m_JsonSerializer = new JavaScriptSerializer();

		public string GetWorkspaceObjects(string searchTag)
		{
			return Run(() => m_JsonSerializer.Serialize(PreviewConsumptionManager.GetWorkspaceObjects(searchTag)), WORKSPACE_GET);
		}

		/// <summary>Answers the stored item's value (with its snippet id), or "False".</summary>
		public string AddWorkspaceObject(string date, string type, string value)
		{
			return Run(() =>
			{
				var workspaceObject = new WorkspaceObject(date, type, value);
				// When the manager refuses the add, the reply is the literal text False rather
				// than an error, so clients must check for that string.
				return PreviewConsumptionManager.AddWorkspaceObject(workspaceObject) ? workspaceObject.value : bool.FalseString;
			}, WORKSPACE_ADD);
		}

		public string DeleteWorkspaceObjects(string[] objectList)
		{
			// The manager's boolean is returned as the text True or False.
			return Run(() => PreviewConsumptionManager.DeleteWorkspaceObjects(ToWorkspaceObjects(objectList)).ToString(), WORKSPACE_DEL);
		}

		public void ExportToZip(string selectedWorkspaceItems)
		{
			Export(() => PreviewConsumptionManager.ExportToZip(selectedWorkspaceItems), "application/zip", "Workspace.zip");
		}

		public void ExportToWord(string selectedWorkspaceItems)
		{
			Export(() => PreviewConsumptionManager.ExportToWord(selectedWorkspaceItems), "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "Workspace.docx");
		}

		/// <summary>selectedWorkspaceItems lists the orders of the items to export, comma-separated.</summary>
		public void ExportToExcel(string templateUri, string selectedWorkspaceItems)
		{
			// A null selection gives no items. For "3,1,,5" the empty entry is dropped and items
			// are built for orders 3, 1 and 5, each with an empty field dictionary. A non-numeric
			// entry makes int.Parse throw here, before Export runs, so Export neither logs that
			// error nor turns it into a 500.
			var items = (selectedWorkspaceItems ?? string.Empty).Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)
				.Select(x => new ExcelExportableWorkspaceObject(int.Parse(x), new System.Collections.Generic.Dictionary<string, string>())).ToArray();
			Export(() => PreviewConsumptionManager.ExportToExcel(templateUri, items), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Workspace.xlsx");
		}

		public void ExportToPowerPoint(string selectedWorkspaceItems)
		{
			Export(() => PreviewConsumptionManager.ExportToPowerPoint(selectedWorkspaceItems), "application/vnd.openxmlformats-officedocument.presentationml.presentation", "Workspace.pptx");
		}

		public string UpdateObjectOrder(string[] objectList)
		{
			return Run(() => PreviewConsumptionManager.UpdateWorkspaceOrder(ToWorkspaceObjects(objectList)).ToString(), WORKSPACE_GET);
		}

		public string AddTags(string wsObjectValue, string tagsList)
		{
			// Only the value identifies the object, so date and type are left empty.
			return Run(() => PreviewConsumptionManager.AddObjectTags(new WorkspaceObject("", "", wsObjectValue), tagsList).ToString(), WORKSPACE_ADD_TAGS);
		}

		public string GetTags(string wsObjectValue)
		{
			return Run(() => PreviewConsumptionManager.GetObjectTags(new WorkspaceObject("", "", wsObjectValue)), WORKSPACE_GET_TAGS);
		}

		public string GetAvailableTags()
		{
			return Run(() => m_JsonSerializer.Serialize(PreviewConsumptionManager.GetAvailableTags()), WORKSPACE_GET_TAGS);
		}

		private System.Collections.Generic.IEnumerable<WorkspaceObject> ToWorkspaceObjects(string[] objectList)
		{
			// ToList deserializes every entry before the manager is called, so one malformed entry
			// fails the whole call inside Run before any object is passed on.
			return objectList.Select(o => m_JsonSerializer.Deserialize<WorkspaceObject>(o)).ToList();
		}

		private static string Run(System.Func<string> operation, string errorMessage)
		{
			try
			{
				return operation();
			}
			catch (System.Exception ex)
			{
				// The error text is returned as the normal reply, so callers tell success from
				// failure by its content.
				return JSONError.Get(errorMessage, ex, PreviewConsumptionManager.PreviewConsumptionLogger.Error);
			}
		}

		/// <summary>Writes the export as a download; an export that fails or is empty answers 500.</summary>
		private static void Export(System.Func<byte[]> export, string contentType, string fileName)
		{
			var response = HttpContext.Current.Response;
			byte[] data = null;
			try
			{
				data = export();
			}
			catch (System.Exception ex)
			{
				PreviewConsumptionManager.PreviewConsumptionLogger.Error(WORKSPACE_EXP, ex);
			}
			// Only null leads to a 500; a zero-length array is sent as an empty attachment with
			// the usual headers.
			if (data == null)
			{
				response.StatusCode = 500;
				return;
			}
			response.ContentType = contentType;
			// The attachment disposition makes browsers download the body under the given file
			// name; these headers are set only after a successful export, so a 500 reply carries
			// none of them.
			response.AddHeader("Content-Disposition", "attachment; filename=" + fileName);
			response.OutputStream.Write(data, 0, data.Length);
		}
	}
}
