using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using RallaRen;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.LayoutEngine.Fonts;
using Xunit;

namespace Conversion.Tests
{
	public class LayoutEngineTests
	{
		const string Font = "<font-resource key=\"Arial%1%1%A%A\" font-family=\"Arial\" font-weight=\"normal\" font-style=\"normal\"/>";

		/// <summary>Lays out a flow document, failing instead of hanging when the layout does not end.</summary>
		static string Layout(string resources, string section)
		{
			if (SettingsScope.Manager.GlobalSettings.FontResolver == null)
				SettingsScope.Manager.GlobalSettings.FontResolver = new SystemFontResolver();
			string xml = "<document xmlns=\"" + GlobalConstants.FlowDocumentNamespace + "\"><resources>" + resources + "</resources>" + section + "</document>";
			var layout = Task.Run(() =>
			{
				using (var stm = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
					return new FlowDocumentProcessor().Convert2FixedDocument(stm, FlowDocumentProcessor.PredefinedProcessingOptions.WordProcessing);
			});
			Assert.True(layout.Wait(TimeSpan.FromSeconds(60)), "layout did not end");
			return layout.Result.Pages[0].PageXml;
		}

		[Fact]
		public void EmptyHeaderResourceLeavesTheFollowingResources()
		{
			// A Word header part with no content is written as an empty element.
			string xml = Layout("<header-footer-resource key=\"empty\"/><header-footer-resource key=\"h\"><para><text>Head</text></para></header-footer-resource>" + Font,
				"<section header-default=\"h\"><para><text>Body</text></para></section>");

			Assert.Contains("Head", xml);
			Assert.Contains("Body", xml);
		}

		[Fact]
		public void FloatingTableWithItsOwnZIndexIsLaidOut()
		{
			string cell = "<table-cell><para><text>Cell</text></para></table-cell>";
			string xml = Layout(Font, "<section><table pos=\"absolute\" x=\"10\" y=\"200\" z-index=\"3\"><table-column width=\"100\" repeat=\"2\"/>"
				+ "<table-body><table-row>" + cell + cell + "</table-row></table-body></table><para><text>After</text></para></section>");

			Assert.Contains("Cell", xml);
			Assert.Contains("After", xml);
		}

		[Fact]
		public void StreamOutputTakesTheSpreadSheetInfo()
		{
			// As in the in-memory output, a sheet whose info marks no used row writes no section.
			if (SettingsScope.Manager.GlobalSettings.FontResolver == null)
				SettingsScope.Manager.GlobalSettings.FontResolver = new SystemFontResolver();
			string xml = "<document xmlns=\"" + GlobalConstants.FlowDocumentNamespace + "\"><resources>" + Font + "</resources>"
				+ "<section><para><text>Blank</text></para></section><section><para><text>Filled</text></para></section></document>";
			var sheets = new List<SpreadSheetInfo> { new SpreadSheetInfo(), new SpreadSheetInfo(0, 0, 0, 0) };
			using (var inStm = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
			using (var outStm = new MemoryStream())
			{
				new FlowDocumentProcessor().Convert2FixedDocument(inStm, outStm, FlowDocumentProcessor.PredefinedProcessingOptions.SpreadSheet, sheets);
				string fixedXml = Encoding.UTF8.GetString(outStm.ToArray());

				Assert.Contains("Filled", fixedXml);
				Assert.DoesNotContain("Blank", fixedXml);
			}
		}

		[Fact]
		public void InstalledFontIsFoundWhateverItsCase()
		{
			string family;
			using (var fonts = new InstalledFontCollection())
				family = fonts.Families[0].Name;

			Assert.Equal(family, FontUtils.GetInstalledOrDiskFontName(family.ToUpperInvariant()));
		}
	}
}
