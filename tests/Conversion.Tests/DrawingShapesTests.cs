using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Xunit;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace Conversion.Tests
{
	public class DrawingShapesTests
	{
		const string WordNs = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:v=\"urn:schemas-microsoft-com:vml\" "
			+ "xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";

		static byte[] Docx(string bodyXml, bool withImage)
		{
			var stream = new MemoryStream();
			using (var package = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
			{
				MainDocumentPart main = package.AddMainDocumentPart();
				main.AddNewPart<StyleDefinitionsPart>().Styles = new DocumentFormat.OpenXml.Wordprocessing.Styles();
				if (withImage)
					FeedPng(main.AddImagePart(ImagePartType.Png, "rIdImg"));
				main.FeedData(new MemoryStream(Encoding.UTF8.GetBytes("<w:document " + WordNs + "><w:body>" + bodyXml
					+ "<w:p><w:r><w:t>Closing words</w:t></w:r></w:p><w:sectPr/></w:body></w:document>")));
			}
			return stream.ToArray();
		}

		static void FeedPng(ImagePart image)
		{
			using (var bitmap = new Bitmap(4, 4))
			using (var png = new MemoryStream())
			{
				bitmap.Save(png, ImageFormat.Png);
				png.Position = 0;
				image.FeedData(png);
			}
		}

		static string Pict(string vml)
		{
			return "<w:p><w:r><w:t>Before</w:t></w:r><w:r><w:pict>" + vml + "</w:pict></w:r></w:p>";
		}

		[Fact]
		public void VmlShapesWithoutOptionalAttributesAreConverted()
		{
			// A rounded rectangle marked filled with no fill colour (white by default).
			var doc = Engine.Convert("round.docx", Docx(Pict(
				"<v:roundrect style=\"position:absolute;width:100pt;height:40pt\" arcsize=\"10923f\" filled=\"t\"/>"), false));
			Assert.Contains("dml-id=\"roundRect\"", string.Concat(doc.Pages.Select(p => p.PageXml)));

			// An image shape without a style attribute (an inline picture).
			doc = Engine.Convert("picture.docx", Docx(Pict(
				"<v:shape id=\"pic\"><v:imagedata r:id=\"rIdImg\"/></v:shape>"), true));
			Assert.Contains("<drawing pos=\"inline\"", string.Concat(doc.Pages.Select(p => p.PageXml)));
		}

		/// <summary>The drawings' paths, which the flow document keeps.</summary>
		static string Flow(byte[] docx)
		{
			var flow = new MemoryStream();
			RallaRen.DocXToFlowDocument.ConvertToFlowDocument(new MemoryStream(docx), flow);
			return Encoding.UTF8.GetString(flow.ToArray());
		}

		[Fact]
		public void VmlLineDrawnRightToLeftKeepsItsPlaceAndDirection()
		{
			// From (100,0) to (0,50) points: a box from x 0, drawn from its top right corner.
			string xml = Flow(Docx(Pict("<v:line style=\"position:absolute\" from=\"100pt,0\" to=\"0,50pt\"/>"), false));

			Assert.Contains("<drawing pos=\"absolute\" x=\"0\" y=\"0\"", xml);
			Assert.Contains("<move-to x=\"133.33332824707\" y=\"0\" /><line-to x2=\"0\" y2=\"66.6666641235352\"", xml);
		}

		[Fact]
		public void VmlArcSweepsFromItsStartPoint()
		{
			// Counter-clockwise half an ellipse, from its left end (0,50) to its right end (100,50).
			string xml = Flow(Docx(Pict("<v:shape style=\"position:absolute;width:100pt;height:100pt\" coordsize=\"100,100\" path=\"m0,50at0,0,100,100,0,50,100,50e\"/>"), false));

			Assert.Contains("angle-length=\"-180\"", xml);
		}

		[Fact]
		public void ClockwiseVmlArcSweepsClockwise()
		{
			// A quarter of an ellipse, clockwise from its left end (0,50) to its top (50,0).
			string xml = Flow(Docx(Pict("<v:shape style=\"position:absolute;width:100pt;height:100pt\" coordsize=\"100,100\" path=\"m0,50wa0,0,100,100,0,50,50,0e\"/>"), false));

			Assert.Contains("angle-length=\"90\" arc-dir=\"ClockWise\"", xml);
		}

		static P.ShapeTree Tree(params OpenXmlElement[] shapes)
		{
			var tree = new P.ShapeTree(new P.NonVisualGroupShapeProperties(new P.NonVisualDrawingProperties { Id = 1, Name = "" },
				new P.NonVisualGroupShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()), new P.GroupShapeProperties());
			tree.Append(shapes);
			return tree;
		}

		static byte[] Pptx(bool withShow, params OpenXmlElement[] shapes)
		{
			var stream = new MemoryStream();
			using (var package = PresentationDocument.Create(stream, PresentationDocumentType.Presentation))
			{
				PresentationPart presentation = package.AddPresentationPart();
				ThemePart theme = presentation.AddNewPart<ThemePart>();
				theme.Theme = new A.Theme(new A.ThemeElements(new A.ColorScheme(
					new A.Dark1Color(new A.RgbColorModelHex { Val = "000000" }), new A.Light1Color(new A.RgbColorModelHex { Val = "FFFFFF" }))));
				SlideMasterPart master = presentation.AddNewPart<SlideMasterPart>();
				master.AddPart(theme);
				SlideLayoutPart layout = master.AddNewPart<SlideLayoutPart>();
				layout.AddPart(master);
				layout.SlideLayout = new P.SlideLayout(new P.CommonSlideData(Tree()));
				master.SlideMaster = new P.SlideMaster(new P.CommonSlideData(Tree()),
					new P.ColorMap { Background1 = A.ColorSchemeIndexValues.Light1, Text1 = A.ColorSchemeIndexValues.Dark1 },
					new P.SlideLayoutIdList(new P.SlideLayoutId { Id = 2147483649U, RelationshipId = master.GetIdOfPart(layout) }));
				SlidePart slide = presentation.AddNewPart<SlidePart>();
				slide.AddPart(layout);
				slide.Slide = new P.Slide(new P.CommonSlideData(Tree(shapes)));
				if (shapes.Any(shape => shape.Descendants<A.Blip>().Any()))
					FeedPng(slide.AddImagePart(ImagePartType.Png, "rIdImg"));
				presentation.Presentation = new P.Presentation(
					new P.SlideMasterIdList(new P.SlideMasterId { Id = 2147483648U, RelationshipId = presentation.GetIdOfPart(master) }),
					new P.SlideIdList(new P.SlideId { Id = 256U, RelationshipId = presentation.GetIdOfPart(slide) }),
					new P.SlideSize { Cx = 9144000, Cy = 6858000 }, new P.NotesSize { Cx = 6858000, Cy = 9144000 });
				if (withShow)
					presentation.Presentation.Append(new P.CustomShowList(new P.CustomShow(new P.SlideList(
						new P.SlideListEntry { Id = presentation.GetIdOfPart(slide) })) { Name = "Short", Id = 0U }));
			}
			return stream.ToArray();
		}

		static P.Shape TextShape(uint id, string text, A.HyperlinkOnClick click, A.GradientFill fill = null)
		{
			var properties = new P.NonVisualDrawingProperties { Id = id, Name = "Box " + id };
			if (click != null)
				properties.Append(click);
			return new P.Shape(
				new P.NonVisualShapeProperties(properties, new P.NonVisualShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
				new P.ShapeProperties(new A.Transform2D(new A.Offset { X = 914400, Y = 914400 * id }, new A.Extents { Cx = 3657600, Cy = 914400 }),
					new A.PresetGeometry { Preset = A.ShapeTypeValues.Rectangle }, fill),
				new P.TextBody(new A.BodyProperties(), new A.Paragraph(new A.Run(new A.Text(text)))));
		}

		[Fact]
		public void SlideShapesWithoutTransformOrWithCustomShowLinkAreConverted()
		{
			// A plain shape (no placeholder) without geometry or transform falls back to the layout.
			var bare = new P.Shape(
				new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = 3, Name = "Note" }, new P.NonVisualShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
				new P.ShapeProperties(),
				new P.TextBody(new A.BodyProperties(), new A.Paragraph(new A.Run(new A.Text("loose")))));
			var doc = Engine.Convert("bare.pptx", Pptx(false, TextShape(2, "Agenda", null), bare));
			Assert.Contains("Agenda", doc.Pages[0].PageXml);

			// PowerPoint writes a custom show action as "?id=N&return=true".
			var link = new A.HyperlinkOnClick { Id = "", Action = "ppaction://customshow?id=0&return=true" };
			doc = Engine.Convert("shows.pptx", Pptx(true, TextShape(2, "Agenda", link)));
			Assert.Contains("Agenda", doc.Pages[0].PageXml);

			// Gradients leave out the optional linear angle and path fill-to rectangle.
			doc = Engine.Convert("gradients.pptx", Pptx(false,
				TextShape(2, "Linear", null, new A.GradientFill(Stops(), new A.LinearGradientFill())),
				TextShape(3, "Radial", null, new A.GradientFill(Stops(), new A.PathGradientFill { Path = A.PathShadeValues.Circle }))));
			Assert.Contains("Linear", doc.Pages[0].PageXml);
			Assert.Contains("Radial", doc.Pages[0].PageXml);
		}

		[Fact]
		public void FreeFormWithQuadraticCurveIsConverted()
		{
			// Points are in EMU (9525 a pixel): from (0,0) through control point (60,90) to (90,0) pixels.
			var path = new A.Path(new A.MoveTo(new A.Point { X = "0", Y = "0" }),
				new A.QuadraticBezierCurveTo(new A.Point { X = "571500", Y = "857250" }, new A.Point { X = "857250", Y = "0" }),
				new A.CloseShapePath()) { Width = 857250, Height = 857250 };
			var curve = new P.Shape(
				new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = 2, Name = "Curve" }, new P.NonVisualShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
				new P.ShapeProperties(new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = 857250, Cy = 857250 }),
					new A.CustomGeometry(new A.AdjustValueList(), new A.ShapeGuideList(), new A.Rectangle { Left = "l", Top = "t", Right = "r", Bottom = "b" }, new A.PathList(path))));
			var doc = Engine.Convert("curve.pptx", Pptx(false, curve));

			// Drawn as the same curve in cubic form: control points two thirds of the way to (60,90).
			Assert.Contains("<curve-to cp1-x=\"40\" cp1-y=\"60\" cp2-x=\"70\" cp2-y=\"60\" x2=\"90\" y2=\"0\"", doc.Pages[0].PageXml);
		}

		[Fact]
		public void PictureFillIsPaintedBehindTheOutline()
		{
			var shape = TextShape(2, "Framed", null, null);
			shape.ShapeProperties.InsertAfter(new A.BlipFill(new A.Blip { Embed = "rIdImg" }, new A.Stretch(new A.FillRectangle())), shape.ShapeProperties.GetFirstChild<A.PresetGeometry>());
			shape.ShapeProperties.Append(new A.Outline(new A.SolidFill(new A.RgbColorModelHex { Val = "FF0000" })) { Width = 12700 });
			string xml = Engine.Convert("framed.pptx", Pptx(false, shape)).Pages[0].PageXml;

			Assert.True(xml.IndexOf("<img") < xml.IndexOf("<path"), xml);
		}

		static A.GradientStopList Stops()
		{
			return new A.GradientStopList(
				new A.GradientStop(new A.RgbColorModelHex { Val = "FF0000" }) { Position = 0 },
				new A.GradientStop(new A.RgbColorModelHex { Val = "0000FF" }) { Position = 100000 });
		}
	}
}
