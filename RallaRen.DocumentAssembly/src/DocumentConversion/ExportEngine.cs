/*
 * Picks an export format from a file name's ending and runs the matching exporter to write a
 * Document to an output stream. Each export runs while holding GlobalConstants.OpenXmlLock, with
 * the thread culture set to invariant and restored afterwards. Conversion errors are reported and
 * rethrown unchanged, while any other exception is reported and wrapped in
 * UnexpectedErrorException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using RallaRen.DocumentAssembly.Engine;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen.DocumentConversion
{
    public class ExportEngine
    {
        public static OutputType GetOutputType(string filename)
        {
            OutputType type = OutputType.Other;
            if (filename == null)
            {
                return type;
            }

            // The match is case-sensitive and does not check for a dot, so "a.docx" and "mydocx"
            // give DocX, but "A.DOCX" gives Other.
            if (filename.EndsWith("docx"))
            {
                type = OutputType.DocX;
            }
            else if (filename.EndsWith("pptx"))
            {
                type = OutputType.PptX;
            }

            return type;
        }

        public static void ExportDocument(Document inStm, Dictionary<int, SnippetInfo> snippetInfoCollection, Stream outStm,
            OutputType type)
        {
            // Passing null is allowed because the full overload replaces null embeddings with an
            // empty dictionary.
            ExportDocument(inStm, snippetInfoCollection, outStm, type,
                (Dictionary<int, byte[]>) null);
        }


        public static void ExportDocument(Document inStm, Dictionary<int, SnippetInfo> snippetInfoCollection, Stream outStm,
        OutputType type, Dictionary<int, byte[]> embeddings)
        {
            #region SAVE THE CURRENT THREAD CULTURE

            var threadCulture = Thread.CurrentThread.CurrentCulture;

            #endregion

            Logger.Info("Processing file '" + inStm.FileName + "'...");
            try
            {
                // Invariant culture keeps formatting the same whatever the caller's culture is,
                // and the finally block restores the caller's culture even when the export throws.
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

                // Only one export holding this lock runs at a time.
                lock (GlobalConstants.OpenXmlLock)
                {
                    DocumentExportContext exporter;

                    switch (type)
                    {
                        case OutputType.DocX:
                            exporter = new DocXExport();
                            break;
                        case OutputType.PptX:
                            exporter = new PptXExport();
                            break;
                        case OutputType.Other:
                        default:
                            // This throws before anything is written to outStm.
                            throw new UnsupportedFormatException("Cannot determine input format from file name.");
                    }

                    if (embeddings == null)
                    {
                        embeddings = new Dictionary<int, byte[]>();
                    }
                    exporter.Export(inStm, outStm, snippetInfoCollection, embeddings);
                    Logger.Info("Finished processing file " + inStm.FileName + ".");
                }
            }
            catch (ConversionException ce)
            {
                ErrorHandler.ReportError(ce);
                // A bare throw keeps the original exception type and stack trace for the caller.
                throw;
            }
            catch (Exception e)
            {
                ErrorHandler.ReportError(e);
                throw new UnexpectedErrorException("Export engine", e);
            }
            finally
            {
                #region RESTORE THE USER'S CURRENT THREAD CULTURE

                Thread.CurrentThread.CurrentCulture = threadCulture;

                #endregion
            }
        }
    }
}
