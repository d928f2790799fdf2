using System;
using System.IO;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;
using RallaRen.DocumentConversion;

namespace RallaRen
{
    /// <summary>
    /// Opens the package (after cleaning it when it does not open as it is), prepares its styles,
    /// lists and properties, and writes the flow document. Holds the unit conversions of WordprocessingML.
    /// </summary>
    internal static class DocXConverterImpl
    {
        /// <summary>Twentieths of a point to pixels at 96 dpi.</summary>
        internal static readonly float TWIPS_TO_PX = 1 / 15f;

        /// <summary>Half points (font sizes) to pixels at 96 dpi.</summary>
        internal static readonly float HALFPOINTS_TO_PX = 2 / 3f;

        /// <summary>Points to pixels at 96 dpi.</summary>
        internal static readonly float PT_TO_PX = 4 / 3f;

        /// <summary>Automatic line spacing is in 240ths of a line; the flow document takes a multiple.</summary>
        internal static readonly float PERCENTAGE_COEF = 1 / 240f;

        internal static void Convert(Stream inStm, Stream outStm)
        {
            WordprocessingDocument package;
            try
            {
                package = WordprocessingDocument.Open(inStm, false);
            }
            catch (Exception e)
            {
                Logger.Debug(string.Format("Exception occurred during loading; trying to recover. Exception: {0}", e));
                package = WordprocessingDocument.Open(new OOXmlCleaner().CleanInputStream(e, inStm), false);
            }

            using (package)
            {
                Convert(package, outStm);
            }
        }

        /// <summary>Converts an open package; the caller keeps ownership of it.</summary>
        internal static void Convert(WordprocessingDocument package, Stream outStm)
        {
            WordDocument document = new WordDocument(package);
            document.RemoveStyleInheritance();
            document.RemoveListStyleLink();
            document.RemoveListOverride();
            document.ExpandStyle();
            document.CascadeProperties();
            document.CleanupEmptyParagraphsAtTheEndOfTheDocument();

            XmlWriter xmlWriter = XmlWriter.Create(outStm);
            document.ConvertDocument(xmlWriter);
            xmlWriter.Flush();
        }
    }
}
