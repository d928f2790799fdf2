/*
 * Reads a base64-encoded image from standard input, runs Tesseract OCR on it and writes the
 * recognized words and their characters as XML to standard output. Main parses three arguments
 * into static fields that DoWork later reads, then runs DoWork on a background thread and waits
 * for it with a time limit. DoWork decodes the image, walks the OCR result word by word and symbol
 * by symbol, and nests Character elements inside each Word element. Any exception is turned into a
 * placeholder Word element carrying the error text, and distinct exit codes report a missing data
 * folder, a timeout or a failure.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Tesseract;

namespace OCRTessnet2
{
  internal class Program
  {
    /// <summary>
    /// Passed to the engine as its language, so the tessdata folder must hold data for this
    /// language.
    /// </summary>
    private static string Language = "eng";

    private static EngineMode _tesseractOcrEngineMode;
    /// <summary>
    /// Join takes milliseconds, so 120 seconds becomes 120 * 1000 = 120000 ms.
    /// </summary>
    private static readonly int TimeoutSec = 120;
    private static PageSegMode _tesseractPageSegmentationMode;
    private static string _tesseractConfigurationFilePath;
    private static void Main(string[] args)
    {
      // Exactly three arguments are required: engine mode, page segmentation mode and
      // configuration file path, in that order.
      if (args.Length != 3)
      {
        throw new InvalidOperationException("Required arguments were not provided to the console application");
      }

      // Both modes arrive as integer text and are cast to the enums; Convert.ToInt32 throws on
      // non-numeric text, and numbers with no matching enum member are not rejected here.
      _tesseractOcrEngineMode = (EngineMode)Convert.ToInt32(args[0]);
      _tesseractPageSegmentationMode = (PageSegMode)Convert.ToInt32(args[1]);
      _tesseractConfigurationFilePath = args[2];

      // As a background thread it cannot keep the process alive; when Join succeeds Main simply
      // returns, and on timeout Exit ends the process while DoWork may still be running.
      var doWorkThread = new Thread(DoWork) { IsBackground = true };
      doWorkThread.Start();
      if (!doWorkThread.Join(TimeoutSec * 1000))
      {
        Environment.Exit(3); // exit code 3 -> timeout
      }
    }

    private static void DoWork()
    {
      try
      {
        // Resolved against the current working directory, not the executable's folder.
        var directory = Path.Combine(Directory.GetCurrentDirectory(), "tessdata");
        if (!Directory.Exists(directory))
        {
          // Exit from the worker thread ends the whole process, so Main's Join never reports a
          // timeout here.
          Environment.Exit(2); // exit code 2 -> tesseract data folder does not exist
        }

        Bitmap image;

        var encodedImage = Console.In.ReadToEnd();
        // Keeps only base64 alphabet characters, so line breaks or spaces in wrapped input are
        // dropped before decoding.
        var rgx = new Regex("[^a-zA-Z0-9+/=]");
        encodedImage = rgx.Replace(encodedImage, "");
        // The Bitmap is built from the stream, which stays open for the Bitmap's lifetime, and the
        // conversion to Pix happens later, outside this block.
        var stream = new MemoryStream(Convert.FromBase64String(encodedImage));
        {
          image = new Bitmap(stream);
        }

        // The configuration file path from the arguments is handed straight to the engine.
        using (var engine = new TesseractEngine(directory, Language, _tesseractOcrEngineMode, _tesseractConfigurationFilePath))
        {
          engine.DefaultPageSegMode = _tesseractPageSegmentationMode;
          using (var img = PixConverter.ToPix(image))
          using (var page = engine.Process(img))
          using (var iterator = page.GetIterator())
          {
            // Positions the iterator on the first element of the page before the loop reads from
            // it.
            iterator.Begin();

            using (var xmlTextWriter = XmlWriter.Create(Console.OpenStandardOutput()))
            {
              // Root Element
              xmlTextWriter.WriteStartDocument();
              xmlTextWriter.WriteStartElement("WordList");
              // Tracks whether a Word element is still open so it can be closed exactly once when
              // the iterator leaves that word.
              var wordOpen = false;

              do
              {
                // Attributes are written alphabetically; Top and Bottom come from Y1 and Y2, Left
                // and Right from X1 and X2.
                if (iterator.IsAtBeginningOf(PageIteratorLevel.Word))
                {
                  if (!iterator.TryGetBoundingBox(PageIteratorLevel.Word, out var bounds))
                  {
                    throw new Exception("Can not parse OCR output: can not get word bounding box.");
                  }

                  xmlTextWriter.WriteStartElement("Word");
                  wordOpen = true;
                  xmlTextWriter.WriteAttributeString("Bottom", bounds.Y2.ToString());
                  xmlTextWriter.WriteAttributeString("Confidence", iterator.GetConfidence(PageIteratorLevel.Word).ToString());
                  xmlTextWriter.WriteAttributeString("Left", bounds.X1.ToString());
                  xmlTextWriter.WriteAttributeString("Right", bounds.X2.ToString());
                  xmlTextWriter.WriteAttributeString("Text", iterator.GetText(PageIteratorLevel.Word));
                  xmlTextWriter.WriteAttributeString("Top", bounds.Y1.ToString());
                }

                // Each non-blank symbol of the current word becomes a Character child of the open
                // Word element.
                if (iterator.IsAtBeginningOf(PageIteratorLevel.Symbol))
                {
                  var word = iterator.GetText(PageIteratorLevel.Symbol);
                  // we do not want to process empty nodes (like a table border etc) because it includes just noise to the output
                  if (!string.IsNullOrWhiteSpace(word))
                  {
                    if (!iterator.TryGetBoundingBox(PageIteratorLevel.Symbol, out var bounds))
                    {
                      throw new Exception("Can not parse OCR output: can not get character bounding box.");
                    }

                    xmlTextWriter.WriteStartElement("Character");
                    xmlTextWriter.WriteAttributeString("Bottom", bounds.Y2.ToString());
                    xmlTextWriter.WriteAttributeString("Left", bounds.X1.ToString());
                    xmlTextWriter.WriteAttributeString("Right", bounds.X2.ToString());
                    xmlTextWriter.WriteAttributeString("Top", bounds.Y1.ToString());
                    xmlTextWriter.WriteAttributeString("Value", word);
                    xmlTextWriter.WriteEndElement();
                  }
                }

                // Next(Word, Symbol) returns false at the end of the current word; the word
                // element is then closed and the iterator moves to the next word, and the loop
                // ends when there is none.
                if (!iterator.Next(PageIteratorLevel.Word, PageIteratorLevel.Symbol))
                {
                  if (wordOpen)
                  {
                    xmlTextWriter.WriteEndElement();
                    wordOpen = false;
                  }
                  if (!iterator.Next(PageIteratorLevel.Word))
                  {
                    break;
                  }
                }
              }
              while (true);
              // End Root
              xmlTextWriter.WriteEndElement();
              xmlTextWriter.WriteEndDocument();
            }
          }
        }

        // Only on success, standard error receives a newline followed by the peak working set in
        // bytes.
        Console.Error.WriteLine();
        Console.Error.Write(Process.GetCurrentProcess().PeakWorkingSet64.ToString());
      }
      catch (Exception e)
      {
        // The error report is a complete WordList document of its own, written after the try
        // block's writer is disposed.
        using (var xmlTextWriter = XmlWriter.Create(Console.OpenStandardOutput()))
        {
          // Root Element
          xmlTextWriter.WriteStartDocument();
          xmlTextWriter.WriteStartElement("WordList");
          xmlTextWriter.WriteStartElement("Word");
          // Every numeric attribute is zero; Text holds the exception message and the element
          // content holds the full exception text.
          xmlTextWriter.WriteAttributeString("Blanks", "0");
          xmlTextWriter.WriteAttributeString("Bottom", "0");
          xmlTextWriter.WriteAttributeString("Confidence", "0");
          xmlTextWriter.WriteAttributeString("FontIndex", "0");
          xmlTextWriter.WriteAttributeString("Formatting", "0");
          xmlTextWriter.WriteAttributeString("Left", "0");
          xmlTextWriter.WriteAttributeString("LineIndex", "0");
          xmlTextWriter.WriteAttributeString("PointSize", "0");
          xmlTextWriter.WriteAttributeString("Right", "0");
          xmlTextWriter.WriteAttributeString("Top", "0");
          xmlTextWriter.WriteAttributeString("Text", e.Message);
          xmlTextWriter.WriteValue(e.ToString());
          xmlTextWriter.WriteEndElement();
          // End Root
          xmlTextWriter.WriteEndElement();
          xmlTextWriter.WriteEndDocument();
        }

        // Exit code 4 signals that the output is the error document rather than OCR results.
        Environment.Exit(4);
      }
    }
  }
}
