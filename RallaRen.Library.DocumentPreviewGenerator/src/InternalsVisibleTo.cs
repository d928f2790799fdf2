// lets the tests build a document container through DocumentContainerBuilder
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("SmartPreview.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Storage.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("PreviewServices.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("SharePoint.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("LongitudePrograms.Tests")]
