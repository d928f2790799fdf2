using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace RallaRen.DocumentPreview.WebControls
{
	/// <summary>
	/// The document viewer on a page: for a browser that gets the HTML viewer it writes the viewer's
	/// container, its script includes (the viewer under HTMLPathPrefix, then the dependent scripts
	/// under JSResourcePath) and the startup script; for any other browser a notice.
	/// </summary>
	public class DocumentViewerControl : WebControl
	{
		public DocumentViewerControl(SupportedViewer supportedViewer)
			: base(HtmlTextWriterTag.Div)
		{
			SupportedViewer = supportedViewer;
		}

		public SupportedViewer SupportedViewer { get; }

		public string WebServiceUrl { get; set; }

		public string HTMLPathPrefix { get; set; }

		public string HTMLPreviewServiceUrl { get; set; }

		public string JSResourcePath { get; set; }

		public List<string> DependentScriptFiles { get; set; } = new List<string>();

		public string StartupScript { get; set; }

		/// <summary>The CSS class of the container, which the viewer script looks for.</summary>
		protected virtual string ViewerCssClass => "RallaRen_DocumentViewer";

		protected override void AddAttributesToRender(HtmlTextWriter writer)
		{
			base.AddAttributesToRender(writer);
			writer.AddAttribute(HtmlTextWriterAttribute.Class, ViewerCssClass);
			writer.AddAttribute("data-webserviceurl", WebServiceUrl);
			writer.AddAttribute("data-previewserviceurl", HTMLPreviewServiceUrl);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if (SupportedViewer != SupportedViewer.HTML)
			{
				writer.Write("<div class=\"RallaRen_NoPreview\">Previews are not supported in this browser.</div>");
				return;
			}
			base.Render(writer);
			WriteScriptInclude(writer, HTMLPathPrefix + "RallaRen.DocumentViewer.js");
			foreach (string script in DependentScriptFiles)
			{
				WriteScriptInclude(writer, JSResourcePath + script);
			}
			if (!string.IsNullOrEmpty(StartupScript))
			{
				writer.Write("<script type=\"text/javascript\">" + StartupScript + "</script>");
			}
		}

		private static void WriteScriptInclude(HtmlTextWriter writer, string url)
		{
			writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/javascript");
			writer.AddAttribute(HtmlTextWriterAttribute.Src, url);
			writer.RenderBeginTag(HtmlTextWriterTag.Script);
			writer.RenderEndTag();
		}
	}

	/// <summary>
	/// The viewer that opens in a flyout over search results instead of in the page.
	/// </summary>
	public class FlyoutDocumentViewerControl : DocumentViewerControl
	{
		public FlyoutDocumentViewerControl(SupportedViewer supportedViewer)
			: base(supportedViewer)
		{
		}

		protected override string ViewerCssClass => "RallaRen_DocumentViewer RallaRen_Flyout";
	}
}
