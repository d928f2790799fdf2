using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using RallaRen;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using Xunit;

namespace Conversion.Tests
{
	public class MarkupConversionTests
	{
		static string AllText(Document doc)
		{
			return string.Concat(doc.Pages.Select(p => p.PageXml));
		}

		[Fact]
		public void HtmlBecomesAFixedDocument()
		{
			string html = "<html><head><style>p { color: #ff0000 } .note { border: 1px solid blue }</style></head>"
				+ "<body><h1>Report title</h1><p class=\"note\">First paragraph &amp; more</p>"
				+ "<table><tr><td>Cell one</td><td>Cell two</td></tr></table></body></html>";

			string text = AllText(Engine.Convert("page.html", Encoding.UTF8.GetBytes(html)));

			Assert.Contains("Report title", text);
			Assert.Contains("First paragraph &amp; more", text);
			Assert.Contains("Cell two", text);
		}

		[Fact]
		public void RtfBecomesAFixedDocument()
		{
			string rtf = @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0\fs24 Rich text words\par Second \b bold\b0  line\par}";

			string text = AllText(Engine.Convert("letter.rtf", Encoding.ASCII.GetBytes(rtf)));

			Assert.Contains("Rich text words", text);
			Assert.Contains("bold", text);
		}

		[Fact]
		public void EmlBecomesAFixedDocumentWithItsHeader()
		{
			string eml = "From: Ann <ann@example.com>\r\nTo: Bob <bob@example.com>\r\nSubject: Quarterly figures\r\n"
				+ "MIME-Version: 1.0\r\nContent-Type: multipart/alternative; boundary=\"b1\"\r\n\r\n"
				+ "--b1\r\nContent-Type: text/plain; charset=\"utf-8\"\r\n\r\nPlain body words\r\n"
				+ "--b1\r\nContent-Type: text/html; charset=\"utf-8\"\r\n\r\n<html><body><p>Html body words</p></body></html>\r\n--b1--\r\n";

			string text = AllText(Engine.Convert("mail.eml", Encoding.UTF8.GetBytes(eml)));

			Assert.Contains("Quarterly figures", text);
			Assert.Contains("ann@example.com", text);
			Assert.Contains("body words", text);
		}

		/// <summary>
		/// A version 3 compound file of streams, one chain of whole sectors each; a name
		/// "storage\stream" puts the stream in a storage under the root. Its mini stream cutoff of
		/// 0 keeps every stream out of the mini stream.
		/// </summary>
		static byte[] CompoundFile(params (string Name, byte[] Data)[] streams)
		{
			var entries = new List<(string Name, byte Type, byte[] Data, List<int> Children)> { ("Root Entry", 5, null, new List<int>()) };
			foreach (var (name, data) in streams)
			{
				int parent = 0, cut = name.IndexOf('\\');
				if (cut > 0 && (parent = entries.FindIndex(e => e.Name == name.Substring(0, cut))) < 0)
				{
					entries.Add((name.Substring(0, cut), 1, null, new List<int>()));
					entries[0].Children.Add(parent = entries.Count - 1);
				}
				entries.Add((name.Substring(cut + 1), 2, data, new List<int>()));
				entries[parent].Children.Add(entries.Count - 1);
			}
			var right = Enumerable.Repeat(uint.MaxValue, entries.Count).ToArray();
			foreach (var entry in entries)
				for (int i = 0; i + 1 < entry.Children.Count; i++) right[entry.Children[i]] = (uint)entry.Children[i + 1];
			int dirSectors = (entries.Count + 3) / 4, next = 1 + dirSectors;
			var fat = new List<uint> { 0xFFFFFFFD };
			for (int i = 1; i < dirSectors; i++) fat.Add((uint)i + 1);
			fat.Add(0xFFFFFFFE);
			var dir = new byte[dirSectors * 512];
			var body = new MemoryStream();
			for (int i = 0; i < entries.Count; i++)
			{
				var (name, type, data, children) = entries[i];
				uint child = children.Count > 0 ? (uint)children[0] : uint.MaxValue;
				if (type != 2)
				{
					WriteEntry(dir, i, name, type, child, type == 5 ? 0xFFFFFFFE : 0, 0, right[i]);
					continue;
				}
				int count = Math.Max(1, (data.Length + 511) / 512);
				WriteEntry(dir, i, name, type, child, (uint)next, data.Length, right[i]);
				for (int j = 1; j < count; j++) fat.Add((uint)(next + j));
				fat.Add(0xFFFFFFFE);
				next += count;
				body.Write(data, 0, data.Length);
				body.Write(new byte[count * 512 - data.Length], 0, count * 512 - data.Length);
			}
			var file = new byte[512 * 2 + dir.Length];
			new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(file, 0);
			void Put(int at, uint value) => BitConverter.GetBytes(value).CopyTo(file, at);
			Put(24, 0x0003003E); Put(28, 0x0009FFFE); Put(32, 6); Put(44, 1); Put(48, 1);
			Put(60, 0xFFFFFFFE); Put(68, 0xFFFFFFFE);
			for (int i = 0; i < 109; i++) Put(76 + i * 4, i == 0 ? 0 : uint.MaxValue);
			for (int i = 0; i < 128; i++) Put(512 + i * 4, i < fat.Count ? fat[i] : uint.MaxValue);
			dir.CopyTo(file, 1024);
			return file.Concat(body.ToArray()).ToArray();
		}

		static void WriteEntry(byte[] dir, int index, string name, byte type, uint child, uint start, int size, uint right = uint.MaxValue)
		{
			int at = index * 128;
			Encoding.Unicode.GetBytes(name).CopyTo(dir, at);
			BitConverter.GetBytes((ushort)(name.Length * 2 + 2)).CopyTo(dir, at + 64);
			dir[at + 66] = type;
			foreach (var (offset, value) in new[] { (68, uint.MaxValue), (72, right), (76, child), (116, start), (120, (uint)size) })
				BitConverter.GetBytes(value).CopyTo(dir, at + offset);
		}

		[Fact]
		public void MsgBecomesAFixedDocument()
		{
			var props = new MemoryStream();
			props.Write(new byte[32], 0, 32);
			var strings = new[] { ("0E1D", "Budget meeting"), ("0C1A", "Ann Sender"), ("1000", "Outlook body words") };
			foreach (var (id, value) in strings)
			{
				// Tag (string8 type, property id), flags, then the value's length.
				props.Write(BitConverter.GetBytes(0x001E | (Convert.ToInt32(id, 16) << 16)), 0, 4);
				props.Write(BitConverter.GetBytes((long)value.Length << 32), 0, 8);
				props.Write(new byte[4], 0, 4);
			}
			byte[] msg = CompoundFile(new[] { ("__properties_version1.0", props.ToArray()) }
				.Concat(strings.Select(x => ("__substg1.0_" + x.Item1 + "001E", Encoding.ASCII.GetBytes(x.Item2)))).ToArray());

			string text = AllText(Engine.Convert("mail.msg", msg));

			Assert.Contains("Budget meeting", text);
			Assert.Contains("Ann Sender", text);
			Assert.Contains("Outlook body words", text);
		}

		[Fact]
		public void UnicodeMsgAttachmentIsConvertedUnderItsName()
		{
			// Tag, flags, then a 4-byte value (fixed length) or size (variable length), reserved.
			byte[] Props(int header, params (uint Tag, int Value)[] entries)
			{
				var props = new MemoryStream();
				props.Write(new byte[header], 0, header);
				foreach (var (tag, value) in entries)
					props.Write(BitConverter.GetBytes(tag).Concat(new byte[4]).Concat(BitConverter.GetBytes(value)).Concat(new byte[4]).ToArray(), 0, 16);
				return props.ToArray();
			}
			byte[] subject = Encoding.Unicode.GetBytes("Notes attached"), name = Encoding.Unicode.GetBytes("notes.txt"), notes = Encoding.ASCII.GetBytes("Attached notes words");
			const string attach = "__attach_version1.0_#00000000\\";
			byte[] msg = CompoundFile(
				// The store support mask marks the message as Unicode.
				("__properties_version1.0", Props(32, (0x340D0003, 0x00040000), (0x0E1D001F, subject.Length + 2))),
				("__substg1.0_0E1D001F", subject),
				(attach + "__properties_version1.0", Props(8, (0x37010102, notes.Length), (0x3707001F, name.Length + 2))),
				(attach + "__substg1.0_37010102", notes),
				(attach + "__substg1.0_3707001F", name));

			Document doc = Engine.Convert("mail.msg", msg);

			Assert.Contains("Notes attached", AllText(doc));
			Document attachment = Assert.Single(doc.Attachments);
			Assert.Equal("notes.txt", attachment.FileName);
			Assert.Contains("Attached notes words", AllText(attachment));
		}

		[Fact]
		public void ImageBecomesAPageWithItsOcrText()
		{
			var png = new MemoryStream();
			using (var bmp = new Bitmap(420, 90))
			using (var g = Graphics.FromImage(bmp))
			using (var font = new System.Drawing.Font(FontFamily.GenericSansSerif, 36))
			{
				g.Clear(Color.White);
				g.DrawString("HELLO WORLD", font, Brushes.Black, 10, 15);
				bmp.Save(png, ImageFormat.Png);
			}
			// Only this converter reads the setting.
			SettingsScope.Manager.GlobalSettings.DoImageOCR = true;

			Document doc = Engine.Convert("scan.png", png.ToArray());

			Page page = Assert.Single(doc.Pages);
			Assert.Contains("<img", page.PageXml);
			Assert.Contains("HELLO", page.PageXml);
			Assert.Contains("WORLD", page.PageXml);
		}
			[Fact]
		public void StyleSheetRulesCascadeFromTypeToClassToId()
		{
			CSSDocument sheet = new CSSParser().ParseText("<!-- /* note */ p { color: red; font-weight: bold; color: } h1, p.note { color: white }"
				+ " @media print { p { color: blue } } .note { color: #00f } #lead { color: rgb(0, 50%, 0) } div p { color: black } -->");

			var lead = new HtmlProperties { HtmlType = "p", Class = "x note", Id = "lead" };
			lead.ExpandStyle(sheet);
			var note = new HtmlProperties { HtmlType = "p", Class = "note" };
			note.ExpandStyle(sheet);
			var plain = new HtmlProperties { HtmlType = "p" };
			plain.ExpandStyle(sheet);
			var heading = new HtmlProperties { HtmlType = "h1", Class = "note" };
			heading.ExpandStyle(sheet);
			var div = new HtmlProperties { HtmlType = "div" };
			div.ExpandStyle(sheet);

			Assert.Equal("FF008000", lead.Color);
			Assert.True(lead.Bold);
			// p.note outranks the later .note, naming the tag too; h1 of its group does not reach a p.
			Assert.Equal("FFFFFFFF", note.Color);
			Assert.Equal("FFFF0000", plain.Color);
			Assert.Equal("FF0000FF", heading.Color);
			// "div p" is kept for the div's children, as "p".
			Assert.Null(div.Color);
			Assert.Equal("p", div.InnerProperties.Single().Selectors.Single().SimpleSelectors.Single().ElementName);
			Assert.Throws<FormatException>(() => new CSSParser().ParseText("p { color: red } stray"));
		}

		[Fact]
		public void BorderShorthandAndInlineStyleAreParsed()
		{
			var border = new Border("2px dashed #0f0");
			var keywords = new Border("solid thin");

			Assert.Equal(BorderStyleValues.dashed, border.BorderStyle.Value);
			Assert.Equal("FF00FF00", border.Color);
			Assert.Equal(2, border.BorderWidth.Value.Value);
			Assert.Equal(BorderStyleValues.solid, keywords.BorderStyle.Value);
			Assert.Equal(1, keywords.BorderWidth.Value.Value);
			Assert.Equal("black", keywords.Color);

			var inline = HtmlStyleSheet.ParseInlineStyle("COLOR: Navy; font-family: &quot;Times New Roman&quot;, serif; margin: 0 4px !important");
			Assert.Equal("FF000080", inline["color"]);
			Assert.Equal("'Times New Roman', serif", inline["font-family"]);
			Assert.Equal("0 4px", inline["margin"]);
		}
	}
}
