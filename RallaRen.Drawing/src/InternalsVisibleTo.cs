// The DOCX, PPTX and XLSX converters use the drawing converters, which are internal.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RallaRen.DocX")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RallaRen.PptX")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RallaRen.XlsX")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Conversion.Tests")]
// The binary chart helper lays out charts of .xls files through the chart converter.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RallaRen.BinaryDrawing")]
