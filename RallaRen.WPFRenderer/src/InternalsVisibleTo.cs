// The HTML output (RallaRen.DocumentConversion.HtmlOutput) drives the page parser and page object model directly.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RallaRen.DocumentConversion.HtmlOutput")]
