/*
 * Runs OCR on a bitmap through an external wrapper process and turns the recognised words into an
 * XML fragment. Extract picks the 32- or 64-bit wrapper to match the current process and sends the
 * image as base64 PNG on standard input. It parses the XML word list from standard output and a
 * peak memory figure from the last line of standard error, then maps the exit code to an error.
 * Failures either propagate, when the settings ask to abort, or are reported and leave an empty
 * result. FixWordListAlgorithm then cleans the words in m_results, and Write, which must follow
 * Extract, serialises them through OCRWriter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Xml;
using RallaRen.DocumentConversion;

namespace RallaRen.OcrEngine
{
    internal class OCRHandler
    {
        /// <summary>
        /// Filled by Extract and read by Write. After Extract it is never null, because the word
        /// fixer turns null into an empty list.
        /// </summary>
        public System.Collections.Generic.List<Tessnet2Word> m_results;

        public OCRHandler()
        {
        }

        public void Extract(Bitmap image, string tessnetPath, SettingsScope ss)
        {
            Process proc = new Process();

            bool success = true;
            long totalMemoryUsage = 0;

            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();

            try
            {
                // Errors thrown in this block are caught below, so a bad path becomes a reported
                // error unless an abort setting is on.
                if (!Directory.Exists(tessnetPath))
                {
                    throw new Exception("The tessnet path is not valid");
                }

                proc.StartInfo.WorkingDirectory = tessnetPath;

                string tessnetExe32 = "OCRTessnet2_32.exe";
                string tessnetExe64 = "OCRTessnet2_64.exe";
                string tessnetExe = tessnetExe32;

                // IntPtr is 8 bytes only in a 64-bit process, so the wrapper's bitness follows the
                // host's.
                if (System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntPtr)) == 8)
                {
                    tessnetExe = tessnetExe64;
                }

                string execPath = Path.Combine(tessnetPath, tessnetExe);
                if (!File.Exists(execPath))
                {
                    throw new Exception(string.Format("The application {0} cannot be found in the TessnetPath.", tessnetExe));
                }

                proc.StartInfo.FileName = execPath;
                // Quotes are stripped because the path is wrapped in quotes when the arguments are
                // built.
                string configFilePath = (ss.TesseractConfigurationFilePath ?? string.Empty).Replace("\"", string.Empty);
                // A trailing backslash right before the closing quote would escape that quote
                // under Windows command-line parsing, so it is doubled. For example, C:\cfg\
                // becomes C:\cfg\\ inside the quotes.
                if (configFilePath.EndsWith("\\"))
                {
                    configFilePath += "\\";
                }
                // The arguments, in order, are the engine mode, the page segmentation mode and the
                // quoted config path.
                proc.StartInfo.Arguments = string.Format("{0} {1} \"{2}\"", ss.TesseractOcrEngineMode, ss.TesseractPageSegmentationMode, configFilePath);
                Logger.Debug(string.Format("Tesseract command line parameters are built: '{0}'.", proc.StartInfo.Arguments));

                proc.StartInfo.RedirectStandardInput = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                
                proc.Start();
                using (MemoryStream ms = new MemoryStream())
                {
                    image.Save(ms, ImageFormat.Png);
                    // The wrapper receives the whole image as a single base64 string of its PNG
                    // encoding.
                    proc.StandardInput.Write(Convert.ToBase64String(ms.ToArray()));                                
                }
                // Closing standard input marks the end of the image data. Without it, the wrapper
                // would keep waiting for more input.
                proc.StandardInput.Close();
            }
            catch (Exception ex)
            {
                // With either abort setting on, the error goes to the caller. Otherwise success is
                // cleared, so no output is read and m_results stays unset.
                if (ss.AbortOnImageOcrFailure || ss.AbortOnPdfOcrFailure)
                {
                    throw ex;
                }

                success = false;
                ErrorHandler.ReportError(ex);
            }

            bool parseOCROutputOk = true;
            if (success)
            {
                try
                {
                    // Standard error is drained in the background while standard output is read,
                    // so neither pipe can fill up and stall the wrapper.
                    System.Threading.Tasks.Task<string> errTask = proc.StandardError.ReadToEndAsync();

                    if (Logger.IsDebugEnabled)
                    {
                        // In debug mode the whole output is buffered first so it can be logged,
                        // then parsed from a UTF-8 copy. Otherwise it is parsed straight from the
                        // pipe.
                        string ocrOutputStringDebug = proc.StandardOutput.ReadToEnd();
                        Logger.Debug(string.Format("Output from Tesseract wrapper: '{0}'.", ocrOutputStringDebug));

                        using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(ocrOutputStringDebug)))
                        {
                            m_results = ParseOcrOutput(ms);
                        }
                    }
                    else
                    {
                        m_results = ParseOcrOutput(proc.StandardOutput.BaseStream);
                    }

                    string errOut = "";
                    string line;

                    StringReader errReader = new StringReader(errTask.Result);
                    // Only the last line of standard error is kept. It must be a whole number: it
                    // is read as the wrapper's peak memory in bytes and logged in megabytes.
                    while ((line = errReader.ReadLine()) != null)
                    {
                        errOut = line;
                    }

                    Logger.Debug(string.Format("Converting value '{0}' to long.", errOut));

                    totalMemoryUsage = long.Parse(errOut);
                }
                catch (Exception ex)
                {
                    // A parse failure covers both unreadable XML and a non-numeric last error
                    // line.
                    Logger.Error(string.Format("Exception parsing OCR output: {0}", ex));

                    parseOCROutputOk = false;
                    // Setting this flag on the shared settings makes the exit-code check below
                    // rethrow, so unreadable output is not reported as an empty result. The change
                    // stays on ss after this call returns.
                    ss.AbortOnPdfOcrFailure = true;
                }

                try
                {
                    // Waiting happens only after both pipes are read, so the exit code read next
                    // is final.
                    proc.WaitForExit();

                    switch (proc.ExitCode)
                    {
                        case 0:
                            if (!parseOCROutputOk)
                            {
                                throw new Exception("Can't understand OCR output.");
                            }
                            break;
                        case 1:
                            throw new Exception("Internal Tesseract error.");
                        case 2:
                            throw new Exception("tessdata directory missing.");
                        case 3:
                            throw new Exception("Application timed out.");
                        case 4:
                            // For exit code 4, the wrapper's first word carries the error text. If
                            // there is none, the code itself is used; for example, no words gives
                            // "Application Error. OCR Process Exit Code: 4".
                            string resCode = (m_results != null && m_results.Count > 0 && m_results[0] != null) ? m_results[0].Text : proc.ExitCode.ToString();
                            string appErr = resCode == "4" ? "Application Error. OCR Process Exit Code: {0}" : "Application error: {0}";
                            throw new Exception(string.Format(appErr, resCode));
                        default:
                            throw new Exception(string.Format("Unknown exit code {0}.", proc.ExitCode));
                    }
                }
                catch (Exception ex)
                {
                    if (ss.AbortOnImageOcrFailure || ss.AbortOnPdfOcrFailure)
                    {
                        throw ex;
                    }

                    // The results are dropped after an exit-code error, so no partial words are
                    // written.
                    m_results = null;
                    ErrorHandler.ReportError(ex);
                }
            }

            proc.Close();

            sw.Stop();
            Logger.Debug(string.Format("OCR process finished (for {0}x{1} bitmap): Peak memory: {2} MB; Time: {3} sec ", image.Width, image.Height, totalMemoryUsage / 1024 / 1024, (double)sw.ElapsedMilliseconds / 1000));

            // Fix broken words if any
            FixWordListAlgorithm fixes = new FixWordListAlgorithm();
            // This also turns null results into an empty list, so Write then produces an empty
            // stream.
            m_results = fixes.FixBrokenWordsBBox(m_results);
        }

        /// <summary>
        /// Returns a new MemoryStream holding the fragment, rewound to the start. The stream is
        /// empty if there are no words.
        /// </summary>
        public Stream Write(Matrix hostMatrix, string fontId)
        {
            Stream canvasConversionResultsStream = new MemoryStream();
            Write(canvasConversionResultsStream, hostMatrix, fontId);
            return canvasConversionResultsStream;
        }

        /// <summary>
        /// Writes one para element containing one canvas, with a text element for each word. When
        /// there are no words it writes nothing, not even the empty wrappers.
        /// </summary>
        public void Write(Stream outStm, Matrix hostMatrix, string fontId)
        {
            if (m_results == null || m_results.Count == 0)
            {
                return;
            }

            OCRWriter ocrWriter = new OCRWriter(outStm);

            // Elements are written straight through the OCRWriter's XmlWriter, so they must be
            // closed in reverse order before flushing.
            ocrWriter.m_writer.WriteStartElement(OCRConstants.WriterTags.Paragraph);
                ocrWriter.m_writer.WriteStartElement(OCRConstants.WriterTags.Canvas);

                foreach (var word in m_results)
                {
                    ocrWriter.Write(word, hostMatrix, fontId);
                }

                ocrWriter.m_writer.WriteEndElement();
            ocrWriter.m_writer.WriteEndElement();

            ocrWriter.FinalizeWriter();
            // Rewinding lets the caller read the fragment from the beginning.
            if (outStm.CanSeek) outStm.Seek(0, SeekOrigin.Begin);

        }

        /// <summary>
        /// Reads each Word element's box, confidence and text, then its Character children. A
        /// missing attribute or an unparsable number throws, and Extract treats that as unreadable
        /// output.
        /// </summary>
        private List<Tessnet2Word> ParseOcrOutput(Stream outputStream)
        {
            List<Tessnet2Word> list = new List<Tessnet2Word>();

            using (XmlReader reader = XmlReader.Create(outputStream))
            {
                while (reader.ReadToFollowing("Word"))
                {
                    Tessnet2Word word = new Tessnet2Word();

                    word.Bottom = int.Parse(reader.GetAttribute("Bottom"));
                    word.Confidence = double.Parse(reader.GetAttribute("Confidence"));
                    word.Left = int.Parse(reader.GetAttribute("Left"));
                    word.Right = int.Parse(reader.GetAttribute("Right"));
                    word.Text = reader.GetAttribute("Text");
                    word.Top = int.Parse(reader.GetAttribute("Top"));

                    word.CharList = new List<Tessnet2Character>();
                    
                    // ReadToDescendant moves into the Word's children, and ReadToNextSibling then
                    // steps through the remaining Character elements at that level.
                    if (reader.ReadToDescendant("Character"))
                    {
                        do
                        {
                            Tessnet2Character ch = new Tessnet2Character();

                            ch.Bottom = int.Parse(reader.GetAttribute("Bottom"));
                            ch.Left = int.Parse(reader.GetAttribute("Left"));
                            ch.Right = int.Parse(reader.GetAttribute("Right"));
                            ch.Top = int.Parse(reader.GetAttribute("Top"));
                            // char.Parse throws unless Value is exactly one character long.
                            ch.Value = char.Parse(reader.GetAttribute("Value"));

                            word.CharList.Add(ch);
                        } while (reader.ReadToNextSibling("Character"));
                    }

                    list.Add(word);
                }
            }

            return list;
        }
    }


}
