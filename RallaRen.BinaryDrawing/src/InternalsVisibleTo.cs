// The DOC, PPT and XLS converters draw their shapes through the binary drawing classes, which are internal.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RallaRen.Converters.Doc")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RallaRen.Converters.Ppt")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RallaRen.Converters.Xls")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("BinaryFormats.Tests")]
