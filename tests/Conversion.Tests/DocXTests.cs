using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Conversion.Tests
{
	public class DocXTests
	{
		static string ConvertBody(string fileName, W.Numbering numbering, params OpenXmlElement[] body)
		{
			var stream = new MemoryStream();
			using (var package = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
			{
				MainDocumentPart main = package.AddMainDocumentPart();
				main.AddNewPart<StyleDefinitionsPart>().Styles = new W.Styles();
				if (numbering != null)
					main.AddNewPart<NumberingDefinitionsPart>().Numbering = numbering;
				main.Document = new W.Document(new W.Body(body));
			}
			return string.Concat(Engine.Convert(fileName, stream.ToArray()).Pages.Select(p => p.PageXml));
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
