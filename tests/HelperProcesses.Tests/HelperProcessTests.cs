/*
 * Runs the FreeImageProc and OCRTessnet2 helper executables as child processes from the test
 * assembly's directory and checks what they print; it also calls FreeImageProcessor in process.
 * Run feeds stdin and returns stdout together with the exit code. TwoPageTiff builds a two-page
 * image byte by byte so that multi-page input can be tested. FreeImageProc is expected to print
 * one base64 PNG per page, and OCRTessnet2 an XML word list for a base64 PNG read from stdin.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RallaRen.FreeImage;
using Xunit;

public class HelperProcessTests
{
    /// <summary>
    /// The helper executables, and the files the tests write for them, sit next to the test
    /// assembly.
    /// </summary>
    static readonly string Dir = Path.GetDirectoryName(typeof(HelperProcessTests).Assembly.Location);

    // Started as the callers start them: the exe's own path, which Mono runs as a managed program.
    static string Run(string exe, string args, string stdin, out int exitCode)
    {
        var p = new Process();
        p.StartInfo = new ProcessStartInfo(Path.Combine(Dir, exe), args)
        {
            WorkingDirectory = Dir, UseShellExecute = false,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        p.Start();
        // Closing stdin after writing lets the child reach end of input; a helper that reads all
        // of stdin would otherwise wait forever.
        p.StandardInput.Write(stdin);
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        // Standard error is read and discarded; its content is never checked.
        p.StandardError.ReadToEnd();
        // WaitForExit comes after the reads, so ExitCode is available once the output has been
        // drained.
        p.WaitForExit();
        exitCode = p.ExitCode;
        return output;
    }

    // A little-endian baseline TIFF of two 8-bit grey pages, 40x30 and 50x20 (libgdiplus writes no multi-page TIFF).
    static byte[] TwoPageTiff()
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(new byte[] { 0x49, 0x49, 42, 0 });
        // The first image directory starts at offset 8, straight after the four header bytes and
        // this four-byte offset.
        w.Write(8);
        foreach (var (width, height, last) in new[] { (40, 30, false), (50, 20, true) })
        {
            // Pixel data follows the directory: its 2-byte entry count, eight 12-byte entries and
            // the 4-byte next offset. For the first page this gives 8 + 2 + 96 + 4 = 110.
            int pixels = (int)ms.Position + 2 + 8 * 12 + 4;
            w.Write((short)8);
            foreach (var (tag, type, value) in new[] { (256, 3, width), (257, 3, height), (258, 3, 8), (259, 3, 1),
                (262, 3, 1), (273, 4, pixels), (278, 3, height), (279, 4, width * height) })
            {
                // Each entry is 12 bytes: two shorts, then a count of 1, then the value stored
                // inline as an int.
                w.Write((short)tag); w.Write((short)type); w.Write(1); w.Write(value);
            }
            // The next directory starts right after this page's pixels, at 110 + 40*30 = 1310 for
            // the first page; the last page writes 0 to end the chain.
            w.Write(last ? 0 : pixels + width * height);
            // One zero byte per pixel, which is what the StripByteCounts entry of width * height
            // promises.
            w.Write(new byte[width * height]);
        }
        return ms.ToArray();
    }

    [Fact]
    public void FreeImageProcPrintsOnePngLinePerTiffPage()
    {
        string file = Path.Combine(Dir, "two.tif");
        File.WriteAllBytes(file, TwoPageTiff());
        string output = Run("FreeImageProc.exe", file, "", out int exitCode);

        Assert.Equal(0, exitCode);
        // Each non-empty line is a base64 PNG. Trim removes a trailing carriage return before
        // decoding, and the sizes come back in page order.
        var sizes = output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => new Bitmap(new MemoryStream(Convert.FromBase64String(line.Trim()))).Size);
        Assert.Equal(new[] { new Size(40, 30), new Size(50, 20) }, sizes);
    }

    [Fact]
    public void MakeBitmapReturnsEveryPageAndMapsExitCodes()
    {
        var bitmaps = new FreeImageProcessor().MakeBitmap(TwoPageTiff()).ToList();
        Assert.Equal(new[] { 40, 50 }, bitmaps.Select(b => b.Width));

        // Three arbitrary bytes are not an image; the processor reports this as a plain Exception
        // with a fixed message.
        var ex = Assert.Throws<Exception>(() => new FreeImageProcessor().MakeBitmap(new byte[] { 1, 2, 3 }));
        Assert.Equal("FreeImage processing error.", ex.Message);
    }

    [Fact]
    public void OcrTessnet2PrintsTheWordsOfAPng()
    {
        var png = new MemoryStream();
        using (var bitmap = new Bitmap(700, 160))
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.White);
            g.DrawString("HELLO WORLD", new Font(FontFamily.GenericSansSerif, 48), Brushes.Black, 20, 40);
            bitmap.Save(png, ImageFormat.Png);
        }
        string config = Path.Combine(Dir, "ocr.cfg");
        // The config file holds a single setting line. It is passed as the third argument, quoted
        // in case the path contains spaces.
        File.WriteAllText(config, "user_defined_dpi 300\n");

        string output = Run("OCRTessnet2.exe", "3 3 \"" + config + "\"", Convert.ToBase64String(png.ToArray()), out int exitCode);

        Assert.Equal(0, exitCode);
        // Words are direct children of the root in reading order. Each has a Text attribute and
        // Character children whose Value attributes spell the word.
        var words = XDocument.Parse(output).Root.Elements("Word").ToList();
        Assert.Equal(new[] { "HELLO", "WORLD" }, words.Select(w => (string)w.Attribute("Text")));
        Assert.Equal("HELLO", string.Concat(words[0].Elements("Character").Select(c => (string)c.Attribute("Value"))));
    }

    [Fact]
    public void OcrTessnet2PrintsAnEmptyWordListForABlankPng()
    {
        var png = new MemoryStream();
        using (var bitmap = new Bitmap(300, 100))
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.White);
            bitmap.Save(png, ImageFormat.Png);
        }
        string config = Path.Combine(Dir, "ocr.cfg");
        File.WriteAllText(config, "user_defined_dpi 300\n");

        string output = Run("OCRTessnet2.exe", "3 3 \"" + config + "\"", Convert.ToBase64String(png.ToArray()), out int exitCode);

        Assert.Equal(0, exitCode);
        // A blank image still gives exit code 0 and a well-formed document, just with no elements
        // under the root.
        Assert.Empty(XDocument.Parse(output).Root.Elements());
    }
}
