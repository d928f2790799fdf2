using RallaRen;
using RallaRen.Converters.PDF.Bookmarks;

// The conversion engine finds a listeners assembly's listener types through this attribute.
[assembly: ConverterListenerDefinition(typeof(PDFTableExtractor))]
