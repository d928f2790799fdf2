/*
 * Converts each queued input file into an in-memory document and then writes whichever outputs the
 * flags select: a XAP package built from a reference XAP plus the converted document, per-resource
 * and per-page zip files, a grouped pages zip, saved XML, metadata files, an HTML preview with
 * optional term highlighting, per-page text and per-page PNG thumbnails. The base class hands
 * items to DoAction. For each item, DoAction first works out the output path and failure folder by
 * mirroring the input's subfolder under OutputDir, then converts the file, then runs each enabled
 * output step in a fixed order. Counters and sizes are stored on the instance while each file is
 * processed, so a reader sees values from the latest item. Several steps share one temporary
 * folder beside the executable; each of those steps recreates the folder and deletes it when done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using RallaRen.Thumbnails.WPFRenderer;
using log4net;
using ICSharpCode.SharpZipLib.Zip;
using ZipLib = ICSharpCode.SharpZipLib;

using RallaRen;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.HtmlOutput;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.DocumentConversion.Output;
using RallaRen.DocumentConversion.Output.Highlighting;
using InputFormat = RallaRen.DocumentConversion.InputFormat;

namespace DocumentConverter
{
    class ConvertFilesThread : SequentialActionThread<InputFileItem>
    {
        /// <summary>
        /// Static, so every instance of the class shares one lock object across threads.
        /// </summary>
        protected static Object m_OutputSyncRoot = new Object();

        /// <summary>
        /// Properties with private setters are results that DoAction fills in for the item being
        /// processed. The settable properties and public fields are inputs that choose which
        /// outputs DoAction writes.
        /// </summary>
        public string InputPath { get; private set; }
        public string OutputDir { get; private set; }
        public AutoResetEvent WaitHandle { get; private set; }
        public int Jbig2Count { get; private set; }
        public int PreOcrCount { get; private set; }
        public int ResourceCount { get; private set; }
        public int PageCount { get; private set; }
        public int AttachmentsCount { get; private set; }
        public long AttachmentsCompressedSize { get; private set; }
        public long ResourcexmlCompresedSize { get; private set; }
        public long XAPCompressedSize { get; private set; }
        public long InputFileSize { get; private set; }
        public bool FontHighlightMode { get; private set; }

        /// <summary>
        /// XAP output is on exactly when a reference XAP path is given, because that package
        /// supplies every file except the converted document folder.
        /// </summary>
        private bool GenerateXap { get { return ReferenceXap != null; } }
        public bool GenerateResources { get; set; }
        public bool GeneratePages { get; set; }
        public bool GenerateGroupedPages { get; set; }
        public bool HtmlOutput = false;
        public bool TextOutput = false;
        public bool MetadataOutput = false;
        public bool ImageOutput = false;
        public bool XmlOutput = false;

        public TimeSpan CleanConversionTime { get; private set; }
        public string ReferenceXap { get; set; }
        /// <summary>
        /// May hold several space-separated terms. It is read only when HtmlOutput is on, and an
        /// empty value skips the highlighted pages.
        /// </summary>
        public string HighlightTerm = string.Empty;
        public bool ServerMode { get; set; }

        /////////////////////////
        // Predictive preview analytics
        //
        public bool PredictivePreviewAnalytics { get; set; } // if set, other data will be set in this class.
        public bool HtmlPreviewPerformanceAnalysis { get; set; } // if set, HTML write process will collect data, set CompoundPerformanceResult.
        /// <summary>
        /// Replaced only when both HtmlOutput and HtmlPreviewPerformanceAnalysis are on; otherwise
        /// it keeps whatever value it had before.
        /// </summary>
        public CompoundPerformancePoint CompoundPerformanceResult { get; set; }

        /// <param name="itemQueue">queue of files to be converted</param>
        /// <param name="inputPath">Input path from which the queue has been loaded (path will also contain '*' wildcards)</param>
        /// <param name="outputDir">Output directory base</param>
        public ConvertFilesThread(Queue<InputFileItem> itemQueue, string inputPath, string outputDir, bool FontHighlightMode) : base(itemQueue)
        {
            InputPath = inputPath;
            // Resolved to an absolute path once, against the working directory at construction, so
            // SetupOutputPaths can combine and compare full paths against it.
            OutputDir = Path.GetFullPath(outputDir);
            this.FontHighlightMode = FontHighlightMode;
        }

        //On console application startup CurrentCulture is set to keyboard layout, this is undesirable, so if it's not InvariantCulture force it to be so.
        protected override void DoAction(InputFileItem inputFileItem)
        {
            var input = inputFileItem.Path;
            string outputFilePath = string.Empty;
            string failedOutputDir = string.Empty;
            // Runs before conversion so the output folder exists and failedOutputDir is already
            // known if the catch block needs it.
            SetupOutputPaths(input, ref outputFilePath, ref failedOutputDir);
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            
            // log4net GlobalContext properties are shared by all threads, so with several worker
            // threads this holds the name of whichever file was set last.
            log4net.GlobalContext.Properties["InputFileName"] = Path.GetFileName(input);


            var startTime = DateTime.Now;
            var req = RequestParameters.FromPath(input);
            var inputExtension = Path.GetExtension(input).TrimStart(new char[] { '.' });
            var inputformat = InputFormatProvider.FromFileName(input);
            ISettings setting;
            // A recognised format gets its own settings; an unknown format falls back to the
            // global settings. The scope is attached to the request, so the engine and the
            // SaveFailed check in the catch block read the same settings.
            if (inputformat != InputFormat.Unknown)
            {
                setting = Settings.Default.Configuration.Get(inputformat);
            }
            else
            {
                setting = Settings.Default.Configuration.GlobalSettings;
            }
            req.SetSettingsScope(new SettingsScope(setting));

            if (!FontHighlightMode)
            {
                Console.WriteLine("Started processing file {0}.", req.FileName);
            }

            Document doc = null;
            try
            {

                // A .xap input is loaded as an already converted document instead of going through
                // the engine. The comparison is case-sensitive, so ".XAP" goes to the engine.
                if (input.EndsWith(".xap"))
                {
                    doc = Document.LoadDocumentFromXap(input);
                }
                else
                {
                    // Content supplied in memory is used before the file on disk. InputFileSize is
                    // set only on the disk path below and otherwise keeps its previous value.
                    if (inputFileItem.Content != null)
                    {
                        doc = ConversionEngine.ConvertDocument(inputFileItem.Content, req).Document;
                    }
                    else using (var stream = new MemoryStream(File.ReadAllBytes(input)))
                        {
                            InputFileSize = stream.Length;
                            doc = ConversionEngine.ConvertDocument(stream, req).Document;
                        }
                }
                // Measures only loading and conversion; the output steps below are not included.
                CleanConversionTime = DateTime.Now - startTime;

                if (PredictivePreviewAnalytics)
                {
                    CountJbig2Resources(doc);
                    CountPreOcrPages(doc);
                    AttachmentsCount = doc.Attachments.Count;
                    PageCount = doc.Pages.Count;
                    ResourceCount = doc.Resources.Count;
                }

                // For example, thread 5 in process 1234 uses "TempFiles-5-1234" next to the
                // assembly, so concurrent threads and processes do not share a folder.
                var tempFilesDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TempFiles-" + Thread.CurrentThread.ManagedThreadId + "-" + Process.GetCurrentProcess().Id);

                if (FontHighlightMode)
                {
                    // Written to the root of OutputDir, not to the mirrored subfolder, so each
                    // file in this mode replaces the previous Resources.xml.
                    string resourcesXmlPath = Path.Combine(OutputDir, "Resources.xml");
                    Logger.Debug(String.Format("Writing resources to: '{0}'.", resourcesXmlPath));
                    File.WriteAllText(resourcesXmlPath, doc.Resources.GetResourcesXml());
                }


                if (GenerateXap)
                {
                    // CreateDirectory empties any leftover folder first, so the package receives
                    // only this item's files.
                    CreateDirectory(tempFilesDir);
                    const string documentZipName = "document.zip";

                    var zipper = new FastZip();
                    var documentZipPath = Path.Combine(tempFilesDir, documentZipName);
                    using (var fs = new FileStream(documentZipPath, FileMode.Create))
                    {
                        // The document is serialized as a zip archive, which is then unpacked into
                        // the temp folder so its files sit beside the reference XAP contents.
                        doc.WriteToStreamImpl(fs, "document");
                        fs.Close();
                    }


                    zipper.ExtractZip(documentZipPath, tempFilesDir, null);
                    File.Delete(documentZipPath);

                    // The directory filter "-^document$" excludes a folder named document from the
                    // reference XAP. Overwrite.Never keeps files already unpacked from the
                    // converted document.
                    zipper.ExtractZip(ReferenceXap, tempFilesDir, FastZip.Overwrite.Never, null, null, "-^document$", false);
                    // Packs the whole temp folder, recursively, into outputFilePath, which is the
                    // input file name plus ".xap".
                    zipper.CreateZip(outputFilePath, tempFilesDir, true, ".*");


                    // Reads the finished package back to total compressed sizes. For example,
                    // entries document/page1 (100) and document/attachment1 (40) give
                    // XAPCompressedSize 140 and AttachmentsCompressedSize 40. The resource.xml
                    // size is assigned rather than summed.
                    var zip = new ZipInputStream(new FileStream(outputFilePath, FileMode.Open, FileAccess.Read));
                    XAPCompressedSize = 0;
                    AttachmentsCompressedSize = 0;
                    ZipEntry entry;
                    while ((entry = zip.GetNextEntry()) != null)
                    {
                        if (entry.Name.StartsWith("document/"))
                        {
                            XAPCompressedSize += entry.CompressedSize;
                        }
                        if (entry.Name.StartsWith("document/attachment"))
                        {
                            AttachmentsCompressedSize += entry.CompressedSize;
                        }
                        if (entry.Name.Contains("document/resource.xml"))
                        {
                            ResourcexmlCompresedSize = entry.CompressedSize;
                        }
                    }
                    zip.Close();

                    // The host page is written next to the .xap because the template refers to the
                    // package by file name only.
                    GenerateHtmForXap(outputFilePath, FontHighlightMode);
                    Directory.Delete(tempFilesDir, true);
                }

                if (GenerateResources)
                {
                    CreateDirectory(tempFilesDir);
                    int resourceIndex = 1;
                    // Each resource is written alone to the temp folder, and the folder is zipped
                    // to a file beside the output, for example "report.1.res" for the first
                    // resource of report.pdf. The file is deleted before the next one, so each zip
                    // holds a single resource. Numbering starts at 1 and follows enumeration
                    // order.
                    foreach (var resource in doc.Resources.Values)
                    {
                        var name = string.Format("{0}.{1}.res", Path.GetFileNameWithoutExtension(input), resourceIndex);
                        File.WriteAllBytes(Path.Combine(tempFilesDir, name), resource.Bytes);
                        var resZipper = new FastZip();
                        resZipper.CreateZip(Path.Combine(Path.GetDirectoryName(outputFilePath), name), tempFilesDir, true, ".*");
                        File.Delete(Path.Combine(tempFilesDir, name));
                        resourceIndex++;
                    }
                    Directory.Delete(tempFilesDir, true);
                }

                if (GeneratePages)
                {
                    CreateDirectory(tempFilesDir);
                    // Same pattern as the resources step, one zip per page. Names use the page's
                    // PageIndex as is, for example "report.<PageIndex>.page".
                    foreach (var page in doc.Pages)
                    {
                        var name = string.Format("{0}.{1}.page", Path.GetFileNameWithoutExtension(input), page.PageIndex);
                        File.WriteAllText(Path.Combine(tempFilesDir, name), page.PageXml);
                        var resZipper = new FastZip();
                        resZipper.CreateZip(Path.Combine(Path.GetDirectoryName(outputFilePath), name), tempFilesDir, true, ".*");
                        File.Delete(Path.Combine(tempFilesDir, name));
                    }
                    Directory.Delete(tempFilesDir, true);
                }

                if (GenerateGroupedPages)
                {
                    CreateDirectory(tempFilesDir);

                    // Unlike GeneratePages, all page files accumulate before one zip named "<input
                    // name without extension>.pages" is created from the folder.
                    foreach (var page in doc.Pages)
                    {
                        var name = string.Format("{0}.{1}.page", Path.GetFileNameWithoutExtension(input), page.PageIndex);
                        File.WriteAllText(Path.Combine(tempFilesDir, name), page.PageXml);
                    }

                    {
                        var name = string.Format("{0}.pages", Path.GetFileNameWithoutExtension(input));
                        var resZipper = new FastZip();
                        resZipper.CreateZip(Path.Combine(Path.GetDirectoryName(outputFilePath), name), tempFilesDir, true, ".*");
                        Directory.Delete(tempFilesDir, true);
                    }

                }

                if (XmlOutput)
                {
                    // For example, input report.pdf is saved into a "report.pdf_xml" folder beside
                    // the .xap path.
                    string xmlOutDir = Path.Combine(Path.GetDirectoryName(outputFilePath), String.Format("{0}_xml", Path.GetFileName(input)));
                    doc.Save(xmlOutDir);
                }

                if (MetadataOutput)
                {
                    GenerateMetadata(doc, Path.GetDirectoryName(outputFilePath), Path.GetFileName(input));
                }

                if (HtmlOutput)
                {
                    // The temp folder is only created and removed here. The HTML itself goes to
                    // "<input file name>_html" beside the .xap path.
                    CreateDirectory(tempFilesDir);
                    string htmlOutDir = String.Format("{0}_html", Path.GetFileName(input));
                    Console.WriteLine("Converting document to Html...");
                    var docPerfPoints =  new List<HtmlPerformancePoint>();
                    DateTime start1 = DateTime.Now;
                    // Performance points are collected only when analysis is on; otherwise null is
                    // passed.
                    HtmlConverter.GenerateHtmlPreview(doc, Path.Combine(Path.GetDirectoryName(outputFilePath), htmlOutDir), HtmlPreviewPerformanceAnalysis? docPerfPoints : null);
                    // Highlighting runs after the plain preview because it reads the pages/ folder
                    // that GenerateHtmlPreview wrote. The reported time includes both steps.
                    if (!string.IsNullOrEmpty(HighlightTerm))
                    {
                        //output Html Preview with Highlight+Highlight Classes Term
                        GenerateHighlightedHtmlPreview(doc, Path.Combine(Path.GetDirectoryName(outputFilePath), htmlOutDir), HighlightTerm);
                    }
                    int elapse = (int)(DateTime.Now - start1).TotalMilliseconds;
                    Console.WriteLine("Html conversion done in {0} ms", elapse);

                    if (HtmlPreviewPerformanceAnalysis)
                    {
                        var fixedPagePerfPoints = new List<FixedPagePerformancePoint>();
                        // Points are gathered for the main document first and then for each
                        // attachment, and attachments are labelled by their own file names.
                        CollectFixedPagePerformancePoints(input, doc, fixedPagePerfPoints);
                        if (doc.Attachments.Count > 0)
                        {
                            foreach (var att in doc.Attachments)
                            {
                                CollectFixedPagePerformancePoints(att.FileName, att, fixedPagePerfPoints);
                            }
                        }
                        CompoundPerformanceResult = new CompoundPerformancePoint();
                        CompoundPerformanceResult.HtmlPoints = docPerfPoints;
                        CompoundPerformanceResult.FixedPagePoints = fixedPagePerfPoints;
                    }

                    Directory.Delete(tempFilesDir, true);

                }
                if (TextOutput)
                {
                    string textOutDir = Path.Combine(Path.GetDirectoryName(outputFilePath), String.Format("{0}_text", Path.GetFileName(input)));
                    CreateDirectory(textOutDir);
                    Console.WriteLine("Writing full text...");
                    DateTime start1 = DateTime.Now;
                    // Files are numbered from 1, so the first page is written as page1.txt in
                    // "<input file name>_text".
                    for (int i = 0; i < doc.Pages.Count; i++)
                    {
                        DateTime start2 = DateTime.Now;
                        File.WriteAllText(Path.Combine(textOutDir, String.Format("page{0}.txt", i + 1)), doc.Pages[i].GetPageText(doc.Resources));
                        int elapse2 = (int)(DateTime.Now - start2).TotalMilliseconds;
                        Console.WriteLine("Page {0} full text: {1} ms", i + 1, elapse2);
                    }
                    int elapse1 = (int)(DateTime.Now - start1).TotalMilliseconds;
                    Console.WriteLine("Done writing full text, took {0} ms", elapse1);
                }
                if (ImageOutput)
                {
                    string imageOutDir = Path.Combine(Path.GetDirectoryName(outputFilePath), String.Format("{0}_image", Path.GetFileName(input)));
                    CreateDirectory(imageOutDir);
                    Console.WriteLine("Writing thumbnail images...");
                    DateTime start1 = DateTime.Now;
                    // Each page is rendered to an image stream and written as pageN.png, numbered
                    // from 1, in "<input file name>_image".
                    for (int i = 0; i < doc.Pages.Count; i++)
                    {
                        DateTime start2 = DateTime.Now;
                        MemoryStream imgStream = new ThumbnailGenerator().MakeThumbnailFromPage(doc.Pages[i], 0, 0, (RallaRen.Silverlight.PageRenderingOptions)null, true);
                        imgStream.Flush();
                        File.WriteAllBytes(Path.Combine(imageOutDir, String.Format("page{0}.png", i + 1)), imgStream.ToArray());
                        int elapse2 = (int)(DateTime.Now - start2).TotalMilliseconds;
                        Console.WriteLine("Page {0} thumbnail image: {1} ms", i + 1, elapse2);
                    }
                    int elapse1 = (int)(DateTime.Now - start1).TotalMilliseconds;
                    Console.WriteLine("Done writing thumbnails, took {0} ms", elapse1);
                }

            }
            catch (ConversionException e)
            {
                // When the settings ask for it, the failing input is copied into the mirrored
                // Failed folder and replaces any earlier copy there.
                if (req.SettingsScope.SaveFailed)
                {
                    if (!Directory.Exists(failedOutputDir))
                    {
                        Directory.CreateDirectory(failedOutputDir);
                    }

                    File.Copy(input, Path.Combine(failedOutputDir, Path.GetFileName(input)), true);
                }

                // Each flag prints False when the exception carries no source profile.
                Console.WriteLine("Attachments: {0}", ((e.SourceDocumentProfile != null) && e.SourceDocumentProfile.HasAttachments));
                Console.WriteLine("OCR: {0}", ((e.SourceDocumentProfile != null) && e.SourceDocumentProfile.IsOCRed));
                Console.WriteLine("Pre-OCR: {0}", ((e.SourceDocumentProfile != null) && e.SourceDocumentProfile.IsPreOCRed));

                // Rethrown so the caller still sees the failure after the diagnostics are printed.
                throw;
            }
            catch (Exception e)
            {
                // Other exceptions are printed and rethrown without copying the input to the
                // Failed folder.
                Console.WriteLine("DocumentConverter error occurred:\n{0}", e.ToString());
                throw;
            }
        }


        /// <summary>
        /// Generates metadata output withing outputFilePath directory.
        /// </summary>
        private void GenerateMetadata(Document document, string baseDir, string filename = null)
        {
            // Recurses through attachments. For example, report.pdf with a Title entry and an
            // attachment a.docx writes report.pdf_metadata/Title.metadata, and the attachment's
            // files go under report.pdf_metadata/attachments/a.docx_metadata. Attachments use
            // their own FileName because no filename is passed.
            var metadataDirectory = Path.Combine(baseDir, (filename ?? document.FileName) + "_metadata");

            // The folder is created only when this document has metadata.
            // Directory.CreateDirectory still creates missing parent folders for attachments that
            // have metadata.
            if (document.Metadata.Any())
            {
                if (!Directory.Exists(metadataDirectory))
                {
                    Directory.CreateDirectory(metadataDirectory);
                }

                foreach (var metadata in document.Metadata)
                {
                    File.WriteAllText(Path.Combine(metadataDirectory, metadata.Key + ".metadata"), metadata.Value.Value);
                }
            }

            if (document.Attachments.Any())
            {
                var attachmentBaseDir = Path.Combine(metadataDirectory, "attachments");

                foreach (var attachment in document.Attachments)
                {
                    GenerateMetadata(attachment, attachmentBaseDir);
                }
            }
        }


        /// <summary>
        /// Builds one point per page. Each point holds the count of drawing start elements in the
        /// page XML, the raw and compressed XML sizes in KB, and the count and total size of the
        /// page's image and EMF+ resources.
        /// </summary>
        private static void CollectFixedPagePerformancePoints(string inputFilePath, Document inMemoryDocument, List<FixedPagePerformancePoint> fixedPagePerfPoints)
        {
            FixedPagePerformancePoint pagePerfPoint = new FixedPagePerformancePoint();
            foreach (var page in inMemoryDocument.Pages)
            {
                // A fresh point for each page; the instance created before the loop is never added
                // to the list.
                pagePerfPoint = new FixedPagePerformancePoint();
                pagePerfPoint.PageNumber = page.PageIndex + 1;
                pagePerfPoint.FileName = Path.GetFileName(inputFilePath);
                pagePerfPoint.Extention = Path.GetExtension(inputFilePath).Replace(".", "");
                using (Stream stream = new MemoryStream())
                {
                    // Deflater level 1 is the fastest, lightest compression level.
                    using (var compStream = new ZipLib.Zip.Compression.Streams.DeflaterOutputStream(stream, new ZipLib.Zip.Compression.Deflater(1)))
                    {
                        var pageStringBytes = Encoding.UTF8.GetBytes(page.PageXml);
                        using (var pageStream = new MemoryStream(pageStringBytes))
                        {
                            using (XmlReader reader = XmlReader.Create(pageStream))
                            {
                                while (reader.Read())
                                {
                                    if (reader.IsStartElement())
                                    {
                                        if (reader.Name == "drawing")
                                        {
                                            pagePerfPoint.FixedPageDrawingsCount++;
                                        }
                                    }
                                }
                            }
                        }
                        compStream.Write(pageStringBytes, 0, pageStringBytes.Length);
                        compStream.Flush();
                        // Finish writes the remaining deflate output before the length is read.
                        compStream.Finish();
                        pagePerfPoint.FixedPageSize = (double)pageStringBytes.Length / 1024;
                        pagePerfPoint.FixedPageCompressedSize = (double)compStream.Length / 1024;
                    }
                }

                //Count Assets and total Size
                foreach (var resource in page.PageResources)
                {
                    if (resource.Type == ResourceType.Emfp || resource.Type == ResourceType.Image)
                    {
                        pagePerfPoint.FixedPageResourcesCount += 1;
                        // Each resource is rounded up to whole KB before adding, so a 1500-byte
                        // image counts as 2 KB. The XML sizes above are left fractional, so 2048
                        // bytes is 2.0.
                        pagePerfPoint.FixedPageResourcesSize += Math.Ceiling((double)resource.Bytes.Length / 1024);
                    }
                }

                fixedPagePerfPoints.Add(pagePerfPoint);
            }
        }

        /// <summary>
        /// Deletes any existing folder with its contents, so the folder the caller gets is always
        /// empty.
        /// </summary>
        private static void CreateDirectory(string dir)
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
            Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// A page counts once however many is-pre-ocr elements it holds, at any depth; each page's
        /// XML is fully parsed to check.
        /// </summary>
        private void CountPreOcrPages(Document inMemoryDocument)
        {
            PreOcrCount = 0;
            foreach (var page in inMemoryDocument.Pages)
            {
                var pageXml = new XmlDocument();
                pageXml.LoadXml(page.PageXml);
                var preOcrElements = pageXml.GetElementsByTagName("is-pre-ocr");
                if (preOcrElements.Count > 0)
                {
                    PreOcrCount++;
                }
            }
        }

        /// <summary>
        /// Counts image resources whose Base64 text begins with a fixed prefix, which compares the
        /// first bytes of the image data.
        /// </summary>
        private void CountJbig2Resources(Document inMemoryDocument)
        {
            Jbig2Count = 0;
            foreach (var resource in inMemoryDocument.Resources.Values)
            {
                if (resource.Type == ResourceType.Image)
                {
                    var bytes = System.Convert.ToBase64String(resource.Bytes);
                    if (bytes.StartsWith("AAAAAAA"))
                    {
                        Jbig2Count++;
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the input's subfolder below the wildcard root. For example, InputPath
        /// "C:\in\*\*.pdf" cuts at the first '*' to give dirBase "C:\in". Input "C:\in\a\b\x.pdf"
        /// then gives dirDiff "a\b", output "OutputDir\a\b\x.pdf.xap" and failed folder
        /// "OutputDir\Failed\a\b". With an empty InputPath, everything goes straight into
        /// OutputDir.
        /// </summary>
        private void SetupOutputPaths(string inputFilePath, ref string outputFilePath, ref string failedOutputDir)
        {
            var dirBase = string.Empty;
            var dirDiff = string.Empty;

            if (!string.IsNullOrEmpty(InputPath))
            {
                var wildcardPosition = InputPath.IndexOf("*");
                dirBase = wildcardPosition == -1 ? Path.GetDirectoryName(Path.GetFullPath(InputPath)) : Path.GetDirectoryName(Path.GetFullPath(InputPath.Substring(0, wildcardPosition)));

                // The extra 1 skips the separator after dirBase. A file directly in dirBase, whose
                // folder length equals dirBase.Length, gets no subfolder.
                if (Path.GetDirectoryName(Path.GetFullPath(inputFilePath)).Length > dirBase.Length + 1)
                {
                    dirDiff = Path.GetDirectoryName(Path.GetFullPath(inputFilePath)).Substring(dirBase.Length + 1);
                }
            }

            var outputDir = string.IsNullOrEmpty(dirDiff) ? OutputDir : Path.Combine(OutputDir, dirDiff);

            if (!Directory.Exists(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            outputFilePath = Path.Combine(outputDir, Path.GetFileName(inputFilePath) + ".xap");

            failedOutputDir = string.IsNullOrEmpty(dirDiff) ? Path.Combine(OutputDir, "Failed") : Path.Combine(Path.Combine(OutputDir, "Failed"), dirDiff);
            
        }

        /// <summary>
        /// Fills the HostPageTemplate.html found beside the executable. [XAP PATH] becomes the bare
        /// file name, [Highlight] becomes true or false, and [VIEW ONLY] is always true. The page
        /// is saved as "&lt;xap path&gt;.html", for example "report.pdf.xap.html".
        /// </summary>
        private static void GenerateHtmForXap(string outputFilePath, bool fontHighlightMode)
        {
            var htmlPageTemplate = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "HostPageTemplate.html"));
            var xapFilename = Path.GetFileName(outputFilePath);
            var htmlText = htmlPageTemplate.Replace("[XAP PATH]", xapFilename);
            if (fontHighlightMode)
            {
                htmlText = htmlText.Replace("[Highlight]", "true");
            }
            else
            {
                htmlText = htmlText.Replace("[Highlight]", "false");
            }
            File.WriteAllText(outputFilePath + ".html", htmlText.Replace("[VIEW ONLY]", "true"));
        }
        /// <summary>
        /// Expects the plain preview's pages/ folder to exist already. It writes highlighted copies
        /// to hh_pages and then an "index_hh" index that points at "hh_pages/".
        /// </summary>
        public void GenerateHighlightedHtmlPreview(Document doc, string htmlOutDir, string term)
        {
            Logger.Debug(String.Format("Started converting document '{0}' to HTML with highlight for {1}.", doc.FileName, term));

            WriteHighlightedHtmlPages(doc, htmlOutDir, term);
            HtmlConverter.WriteIndexHtml(doc, htmlOutDir, "index_hh", "hh_pages/");
        }

        /// <summary>
        /// Copies depth first, creating each subfolder under the target before copying its files.
        /// Existing files in the target are overwritten.
        /// </summary>
        public static void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target)
        {
            foreach (DirectoryInfo dir in source.GetDirectories())
            {
                CopyFilesRecursively(dir, target.CreateSubdirectory(dir.Name));
            }
            foreach (FileInfo file in source.GetFiles())
            {
                file.CopyTo(Path.Combine(target.FullName, file.Name), true);
            }
        }

        private void WriteHighlightedHtmlPages(Document doc, string htmlOutDir, string term)
        {
            string pagesOutDir = Path.Combine(htmlOutDir, "pages");
            string hhpagesOutDir = Path.Combine(htmlOutDir, "hh_pages");
            if (!Directory.Exists(hhpagesOutDir))
            {
                Directory.CreateDirectory(hhpagesOutDir);
            }

            // The preview's resources are copied into hh_pages so the highlighted pages can use
            // the same relative resource paths as the plain pages.
            DirectoryInfo source = new DirectoryInfo(Path.Combine(pagesOutDir, "resources"));
            string targetResourcesDir = Path.Combine(hhpagesOutDir, "resources");
            DirectoryInfo target = new DirectoryInfo(Path.Combine(hhpagesOutDir, "resources"));

            if (!Directory.Exists(targetResourcesDir))
            {
                Directory.CreateDirectory(targetResourcesDir);
            }
            CopyFilesRecursively(source, target);
            
            // Each space-separated word is searched for on its own. "annual report" highlights
            // every "annual" and every "report", not the phrase.
            string[] terms = term.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
            IHtmlHighlighter hl = new HtmlHighlighter();
            for (int i = 0; i < doc.Pages.Count; i++)
            {
                string pageFilePath = Path.Combine(pagesOutDir, string.Format("page{0}.html", i + 1));
                string pageTextContent = doc.Pages[i].GetPageText(doc.Resources);
                string rawHtmlContent = File.ReadAllText(pageFilePath);
                List<WordEntry> hitTerms = new List<WordEntry>();
                foreach (var aTerm in terms)
                {
                    List<WordOccurrence> occurences = new List<WordOccurrence>();
                    int start = 0;
                    while (true)
                    {
                        // The search is case-insensitive and the matches do not overlap, because
                        // the search restarts after each match. For example, "aa" in "aaa" matches
                        // once, at 0. Offsets refer to the text from GetPageText, which TagTerms
                        // maps back onto the page.
                        start = pageTextContent.IndexOf(aTerm, start, StringComparison.InvariantCultureIgnoreCase);
                        if (start == -1) break;
                        occurences.Add(new WordOccurrence(start, aTerm.Length));
                        start += aTerm.Length;
                    }
                    // Every term gets an entry even with no occurrences, and all entries use the
                    // same CSS class.
                    hitTerms.Add(new WordEntry(aTerm, occurences, new string[] { "HighlightDocumentViewerSearchTerm" }));
                }
                // Only the markup from the first "<html" onward is passed on, so anything before
                // it is dropped from the highlighted page.
                string htmlTaggedPage = hl.TagTerms(doc.Pages[i], hitTerms, rawHtmlContent.Substring(rawHtmlContent.IndexOf("<html")));
                File.WriteAllText(Path.Combine(hhpagesOutDir, string.Format("page{0}.html", i + 1)), htmlTaggedPage);
                // Prints the zero-based loop index, while the file names above are numbered from
                // 1.
                Console.WriteLine("Finished highlighted HTML generation for page {0} term {1}", i, term);
            }
            Console.WriteLine("Finished writing highlighted HTML pages for term {0}", term);
        }
    }
}
