/*
 * Saves an uploaded file into a subfolder of the Documents upload area, then redirects back to the
 * referring page with the folder and document path in the query string. Page_Load runs before the
 * button handler on every request. It records the referrer once, defaults the folder name to
 * "Default", checks that the resolved folder stays inside the upload root, and creates it.
 * SubmitButton_Click relies on m_outDir from that step, and a null value there means the folder
 * was rejected.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using RallaRen.PreviewConsumption.Common;

namespace RallaRen.DocumentViewer.Service
{
	public partial class Default : System.Web.UI.Page
	{
		protected string m_outDir;
		protected string m_uploadDir = "Documents";

		/// <summary>
		/// Collapses each run of invalid file-name characters, plus signs, apostrophes and spaces
		/// into one underscore; e.g. "my report+v2.pdf" becomes "my_report_v2.pdf".
		/// </summary>
		private static string MakeValidFileName(string name)
		{
			string invalidChars = Regex.Escape(new string(Path.GetInvalidFileNameChars()) + @"+' ");
			string invalidReStr = string.Format(@"[{0}]+", invalidChars);
			return Regex.Replace(name, invalidReStr, "_");
		}

		/// <summary>
		/// Requires a separator after the root, so "C:\site\DocumentsX" is rejected under root
		/// "C:\site\Documents" even though it starts with the same text.
		/// </summary>
		private static bool IsWithinFolder(string baseDir, string path)
		{
			string root = baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			string target = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			return string.Equals(target, root, StringComparison.OrdinalIgnoreCase)
				|| target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
		}

		// *************************************
		// PAGE HANDLERS
		// *************************************
		protected void Page_Load(object sender, EventArgs e)
		{
			// The referrer is stored only once per session, so postbacks from this page don't
			// overwrite it with this page's own address.
			if (HttpContext.Current.Session["Referer"] == null && HttpContext.Current.Request.UrlReferrer != null)
			{
				string referer = HttpContext.Current.Request.UrlReferrer.ToString();
				if (HttpContext.Current.Request.UrlReferrer.Query.Length > 0)
				{
					// Removes the decoded query from the decoded URL, leaving the base address
					// that SubmitButton_Click redirects to.
					referer = Server.UrlDecode(referer).Replace(Server.UrlDecode(HttpContext.Current.Request.UrlReferrer.Query), "");
				}
				HttpContext.Current.Session["Referer"] = referer;
			}

			ClearErrorMessage();
			if (FolderName.Text.Length == 0)
			{
				FolderName.Text = "Default";
			}
			// GetFullPath resolves ".." segments in the typed folder name before the containment
			// check.
			string baseDir = Path.GetFullPath(MapPath("~/" + m_uploadDir));
			string outDir = Path.GetFullPath(Path.Combine(baseDir, FolderName.Text));
			if (!IsWithinFolder(baseDir, outDir))
			{
				// Null tells SubmitButton_Click to refuse the upload.
				m_outDir = null;
				ShowErrorMessage("Invalid folder name");
				return;
			}
			m_outDir = outDir;
			Directory.CreateDirectory(m_outDir);
		}

		protected void SubmitButton_Click(object sender, EventArgs e)
		{
			ClearErrorMessage();
			if (FileUpload1.HasFile)
			{
				if (m_outDir == null)
				{
					ShowErrorMessage("Invalid folder name");
					return;
				}
				// The client-supplied name is sanitised before it is combined with the
				// already-checked folder.
				var file = Path.GetFileName(MakeValidFileName(FileUpload1.FileName));
				var fullPath = Path.Combine(m_outDir, file);
				FileUpload1.SaveAs(fullPath);

				// Now go to the processed page with the document path
				Response.Redirect(HttpContext.Current.Session["Referer"] + "?folder=" + HttpUtility.UrlEncode(FolderName.Text) + "&docName=" + m_uploadDir + "%2F" + HttpUtility.UrlEncode(FolderName.Text) + "%2F" + HttpUtility.UrlEncode(file));
			}
			else
			{
				ShowErrorMessage("No files selected for upload");
			}
		}

		// *************************************
		// ERROR/STATUS MESSAGE HELPERS
		// ************************************
		protected void ShowErrorMessage(string str)
		{
			ErrorLabel1.Text = str;
			ErrorLabel1.Visible = true;
		}

		protected void ClearErrorMessage()
		{
			ErrorLabel1.Visible = false;
			ErrorLabel1.Text = null;
		}
	}
}
