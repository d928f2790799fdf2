using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using RallaRen.DocumentConversion.InMemoryOutput;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Conversion.Tests
{
	public class DocXTests
	{
		static string ConvertBody(string fileName, W.Numbering numbering, params OpenXmlElement[] body)
		{
			return string.Concat(ConvertDocument(fileName, new W.Styles(), numbering, null, body).Pages.Select(p => p.PageXml));
		}

		/// <summary>A header, when given, is part "rIdHeader".</summary>
		static Document ConvertDocument(string fileName, W.Styles styles, W.Numbering numbering, W.Header header, params OpenXmlElement[] body)
		{
			var stream = new MemoryStream();
			using (var package = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
			{
				MainDocumentPart main = package.AddMainDocumentPart();
				main.AddNewPart<StyleDefinitionsPart>().Styles = styles;
				if (numbering != null)
					main.AddNewPart<NumberingDefinitionsPart>().Numbering = numbering;
				if (header != null)
					main.AddNewPart<HeaderPart>("rIdHeader").Header = header;
				main.Document = new W.Document(new W.Body(body));
			}
			return Engine.Convert(fileName, stream.ToArray());
		}

		static W.AbstractNum Definition(int id, W.NumberFormatValues format)
		{
			return new W.AbstractNum(new W.Level(new W.StartNumberingValue { Val = 1 }, new W.NumberingFormat { Val = format }, new W.LevelText { Val = "%1." }) { LevelIndex = 0 }) { AbstractNumberId = id };
		}

		static W.Paragraph ListParagraph(string text, int numId)
		{
			return new W.Paragraph(new W.ParagraphProperties(new W.NumberingProperties(new W.NumberingLevelReference { Val = 0 }, new W.NumberingId { Val = numId })), new W.Run(new W.Text(text)));
		}

		[Fact]
		public void ListWithLevelOverrideKeepsItsOwnDefinitionWhenDefinitionIdsDoNotStartAtZero()
		{
			// Definitions 1 (decimal) and 2 (lower letter); list 2 takes definition 1 with its level
			// in upper Roman.
			var numbering = new W.Numbering(
				Definition(1, W.NumberFormatValues.Decimal),
				Definition(2, W.NumberFormatValues.LowerLetter),
				new W.NumberingInstance(new W.AbstractNumId { Val = 1 }) { NumberID = 1 },
				new W.NumberingInstance(new W.AbstractNumId { Val = 1 }, new W.LevelOverride(Definition(0, W.NumberFormatValues.UpperRoman).GetFirstChild<W.Level>().CloneNode(true)) { LevelIndex = 0 }) { NumberID = 2 },
				new W.NumberingInstance(new W.AbstractNumId { Val = 2 }) { NumberID = 3 });

			string xml = ConvertBody("lists.docx", numbering,
				ListParagraph("Plain", 1), ListParagraph("Roman", 2), ListParagraph("Lettered", 3));

			Assert.Matches(">[IVX]+\\.</text>", xml);
		}

		[Fact]
		public void ListLevelWithoutNumberFormatIsConverted()
		{
			var level = new W.Level(new W.StartNumberingValue { Val = 1 }, new W.LevelText { Val = "%1." }) { LevelIndex = 0 };
			var numbering = new W.Numbering(new W.AbstractNum(level) { AbstractNumberId = 1 }, new W.NumberingInstance(new W.AbstractNumId { Val = 1 }) { NumberID = 1 });

			Assert.Contains("First item", ConvertBody("plainlevel.docx", numbering, ListParagraph("First item", 1)));
		}

		[Fact]
		public void BulletSymbolFontStaysOffTheLevelsParagraphStyle()
		{
			// The bullet level names the "Listed" style and draws its symbol in Symbol; the header,
			// written after the body, has a paragraph of that style in the style's own font.
			var styles = new W.Styles(new W.Style(new W.StyleRunProperties(new W.RunFonts { Ascii = "Courier New", HighAnsi = "Courier New" })) { Type = W.StyleValues.Paragraph, StyleId = "Listed" });
			var bullet = new W.Level(new W.NumberingFormat { Val = W.NumberFormatValues.Bullet }, new W.LevelText { Val = "\uF0B7" }, new W.ParagraphStyleIdInLevel { Val = "Listed" },
				new W.NumberingSymbolRunProperties(new W.RunFonts { Ascii = "Symbol", HighAnsi = "Symbol" })) { LevelIndex = 0 };
			var numbering = new W.Numbering(new W.AbstractNum(bullet) { AbstractNumberId = 1 }, new W.NumberingInstance(new W.AbstractNumId { Val = 1 }) { NumberID = 1 });

			var header = new W.Header(new W.Paragraph(new W.ParagraphProperties(new W.ParagraphStyleId { Val = "Listed" }), new W.Run(new W.Text("Plain"))));
			Page page = ConvertDocument("bullets.docx", styles, numbering, header, ListParagraph("Item", 1),
				new W.SectionProperties(new W.HeaderReference { Type = W.HeaderFooterValues.Default, Id = "rIdHeader" })).Pages.Single();

			string font = Regex.Match(page.PageXml, "font=\"(\\d+)\"[^>]*>Plain<").Groups[1].Value;
			Assert.Contains("original-name=\"Courier New\"", Encoding.UTF8.GetString(page.PageResources.Single(r => r.Id == font).Bytes));
		}

		[Fact]
		public void FloatingTableAlignedRightOrLeftKeepsItsSide()
		{
			W.Table Table(W.HorizontalAlignmentValues side, string text)
			{
				return new W.Table(
					new W.TableProperties(new W.TablePositionProperties { HorizontalAnchor = W.HorizontalAnchorValues.Margin, VerticalAnchor = W.VerticalAnchorValues.Text, TablePositionXAlignment = side },
						new W.TableWidth { Width = "2000", Type = W.TableWidthUnitValues.Dxa }),
					new W.TableGrid(new W.GridColumn { Width = "2000" }),
					new W.TableRow(new W.TableCell(new W.TableCellProperties(new W.TableCellWidth { Width = "2000", Type = W.TableWidthUnitValues.Dxa }), new W.Paragraph(new W.Run(new W.Text(text))))));
			}

			string xml = ConvertBody("floating.docx", null, Table(W.HorizontalAlignmentValues.Right, "Eastward"), new W.Paragraph(), Table(W.HorizontalAlignmentValues.Left, "Westward"), new W.Paragraph());
			// The page keeps the floating table's placement for the viewer.
			Assert.Contains("h-align=\"right\"", xml);
			Assert.Contains("h-align=\"left\"", xml);
		}
	}
}
