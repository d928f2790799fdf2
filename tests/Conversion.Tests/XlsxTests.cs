/*
 * Builds a one-sheet workbook in memory with the Open XML SDK, passes its bytes to Engine.Convert
 * and checks the markup of every page joined into one string, so a match is found wherever a page
 * break falls. Each test supplies a stylesheet and a worksheet, and may add further parts to the
 * worksheet part through a callback.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Xunit;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace Conversion.Tests
{
	public class XlsxTests
	{
		/// <summary>
		/// addParts gets the worksheet part before its Worksheet is set, so relationship ids it
		/// creates, such as rIdVml, already exist when the worksheet markup names them.
		/// </summary>
		static string Convert(S.Stylesheet styles, S.Worksheet worksheet, System.Action<WorksheetPart> addParts = null)
		{
			var stream = new MemoryStream();
			using (var package = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
			{
				WorkbookPart workbook = package.AddWorkbookPart();
				workbook.AddNewPart<WorkbookStylesPart>().Stylesheet = styles;
				WorksheetPart sheet = workbook.AddNewPart<WorksheetPart>();
				addParts?.Invoke(sheet);
				sheet.Worksheet = worksheet;
				workbook.Workbook = new S.Workbook(new S.Sheets(new S.Sheet { Name = "Sheet1", SheetId = 1, Id = workbook.GetIdOfPart(sheet) }));
			}
			// Disposing the package at the end of the using block writes it to the stream, so
			// stream.ToArray() is read only after the file is complete.
			return string.Concat(Engine.Convert("sheet.xlsx", stream.ToArray()).Pages.Select(p => p.PageXml));
		}

		static S.Cell Text(string reference, string text, uint style = 0)
		{
			// The text is stored in the cell as an inline string, so none of these workbooks needs
			// a shared string part; style 0 is the first cell format.
			return new S.Cell { CellReference = reference, StyleIndex = style, DataType = S.CellValues.InlineString, InlineString = new S.InlineString(new S.Text(text)) };
		}

		[Fact]
		public void SheetWithOptionalPartsLeftOutConverts()
		{
			// A column without a width, and a merged range whose head has no border id while the
			// cell its border lookup reaches (C4) has one.
			var styles = new S.Stylesheet(new S.Fonts(new S.Font()), new S.Fills(new S.Fill()),
				new S.Borders(new S.Border(), new S.Border(new S.BottomBorder { Style = S.BorderStyleValues.Thin })),
				new S.CellFormats(new S.CellFormat { FontId = 0, FillId = 0, BorderId = 0 }, new S.CellFormat { FontId = 0, FillId = 0 },
					new S.CellFormat { FontId = 0, FillId = 0, BorderId = 1, ApplyBorder = true }));
			// The one column element sets no width, and only C4 reaches column C of the A1:C4
			// dimension; the test passes if conversion finishes and both texts reach the output.
			var worksheet = new S.Worksheet(new S.SheetDimension { Reference = "A1:C4" }, new S.Columns(new S.Column { Min = 1, Max = 1 }),
				new S.SheetData(new S.Row(Text("A1", "Heading")) { RowIndex = 1 },
					new S.Row(Text("A2", "Merged", 1), new S.Cell { CellReference = "B2", StyleIndex = 1 }) { RowIndex = 2 },
					new S.Row(new S.Cell { CellReference = "A3", StyleIndex = 1 }, new S.Cell { CellReference = "B3", StyleIndex = 1 }) { RowIndex = 3 },
					new S.Row(new S.Cell { CellReference = "C4", StyleIndex = 2 }) { RowIndex = 4 }),
				new S.MergeCells(new S.MergeCell { Reference = "A2:B3" }));

			string xml = Convert(styles, worksheet);

			Assert.Contains("Heading", xml);
			Assert.Contains("Merged", xml);
		}

		[Fact]
		public void CellsShowAsTheSheetSetsThem()
		{
			// Fill 1 is the gray125 pattern every workbook holds, with no foreground colour; fill 2
			// is red lightened by tint 0.5. Row 2 is hidden, margins are in inches.
			var styles = new S.Stylesheet(new S.Fonts(new S.Font()),
				new S.Fills(new S.Fill(new S.PatternFill { PatternType = S.PatternValues.None }), new S.Fill(new S.PatternFill { PatternType = S.PatternValues.Gray125 }),
					new S.Fill(new S.PatternFill(new S.ForegroundColor { Rgb = "FFFF0000", Tint = 0.5 }) { PatternType = S.PatternValues.Solid })),
				new S.Borders(new S.Border()),
				new S.CellFormats(new S.CellFormat { FontId = 0, FillId = 0, BorderId = 0 }, new S.CellFormat { FontId = 0, FillId = 1, BorderId = 0, ApplyFill = true },
					new S.CellFormat { FontId = 0, FillId = 2, BorderId = 0, ApplyFill = true }));
			// The row is parsed from markup so that its hidden attribute is written as the literal
			// true; the cell appended below must stay out of the output.
			var hidden = new S.Row("<x:row xmlns:x=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" r=\"2\" hidden=\"true\"/>");
			hidden.Append(Text("A2", "Secret"));
			var worksheet = new S.Worksheet(
				new S.SheetData(new S.Row(Text("A1", "first\nsecond")) { RowIndex = 1 }, hidden,
					new S.Row(Text("A3", "Dotted", 1)) { RowIndex = 3 },
					new S.Row(Text("A4", "Pink", 2)) { RowIndex = 4 }),
				new S.PageMargins { Left = 0.5, Right = 0.5, Top = 0.75, Bottom = 0.75, Header = 0.3, Footer = 0.3 });

			string xml = Convert(styles, worksheet);

			// One match means the second line of A1 is written exactly once.
			Assert.Single(Regex.Matches(xml, "second"));
			Assert.DoesNotContain("Secret", xml);
			Assert.Contains("Dotted", xml);
			// The gray125 fill has no foreground colour, and that absence must not come out as
			// black.
			Assert.DoesNotContain("fill=\"000000\"", xml);
			// Tint 0.5 moves each channel half way to white: red stays 255, while green and blue
			// go from 0 to 127.5, rounded to 128, which is 80 in hex, so FF0000 becomes ff8080.
			Assert.Contains("fill=\"ff8080\"", xml);
			// Margins become pixels at 96 per inch: 0.5 inch gives 48 and 0.75 inch gives 72.
			Assert.Contains("margin-left=\"48\" margin-right=\"48\" margin-top=\"72\"", xml);
		}

		[Fact]
		public void OleObjectIsDrawnWhenMoreShapesFollowItsOwn()
		{
			// The drawing part holds the OLE object's picture at A1, then a note at row 501.
			var worksheet = new S.Worksheet(new S.SheetData(new S.Row(Text("A1", "Beside")) { RowIndex = 1 }),
				new S.LegacyDrawing { Id = "rIdVml" }, new S.OleObjects(new S.OleObject { ProgId = "Package", ShapeId = 1025U }));
			// The VML part is added under rIdVml, the id the worksheet's LegacyDrawing names, and
			// ShapeId 1025 matches the shape _x0000_s1025, whose picture is the image part
			// rIdPicture.
			string xml = Convert(new S.Stylesheet(new S.Fonts(new S.Font()), new S.Fills(new S.Fill()), new S.Borders(new S.Border()), new S.CellFormats(new S.CellFormat { FontId = 0, FillId = 0, BorderId = 0 })), worksheet, sheet =>
			{
				VmlDrawingPart vml = sheet.AddNewPart<VmlDrawingPart>("rIdVml");
				vml.AddImagePart(ImagePartType.Png, "rIdPicture").FeedData(new MemoryStream(new byte[] { 1, 2, 3 }));
				vml.FeedData(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("<xml xmlns:v=\"urn:schemas-microsoft-com:vml\" xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\">\n" +
					"<v:shape id=\"_x0000_s1025\" style=\"position:absolute;margin-left:0;margin-top:0;width:96pt;height:48pt\"><v:imagedata o:relid=\"rIdPicture\"/><x:ClientData ObjectType=\"Pict\"><x:Anchor>0, 0, 0, 0, 2, 0, 3, 0</x:Anchor></x:ClientData></v:shape>\n" +
					"<v:shape id=\"_x0000_s1026\" style=\"position:absolute;width:96pt;height:48pt\"><x:ClientData ObjectType=\"Note\"><x:Anchor>3, 0, 500, 0, 5, 0, 504, 0</x:Anchor></x:ClientData></v:shape>\n</xml>")));
			});

			// At 96 pixels per 72 points, the shape's 96pt by 48pt gives 128 by 64 pixels, so the
			// picture is drawn even though a note shape follows it.
			Assert.Contains("<img width=\"128\" height=\"64\"", xml);
		}
	}
}
