using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;

namespace RallaRen.FreeImage
{
    /// <summary>
    /// Runs decoding in a separate helper process; its exit code decides success, and failures are
    /// reported through ErrorHandler before being rethrown.
    /// </summary>
    public class FreeImageProcessor
    {
        /// <summary>
        /// Convert a bitmap byte array into a number of bitmaps.
        /// A single source may produce multiple images, hence the enumeration. 
        /// </summary>
        /// <param name="imageBytes">The source array.</param>
        public IEnumerable<Bitmap> MakeBitmap(byte[] imageBytes)
        {
            IEnumerable<Bitmap> bitmaps = null;
            Process process = new Process();
            long bytesPeak = 0;
            
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
                         
            // Start a management process.
            try
            {
                //Path to the processing application.
                string currentPath = Path.GetDirectoryName(this.GetType().Assembly.Location);
                string exeName = "FreeImageProc.exe";
                string exePath = Path.Combine(currentPath, exeName);

                Logger.Debug(string.Format("FreeImage application path: '{0}'.", exePath));

                if (!File.Exists(exePath))
                {
                    throw new Exception(string.Format("The application {0} cannot be found at the specified location.", exeName));
                }

                process.StartInfo.WorkingDirectory = currentPath;
                process.StartInfo.FileName = exePath;

                // Redirect the input and output streams.
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;

                // Start it up.
                process.Start();            

                // The image goes in as a single Base64 string with no line break; closing stdin
                // marks the end of input for the helper.
                process.StandardInput.Write(System.Convert.ToBase64String(imageBytes));
                process.StandardInput.Close();
            }
            catch (Exception ex)
            {
                ErrorHandler.ReportError(ex);
                throw;
            }

            // Process the bitmap as much as we can. 
            bool success = true;
            try
            {
                // Stdout is read to its end before stderr, then the exit code is awaited; a parse
                // failure is held in success so the exit code can give the better reason.
                bitmaps = ParseOutput(process.StandardOutput.BaseStream);
                // Stderr must hold only the peak memory as a decimal byte count; any other text
                // makes long.Parse throw and is treated as a parse failure.
                bytesPeak = long.Parse(process.StandardError.ReadToEnd());
            }
            catch
            {
                success = false;
                //Don't throw - we'll decide what to do once we hear from the process.
            }

            try
            {
                process.WaitForExit();

                // Exit codes 1 to 4 name known helper failures; any other nonzero code is reported
                // with its number.
                switch(process.ExitCode)
                {
                    case 0:
                        //Succeeded (Unless the parsing failed).
                        if (!success)
                        {
                            // Exit code 0 with unreadable output still fails, so a partial bitmap
                            // list is never returned.
                            throw new Exception("Can't understand output.");
                        }
                        break;
                    case 1:
                        throw new Exception("FreeImage processing error.");
                    case 2:
                        throw new Exception("FreeImage DLL files missing.");
                    case 3:
                        throw new Exception("Application timed out.");
                    case 4:
                        throw new Exception("Application error.");
                    default:
                        throw new Exception(string.Format("Unknown exit code {0}.", process.ExitCode));
                }

            }
            catch (Exception ex)
            {
                ErrorHandler.ReportError(ex);
                throw;
            }

            // Runs only on success; any exception above leaves the Process object unclosed.
            process.Close();

            stopwatch.Stop();

            // Integer division truncates, so 3,145,727 bytes logs as 2 MB; elapsed time is given
            // in seconds with fractions.
            Logger.Debug(string.Format("FreeImage process finished. Peak memory: {0} MB; Time: {1} sec ", bytesPeak / 1024 / 1024, stopwatch.ElapsedMilliseconds / 1000d));

            return bitmaps;
        }

        /// <summary>
        /// Convert the output to a bitmap.
        /// </summary>
        /// <param name="stream">The stream from the FreeImage process.</param>
        /// <returns>Returns a list of bitmaps. (A source can generate multiple bitmaps.)</returns>
        private List<Bitmap> ParseOutput(Stream stream)
        {
            List<Bitmap> bitmaps = new List<Bitmap>();

            StreamReader reader = new StreamReader(stream);

            int bitmapCount = 0;

            // Each line is one Base64-encoded image; an empty line decodes to no bytes and makes
            // the Bitmap constructor throw.
            while (!reader.EndOfStream)
            {
                string base64 = reader.ReadLine();
                //Convert the text to a bitmap.
                MemoryStream memStream = new MemoryStream(System.Convert.FromBase64String(base64));
                {
                    // Disposing the stream while the Bitmap is still used can break GDI+, so each
                    // Bitmap belongs to the caller, who must dispose it.
                    Bitmap bitmap = new Bitmap(memStream);
                    Logger.Debug(string.Format("FreeImage found a {0}x{1} bitmap.", bitmap.Width, bitmap.Height));
                    // Do not dispose of the bitmap!
                    bitmapCount++;

                    bitmaps.Add(bitmap);
                }
            }

            Logger.Debug(string.Format("FreeImage found a total of {0} bitmaps.", bitmapCount));

            return bitmaps;
        }
    }
}
