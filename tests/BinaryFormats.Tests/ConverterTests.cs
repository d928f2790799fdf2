/*
 * Sets up the conversion engine once, through the static Engine class, and converts a sample
 * spreadsheet, checking that the first page's markup holds its cell text and its chart. Engine's
 * static constructor runs before the first Convert call from any test class, and every converter
 * is registered before the manager is locked.
 */
using System;
using System.IO;
using RallaRen;
using RallaRen.Converters;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.LayoutEngine.Fonts;
using Xunit;

namespace BinaryFormats.Tests
{
    /// <summary>
    /// Registers the binary converters the way the conversion engine does: an info provider maps
    /// formats to converter types, each type is constructed once (which registers it), and the
    /// manager is locked.
    /// </summary>
    public static class Engine
    {
        /// <summary>
        /// Maps only Xls, Doc and Ppt to converter types; any other format throws.
        /// </summary>
        class InfoProvider : ConverterInfoProvider
        {
            public override Type InputFormatToConverterType(InputFormat inputFormat)
            {
                switch (inputFormat)
                {
                    case InputFormat.Xls: return XlsConverterInfo.Type;
                    case InputFormat.Doc: return DocConverterInfo.Type;
                    case InputFormat.Ppt: return PptConverterInfo.Type;
                    default: throw new Exception("No converter class has been mapped for input format " + inputFormat);
                }
            }
        }

        static Engine()
        {
            // Makes relative paths resolve against the test output folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // Keeps a font resolver that is already set and installs SystemFontResolver only when
            // there is none.
            if (SettingsScope.Manager.GlobalSettings.FontResolver == null)
                SettingsScope.Manager.GlobalSettings.FontResolver = new SystemFontResolver();
            // Constructed only for its side effect; the instance itself is not kept.
            new InfoProvider();
            foreach (var format in new[] { InputFormat.Xls, InputFormat.Doc, InputFormat.Ppt })
            {
                Type converterType = ConverterManager.Instance.ConverterInfoProvider.InputFormatToConverterType(format);
                // The parameterless constructor is called only for its side effect, and the
                // instance is dropped.
                converterType.GetConstructor(Type.EmptyTypes).Invoke(null);
                ConverterManager.Instance.RegisterConverterListenerTypes(converterType, new Type[0]);
            }
            // Locking comes last, after all three formats are registered.
            ConverterManager.Instance.Lock();
        }

        public static Document Convert(string dataFile)
        {
            // The path under the temp folder supplies the file name from which rp's InputFormat
            // selects the converter type; the input bytes are read from the data folder below.
            var rp = RequestParameters.FromPath(Path.Combine(Path.GetTempPath(), dataFile));
            Type converterType = ConverterManager.Instance.ConverterInfoProvider.InputFormatToConverterType(rp.InputFormat);
            Converter converter = ConverterManager.Instance.GetConverter(converterType);
            using (var inStm = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", dataFile)))
                return converter.ConvertToFixedDocument(inStm, rp, new SourceDocumentProfile());
        }
    }

    public class ConverterTests
    {
        [Fact]
        public void XlsBecomesPagesHoldingTheCellsAndTheChart()
        {
            // chart.xls: Fruit/Sold, Apple 3, Pear 5 and a column chart "Harvest" over them.
            Document doc = Engine.Convert("chart.xls");

            Assert.NotEmpty(doc.Pages);
            string page = doc.Pages[0].PageXml;
            foreach (string word in new[] { "Fruit", "Sold", "Apple", "Pear", "3", "5" })
                Assert.Contains(">" + word + "</text>", page);
            Assert.Contains("<chart title=\"Harvest\"", page);
            Assert.Contains("title=\"Sold\"", page);
            Assert.Contains("<data name=\"Pear\" value=\"5\"", page);
        }
    }
}
