// The PDF object model and reader are internal; the tests parse and decode through them directly.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Pdf.Tests")]
