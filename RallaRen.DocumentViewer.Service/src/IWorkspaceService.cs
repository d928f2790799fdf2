namespace RallaRen.DocumentViewer.Service
{
	using System;
	using System.ServiceModel;
	using System.ServiceModel.Activation;
	using System.ServiceModel.Web;

	/// <summary>
	/// Operation names and templates form the client URL contract; renaming any of them breaks
	/// existing JavaScript callers.
	/// </summary>
	[ServiceContract]
	public interface IWorkspaceService
	{
		/// <summary>
		/// Gets all objects in the user's workspace.
		/// </summary>
		/// <returns>A JSON string containing a list of the workspace objects.</returns>
		[OperationContract]
		[WebGet(UriTemplate = "workspaceObjects/?searchTerm={searchTag}", ResponseFormat = WebMessageFormat.Json)]
		string GetWorkspaceObjects(string searchTag);

		/// <summary>
		/// Adds an object to the workspace.
		/// </summary>
		/// <param name="date">The date (use the Javascript date construtor to generate this value).</param>
		/// <param name="type">The workspace object type (highlight or source-page).</param>
		/// <param name="value">The workspace object value (document name or highlight id).</param>
		/// <returns>A JSON string containing the result of the add to workspace operation.</returns>
		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "addWorkspaceObject/", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
		string AddWorkspaceObject(string date, string type, string value);

		/// <summary>
		/// Deletes objects from the workspace.
		/// </summary>
		/// <param name="objectList">The list of items to delete {date, value}.</param>
		/// <returns>A JSON string containing the result of the delete from workspace operation.</returns>
		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "deleteWorkspaceObjects/", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
		string DeleteWorkspaceObjects(string[] objectList);

		/// <summary>
		/// Exports the workspace to a zip file.
		/// </summary>
		[OperationContract]
		[WebGet(UriTemplate = "exportToZip/?selectedItems={selectedWorkspaceItems}")]
		void ExportToZip(string selectedWorkspaceItems);

		/// <summary>
		/// Exports the workspace to a word file.
		/// </summary>
		[OperationContract]
		[WebGet(UriTemplate = "exportToWord/?selectedItems={selectedWorkspaceItems}")]
		void ExportToWord(string selectedWorkspaceItems);

		/// <summary>
		/// Exports the workspace to an excel file.
		/// </summary>
		[OperationContract]
		[WebGet(UriTemplate = "exportToExcel/?selectedItems={selectedWorkspaceItems}&templateUri={templateUri}")]
		void ExportToExcel(string templateUri, string selectedWorkspaceItems);

		/// <summary>
		/// Exports the workspace to a powerpoint file.
		/// </summary>
		[OperationContract]
		[WebGet(UriTemplate = "exportToPowerPoint/?selectedItems={selectedWorkspaceItems}")]
		void ExportToPowerPoint(string selectedWorkspaceItems);

		/// <summary>
		/// Updates the object's order in the workspace DB.
		/// </summary>
		/// <param name="objectList">The list of items { date, value }.</param>
		/// <returns>A JSON string containing the result of the update object's order operation.</returns>
		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "updateObjectOrder/", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
		string UpdateObjectOrder(string[] objectList);

		/// <summary>
		/// Add Tags to workspace object
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "addTags/", Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Json)]
		string AddTags(string wsObjectValue, string tagsList);

		/// <summary>
		/// Gets the tags of a workspace object
		/// </summary>
		/// <param name="wsObjectValue">The workspace object value (document name or highlight id).</param>
		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "getTags/", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
		string GetTags(string wsObjectValue);

		/// <summary>
		/// Gets the available tags in the system
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST", UriTemplate = "getAvailableTags/", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
		string GetAvailableTags();
	}
}
