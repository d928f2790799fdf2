namespace RallaRen.DocumentViewer.Service
{
	public partial class Default
	{
		protected global::System.Web.UI.HtmlControls.HtmlForm form1;

		protected global::System.Web.UI.WebControls.FileUpload FileUpload1;

		protected global::System.Web.UI.WebControls.TextBox FolderName;

		protected global::System.Web.UI.WebControls.Button SubmitButton;

		protected global::System.Web.UI.WebControls.Label ErrorLabel1;
	}
}
