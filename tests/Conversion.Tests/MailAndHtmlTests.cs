using System.IO;
using System.Linq;
using System.Text;
using RallaRen;
using RallaRen.DocumentConversion.InMemoryOutput;
using Xunit;

namespace Conversion.Tests
{
	public class MailAndHtmlTests
	{
		static string AllText(Document doc)
		{
			return string.Concat(doc.Pages.Select(p => p.PageXml));
		}

		static string Flow(byte[] html)
		{
			var flow = new MemoryStream();
			HtmlToFlowDocument.ConvertToFlowDocument(new MemoryStream(html), flow, null);
			return Encoding.UTF8.GetString(flow.ToArray());
		}

		[Fact]
		public void HtmlFormattingOutlivesLineBreaksAndTableBodies()
		{
			string flow = Flow(Encoding.UTF8.GetBytes("<html><head><link href=\"print.css\"></head><body>"
				+ "<b><p>one<br>two</p>three</b>"
				+ "<i><table><tbody><tr><td>cell</td></tr></tbody></table><p>after</p></i></body></html>"));

			Assert.Contains("<text xml:space=\"preserve\" font-weight=\"bold\" font=\"\">three</text>", flow);
			Assert.Contains("<text xml:space=\"preserve\" font-style=\"italic\" font=\"\">after</text>", flow);
		}

		[Fact]
		public void HtmlAttributesAndShorthandsKeepTheirSides()
		{
			string flow = Flow(Encoding.UTF8.GetBytes("<html><body><table><tr><td valign=\"top\" align=\"right\">cell</td></tr></table>"
				+ "<p style=\"margin: 0 5px; padding: 0 8px\">boxed</p></body></html>"));

			Assert.Contains("<para text-align=\"right\"", flow);
			Assert.Contains("<para font=\"\" margin-left=\"5\" margin-right=\"5\" padding=\"0,8,0,8\">", flow);
		}

		[Fact]
		public void HtmlTableColumnsAfterASpanningCellKeepTheirWidths()
		{
			string flow = Flow(Encoding.UTF8.GetBytes("<html><body><table>"
				+ "<tr><td width=\"50\"><p>A</p></td><td colspan=\"2\" width=\"200\"><p>B</p></td><td width=\"60\"><p>C</p></td></tr>"
				+ "<tr><td width=\"50\"><p>a</p></td><td width=\"100\"><p>b</p></td><td width=\"100\"><p>c</p></td><td width=\"60\"><p>d</p></td></tr></table></body></html>"));

			Assert.Contains("<table-column width=\"100\" repeat=\"2\" /><table-column width=\"60\" repeat=\"1\" />", flow);
		}

		[Fact]
		public void HtmlDeclaredCharsetIsApplied()
		{
			var cyrillic = Encoding.GetEncoding("windows-1251");
			byte[] html = cyrillic.GetBytes("<html><head><meta charset=\"windows-1251\"></head><body><p>Привет мир</p></body></html>");

			Assert.Contains("Привет мир", Flow(html));
		}

		[Fact]
		public void EmlHeadersAreDecodedAndEndAtTheirLine()
		{
			string eml = "From: Ann <ann@example.com>\r\nTo: =?UTF-8?Q?B=C3=B6b?= bob@example.com,\r\n carl@example.com\r\n"
				+ "Subject: Re: =?ISO-8859-2?Q?Za=B9lete?=\r\n =?ISO-8859-2?Q?_p=F8=EDlohu?= now\r\n"
				+ "MIME-Version: 1.0\r\nContent-Type: text/plain; charset=\"utf-8\"\r\n\r\nPlain body words\r\n";

			string text = AllText(Engine.Convert("mail.eml", Encoding.UTF8.GetBytes(eml)));

			Assert.Contains("Re: Zašlete přílohu now", text);
			Assert.Contains("Böb bob@example.com, carl@example.com", text);
			Assert.DoesNotContain("MIME-Version", text);
		}

		[Fact]
		public void EmlWithoutACharsetOrOfAnUnknownTypeIsConverted()
		{
			string eml = "From: Ann <ann@example.com>\r\nSubject: No charset\r\nMIME-Version: 1.0\r\n"
				+ "Content-Type: multipart/alternative; boundary=\"b1\"\r\n\r\n"
				+ "--b1\r\nContent-Type: text/plain\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\nPlain caf=E9 words\r\n"
				+ "--b1\r\nContent-Type: text/html\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\n<html><body><p class=3D\"x\">Html body words</p></body></html>\r\n--b1--\r\n";

			string text = AllText(Engine.Convert("mail.eml", Encoding.UTF8.GetBytes(eml)));

			Assert.Contains("No charset", text);
			Assert.Contains("Html body words", text);
			string voice = "From: Ann <ann@example.com>\r\nSubject: Voice note\r\nMIME-Version: 1.0\r\nContent-Type: audio/basic\r\n\r\nAAAA\r\n";
			Assert.Contains("Voice note", AllText(Engine.Convert("voice.eml", Encoding.UTF8.GetBytes(voice))));
		}
	}
}
