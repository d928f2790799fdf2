/*
 * Two rendering modes, Html and Svg, plus three URI string fields.
 */
namespace RallaRen.DocumentConversion.HtmlOutput
{
	public enum RenderingMode
	{
		Html,
		Svg
	}

	public struct HtmlRenderingParameters
	{
		public string PageCssUri;
		public string PageJsUri;
		public string ImagesBaseUri;
	}
}
