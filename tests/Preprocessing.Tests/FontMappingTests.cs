/*
 * Tests MappingImpl, a static font-mapping editor, against XML files in a temporary folder made
 * once for the test class. The static constructor sets the working folder to a folder holding a
 * FontMapping.config before MappingImpl's type initializer runs. Tests load a file with GetFonts,
 * stage edits with AddTemporaryFont or UnmapFont, and write them out with PublishChanges,
 * MergeFontMapping or GetStreamFontMapping. MappingImpl's state is static and shared between
 * tests, so the submit test calls UndoChanges before and after its edits.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using FontMappingEditor;
using Xunit;

namespace Preprocessing.Tests
{
    public class FontMappingTests
    {
        /// <summary>
        /// Created when the class is first used. Every test file, backup and merged output goes
        /// here.
        /// </summary>
        private static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fme" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Writes the Font elements inside a FontMapping root, overwriting any file of that name,
        /// and returns the full path.
        /// </summary>
        private static string Config(string name, string fonts)
        {
            var path = Path.Combine(Dir, name);
            File.WriteAllText(path, "<FontMapping>" + fonts + "</FontMapping>");
            return path;
        }

        private static string Font(string name, string replacement) =>
            $"<Font Name=\"{name}\" Replacement=\"{replacement}\" Weight=\"auto\" Style=\"auto\" SizeAdjust=\"1\" ScaleX=\"1\" />";

        static FontMappingTests()
        {
            // MappingImpl reads FontMapping.config from the working folder when first used.
            var previous = Environment.CurrentDirectory;
            // Config returns a full path, so its directory is Dir.
            Environment.CurrentDirectory = Path.GetDirectoryName(Config("FontMapping.config", Font("Helvetica", "Arial")));
            // Forces MappingImpl's static constructor to run now, while the working folder is Dir.
            // A type's static constructor runs at most once, so later calls do not repeat it.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(MappingImpl).TypeHandle);
            Environment.CurrentDirectory = previous;
        }

        /// <summary>
        /// Returns the sorted Name attributes of entries with the given Replacement, or an empty
        /// array when none match.
        /// </summary>
        private static string[] Names(string path, string replacement) =>
            XDocument.Load(path).Root.Elements("Font").Where(f => (string)f.Attribute("Replacement") == replacement)
                .Select(f => (string)f.Attribute("Name")).OrderBy(n => n).ToArray();

        [Fact]
        public void EditedMappingIsSavedWithBackupAndMerged()
        {
            var config = Config("FontMapping.config", Font("Helvetica", "Arial") + Font("Tahoma", "Verdana"));
            MappingImpl.GetFonts(config);
            MappingImpl.AddTemporaryFont(new FontProperties { OriginalFontName = "Times Roman", Replacement = "Times New Roman", Weight = "bold", Style = "auto", SizeAdjust = 1, XScale = 1 });
            MappingImpl.UnmapFont("Helvetica");

            MappingImpl.PublishChanges(config);

            // The pending "Times Roman" is saved without its space, as "TimesRoman". Unmapping
            // Helvetica leaves no Arial entries.
            Assert.Equal(new[] { "TimesRoman" }, Names(config, "Times New Roman"));
            Assert.Empty(Names(config, "Arial"));
            // Single fails unless publishing left exactly one backup of FontMapping.config in Dir.
            var backup = Directory.GetFiles(Dir, "FontMapping.config.*.backup").Single();
            // The backup keeps the content from before the publish, with Helvetica still mapped to
            // Arial.
            Assert.Equal(new[] { "Helvetica" }, Names(backup, "Arial"));

            // On a duplicate name the first file wins.
            MappingImpl.outputFilePath = Path.Combine(Dir, "merged.config");
            MappingImpl.MergeFontMapping(config, Config("other.config", Font("Helvetica", "Arial") + Font("Tahoma", "Georgia")));
            // Tahoma is in both files. config's Verdana entry is kept and other.config's Georgia
            // entry is dropped.
            Assert.Equal(new[] { "Tahoma" }, Names(MappingImpl.outputFilePath, "Verdana"));
            Assert.Equal(new[] { "Helvetica" }, Names(MappingImpl.outputFilePath, "Arial"));
        }

        [Fact]
        public void SubmittedMappingHoldsThePendingEntryInsteadOfTheMappedOne()
        {
            // Clears edits that another test may have left pending in the shared static state.
            MappingImpl.UndoChanges();
            MappingImpl.GetFonts(Config("submit.config", Font("TimesNewRoman", "Arial")));
            MappingImpl.AddTemporaryFont(new FontProperties { OriginalFontName = "Times New Roman", Replacement = "Georgia", Weight = "auto", Style = "auto", SizeAdjust = 1, XScale = 1 });

            using (var stream = MappingImpl.GetStreamFontMapping())
            {
                var fonts = XDocument.Load(stream).Root.Elements("Font").ToList();
                // The pending "Times New Roman" is named "TimesNewRoman", the same as the loaded
                // entry. It replaces that entry instead of adding a second one.
                Assert.Equal(new[] { "TimesNewRoman" }, fonts.Select(f => (string)f.Attribute("Name")));
                Assert.Equal("Georgia", (string)fonts[0].Attribute("Replacement"));
            }
            // Leaves no pending edits for tests that run later.
            MappingImpl.UndoChanges();
        }

        [Fact]
        public void BadMappingFilesAreRejected()
        {
            // A missing file fails with an IOException, which is the base type of
            // FileNotFoundException.
            Assert.Throws<IOException>(() => MappingImpl.GetFonts(Path.Combine(Dir, "missing.config")));
            File.WriteAllText(Path.Combine(Dir, "root.config"), "<Fonts />");
            // Assert.Throws<Exception> requires exactly Exception, not a subtype. The check on the
            // root element name shows up in the inner exception.
            var ex = Assert.Throws<Exception>(() => MappingImpl.GetFonts(Path.Combine(Dir, "root.config")));
            Assert.Contains("Root element 'FontMapping' not found", ex.InnerException.Message);
        }
    }
}
