/*
 * Runs the converters through Engine, which registers nine input formats once, attaches a listener
 * that throws before each conversion, and locks the manager. Convert then picks a converter from
 * the file name's format and converts bytes held in memory. The tests check plain-text output and
 * the listener's recorded result, refusal of registration after locking, round trips through XML
 * and through a zip package (including one with an attachment entry removed), settings clones, the
 * PDF table listener's declaration, and two image helpers.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using RallaRen;
using RallaRen.Converters;
using RallaRen.Converters.PDF.Bookmarks;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.LayoutEngine.Fonts;
using Xunit;

namespace Conversion.Tests
{
	/// <summary>
	/// Registers the converters the way the conversion engine's static constructor does: an info
	/// provider maps formats to converter types, each type is constructed once (which registers
	/// it), its listeners are registered, and the manager is locked.
	/// </summary>
	public static class Engine
	{
		/// <summary>
		/// Maps each of the nine registered formats to its converter's type; any other format
		/// throws, so Convert fails for inputs outside this list.
		/// </summary>
		class InfoProvider : ConverterInfoProvider
		{
			public override Type InputFormatToConverterType(InputFormat inputFormat)
			{
				switch (inputFormat)
				{
					case InputFormat.PlainText: return PlainTextConverterInfo.Type;
					case InputFormat.DocX: return DocXConverterInfo.Type;
					case InputFormat.PptX: return PptXConverterInfo.Type;
					case InputFormat.XlsX: return XlsXConverterInfo.Type;
					case InputFormat.RTF: return RTFConverterInfo.Type;
					case InputFormat.HTML: return HtmlConverterInfo.Type;
					case InputFormat.Eml: return EmlConverterInfo.Type;
					case InputFormat.Msg: return MsgConverterInfo.Type;
					case InputFormat.ImageFormats: return ImageConverterInfo.Type;
					default: throw new Exception("No converter class has been mapped for input format " + inputFormat);
				}
			}
		}

		/// <summary>
		/// Runs once, before the first use of Engine, so every test shares the same registered
		/// converters and the same locked manager.
		/// </summary>
		static Engine()
		{
			// Settings.Default reads ConversionEngine.config and FontMapping.config from here.
			// Image OCR measures glyphs through WinForms, which needs an X display: tests run under xvfb-run.
			Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
			if (SettingsScope.Manager.GlobalSettings.FontResolver == null)
				SettingsScope.Manager.GlobalSettings.FontResolver = new SystemFontResolver();
			// The instance is not kept: the loop reads the provider back from
			// ConverterManager.Instance.
			new InfoProvider();
			foreach (var format in new[] { InputFormat.PlainText, InputFormat.DocX, InputFormat.PptX, InputFormat.XlsX, InputFormat.RTF, InputFormat.HTML, InputFormat.Eml, InputFormat.Msg, InputFormat.ImageFormats })
			{
				Type converterType = ConverterManager.Instance.ConverterInfoProvider.InputFormatToConverterType(format);
				// Construction must come before Lock: RegistrationIsRefusedOnceLocked shows that
				// constructing a converter afterwards throws.
				converterType.GetConstructor(Type.EmptyTypes).Invoke(null);
				// Every converter gets a FailingListener; PlainTextBecomesAFixedDocument expects
				// each conversion to survive that listener's failing Before call.
				ConverterManager.Instance.RegisterConverterListenerTypes(converterType, new[] { typeof(FailingListener) });
			}
			ConverterManager.Instance.Lock();
		}

		public static Document Convert(string fileName, byte[] content)
		{
			// Only the file name under the temp folder is used, to choose the input format
			// (note.txt gives PlainText); the bytes are handed over as a stream built from
			// content.
			var rp = RequestParameters.FromPath(Path.Combine(Path.GetTempPath(), fileName));
			Type converterType = ConverterManager.Instance.ConverterInfoProvider.InputFormatToConverterType(rp.InputFormat);
			Converter converter = ConverterManager.Instance.GetConverter(converterType);
			using (var inStm = new MemoryStream(content))
				return converter.ConvertToFixedDocument(inStm, rp, new SourceDocumentProfile());
		}

		public static Document ConvertText(string text)
		{
			return Convert("note.txt", Encoding.UTF8.GetBytes(text));
		}
	}

	/// <summary>
	/// Fails before every conversion and records what it is told afterwards.
	/// </summary>
	public class FailingListener : IConverterListener
	{
		/// <summary>
		/// Static, so it holds the document from whichever conversion in the process succeeded
		/// last.
		/// </summary>
		public static Document LastSuccess;

		public void BeforeConvertToFixedDocument(Stream inputStream, RequestParameters rp, SourceDocumentProfile profile)
		{
			throw new InvalidOperationException("listener fault");
		}

		public void AfterConvertToFixedDocumentSuccess(Document document) { LastSuccess = document; }

		public void AfterConvertToFixedDocumentFailure(Exception error) { }

		public void Dispose() { }
	}

	public class ConversionTests
	{
		[Fact]
		public void PlainTextBecomesAFixedDocument()
		{
			Document doc = Engine.ConvertText("Hello plain world\r\nSecond line");

			Assert.NotEmpty(doc.Pages);
			Assert.Contains("Hello plain world", doc.Pages[0].PageXml);
			Assert.Contains("Second line", doc.Pages[0].PageXml);
			// A listener that fails beforehand neither stops the conversion nor misses its result.
			Assert.Same(doc, FailingListener.LastSuccess);
		}

		[Fact]
		public void RegistrationIsRefusedOnceLocked()
		{
			// Touching Engine runs its static constructor, so the manager is locked before the
			// checks below.
			Engine.ConvertText("x");

			// Reflection wraps the constructor's exception, so its message is read from
			// InnerException.
			var ex = Assert.Throws<TargetInvocationException>(() => PlainTextConverterInfo.Type.GetConstructor(Type.EmptyTypes).Invoke(null));
			Assert.Contains("after locking", ex.InnerException.Message);
			// Assert.Throws matches the exact type, so the manager must throw a plain Exception
			// here.
			Assert.Throws<Exception>(() => ConverterManager.Instance.RegisterConverterListenerTypes(PlainTextConverterInfo.Type, new Type[0]));
		}

		[Fact]
		public void DocumentSurvivesXmlOutputAndReading()
		{
			Document doc = Engine.ConvertText("Round trip text");
			var xml = new MemoryStream();
			doc.WriteToStream(xml);
			// Writing left the stream at its end, so it is rewound before reading.
			xml.Position = 0;

			Document read = DocumentFactory.CreateInMemoryDocument(xml);

			Assert.Equal(doc.Pages.Count, read.Pages.Count);
			Assert.Contains("Round trip text", read.Pages[0].PageXml);
		}

		[Fact]
		public void DocumentSurvivesPackageOutputAndLoading()
		{
			Document doc = Engine.ConvertText("Packaged text");
			doc.Metadata.SetValue("Title", "Notes");
			string path = Path.GetTempFileName();
			try
			{
				// The package keeps its parts under a document/ folder; the broken-attachment test
				// deletes an entry by that prefix.
				using (var file = File.Create(path))
					doc.WriteToStreamImpl(file, "document");

				Document loaded = Document.LoadDocumentFromXap(path);

				Assert.Equal(doc.Pages.Count, loaded.Pages.Count);
				Assert.Contains("Packaged text", loaded.Pages[0].PageXml);
				Assert.Equal("Notes", loaded.Metadata.GetValue("Title"));
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void PackageWithABrokenAttachmentLoadsWithoutIt()
		{
			Document doc = Engine.ConvertText("Main text");
			doc.Attachments.Add(Engine.ConvertText("Attached text"));
			string path = Path.GetTempFileName();
			try
			{
				using (var file = File.Create(path))
					doc.WriteToStreamImpl(file, "document");
				using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(path))
				{
					zip.BeginUpdate();
					// Deleting this entry breaks the first attachment only; the main document's
					// entries stay in place.
					zip.Delete("document/attachment1/resource.xml");
					zip.CommitUpdate();
				}

				Document loaded = Document.LoadDocumentFromXap(path);

				// The broken attachment is dropped rather than failing the load, and the loaded
				// document must still write out without throwing.
				Assert.Empty(loaded.Attachments);
				loaded.WriteToStreamImpl(new MemoryStream(), "document");
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void SettingsScopeClonesKeepTheGlobalsApart()
		{
			SettingsScope global = SettingsScope.Manager.GlobalSettings;
			// A resolver is set when none exists, so the clone assertions below have an object to
			// compare.
			global.FontResolver = global.FontResolver ?? new SystemFontResolver();

			var processor = new FlowDocumentProcessor();
			processor.SettingsScope.DoPdfOCR = !global.DoPdfOCR;
			Assert.NotEqual(processor.SettingsScope.DoPdfOCR, !global.DoPdfOCR);

			SettingsScope shallow = global.ShallowClone();
			SettingsScope deep = global.DeepClone();
			shallow.PageCompressionThreshold = global.PageCompressionThreshold + 1;
			Assert.NotEqual(global.PageCompressionThreshold, shallow.PageCompressionThreshold);
			// A shallow clone shares the global's FontResolver object, while a deep clone gets its
			// own. PageCompressionThreshold is copied into both, so changing the shallow one
			// leaves the global as it was.
			Assert.Same(global.FontResolver, shallow.FontResolver);
			Assert.NotSame(global.FontResolver, deep.FontResolver);
			Assert.Equal(global.PageCompressionThreshold, deep.PageCompressionThreshold);
		}

		[Fact]
		public void BookmarksListenerIsDeclaredAndNeedsJava()
		{
			var declared = typeof(PDFTableExtractor).Assembly.GetCustomAttributes<ConverterListenerDefinitionAttribute>();
			Assert.Contains(declared, d => d.ListenerImplementationType == typeof(PDFTableExtractor));

			// Looks for bin/java.exe only, so it never finds Java here: construction fails, and
			// the observable converter then skips the listener.
			Assert.Throws<InvalidOperationException>(() => new PDFTableExtractor());
		}

		[Fact]
		public void BilevelImageIsResizedWithGreyLevels()
		{
			using (var image = new Bitmap(40, 40, PixelFormat.Format1bppIndexed))
			{
				// A 40 by 40 one-bit image halved to 20 by 20 comes back as four-bit indexed with
				// 16 palette entries, room for grey levels between black and white.
				Image resized = ImageResizing.Resize(image, new Size(20, 20));

				Assert.Equal(new Size(20, 20), resized.Size);
				Assert.Equal(PixelFormat.Format4bppIndexed, resized.PixelFormat);
				Assert.Equal(16, resized.Palette.Entries.Length);
			}
		}

		[Fact]
		public void BitmapMaskIsPlacedAtItsXAndYOffsets()
		{
			// Two rows of three pixels, and one mask pixel whose alpha 0 masks out (to white).
			Pixel32[][] image = { new Pixel32[3], new Pixel32[3] };
			// The offsets are x 2, y 1: the mask's single pixel lands in row 1 (the outer array)
			// at column 2 (the inner one), which is why image[1][2] is read.
			ImageMasking.ApplyBitmapMask(ref image, new[] { new Pixel32[1] }, 2, 1);

			Assert.Equal(255, image[1][2].R);
		}
	}
}
