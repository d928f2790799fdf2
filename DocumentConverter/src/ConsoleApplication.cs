/*
 * Runs document conversions either as a one-shot batch or as a command-driven server. In batch
 * mode, LocalRun collects input paths and fills one queue that ThreadCount ConvertFilesThread
 * workers share. A one-second timer checks every worker for timeouts while the main thread waits,
 * and each finished file raises FileConvertedCallback, which tallies counts and logs statistics.
 * In server mode, ServerRun reads commands from stdin or from a pair of named pipes opened by
 * PipeModeRun and stores settings until START. ServerModeStart then converts that single file and
 * ServerModeCallback reports the result. The switch properties hold the options for both modes and
 * are copied onto each worker before it starts.
 */
using System;
using System.Collections.Generic;

using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using RallaRen.DocumentConversion;
using RallaRen.Thumbnails;
using System.Threading;
using RallaRen.Utils.Console;
using RJH.CommandLineHelper;
using ZipLib = ICSharpCode.SharpZipLib;

namespace DocumentConverter
{
    public class ConsoleApplication : BaseConsoleApplication
    {

        /// <summary>
        /// Win32 CreateFile; used here to open an already existing named pipe by name as a client,
        /// with the handle wrapped in a SafeFileHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern SafeFileHandle CreateFile(string pipeName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplate);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int ConnectNamedPipe(SafeFileHandle hNamedPipe, IntPtr lpOverlapped);

        private string pipeName = string.Empty;

        /// <summary>
        /// Set by PipeModeRun; Read and the result reporting check it for null to tell pipe mode
        /// from plain console mode.
        /// </summary>
        private FileStream pipeStreamRecv = null;
        /// <summary>
        /// Stays null unless PipeModeRun opened it; WriteOutput falls back to the console while it
        /// is null.
        /// </summary>
        private FileStream pipeStreamSend = null;

        private SafeFileHandle pipeHandleRecv = null;
        private SafeFileHandle pipeHandleSend = null;

        /// <summary>
        /// Used both as the FileStream buffer size and as the most bytes one Read call returns, so
        /// a message longer than 1024 bytes arrives over more than one Read.
        /// </summary>
        private int BUFFER_SIZE = 1024;

        /// <summary>
        /// Win32 access and flag values passed to CreateFile when opening the two pipes.
        /// </summary>
        private uint GENERIC_READ = 0x80000000;
        private uint GENERIC_WRITE = 0x40000000;
        private uint OPEN_EXISTING = 3;
        private uint FILE_FLAG_OVERLAPPED = 0x40000000;

        /// <summary>
        /// Static and shared by every timer tick; HandleTimeout adds one per worker per tick, not
        /// one per second.
        /// </summary>
        private static int PeakSecondsCounter = 0;
        private const int PeakSecondsPeriod = 40; //print every 40 seconds accumulated time (not cumulative) of 1 second (see timeout frequency below).

        private const string FIELD_BREAK = "::";

        /// <summary>
        /// Sends the message as ASCII over the send pipe and flushes so the peer sees it at once;
        /// callers go through WriteOutput, which only calls this when the send pipe exists.
        /// </summary>
        private void Write(string message)
        {
            byte[] buffer = new ASCIIEncoding().GetBytes(message);
            pipeStreamSend.Write(buffer, 0, buffer.Length);
            pipeStreamSend.Flush();
        }

        private string Read()
        {
            // Without a receive pipe (stdin/stdout server mode) there is no acknowledgement to read.
            if (pipeStreamRecv == null)
            {
                return string.Empty;
            }
            byte[] buffer = new byte[BUFFER_SIZE];
            ASCIIEncoding encoder = new ASCIIEncoding();
            // One call returns whatever the pipe delivers, up to BUFFER_SIZE bytes, and that chunk
            // is treated as one whole command or acknowledgement.
            int bytesRead = pipeStreamRecv.Read(buffer, 0, BUFFER_SIZE);
            // Zero bytes means the end of the stream; GetCommand turns the resulting empty string
            // into exit.
            if (bytesRead == 0)
            {
                return string.Empty;
            }
            return encoder.GetString(buffer, 0, bytesRead);
        }

        [CommandLineSwitch("RunTitle", "A run title."), CommandLineAlias("RT")]
        public string RunTitle
        {
            get;
            set;
        }

        [CommandLineSwitch("InputPath", "An input path."), CommandLineAlias("I")]
        public string InputPath
        {
            get;
            set;
        }

        [CommandLineSwitch("Recursive", "Process an entire directory, recursively"), CommandLineAlias("R")]
        public bool Recursive
        {
            get;
            set;
        }
                
        [CommandLineSwitch("File", "An input text file containing the list of files to convert"), CommandLineAlias("F")]
        public string File
        {
            get;
            set;
        }

        [CommandLineSwitch("OutputDir", "An output directory."), CommandLineAlias("O")]
        public string OutputDir
        {
            get;
            set;
        }

        /// <summary>
        /// In seconds; both run modes convert it with TimeSpan.FromSeconds.
        /// </summary>
        [CommandLineSwitch("Timeout", "Timeout for one file conversion."), CommandLineAlias("T")]
        public int Timeout
        {
            get;
            set;
        }

        [CommandLineSwitch("ServerMode", "Enable Server Mode"), CommandLineAlias("S")]
        public bool ServerMode
        {
            get;
            set;
        }

        [CommandLineSwitch("Pipe", "Enable pipe communication"), CommandLineAlias("P")]
        public bool PipeMode
        {
            get;
            set;
        }

        [CommandLineSwitch("PipeNameSend", "The name of the pipe"), CommandLineAlias("PipeNameSend")]
        public string PipeNameSend
        {
            get;
            set;
        }

        [CommandLineSwitch("PipeNameRecv", "The name of the pipe"), CommandLineAlias("PipeNameRecv")]
        public string PipeNameRecv
        {
            get;
            set;
        }

        [CommandLineSwitch("FontHighlight", "Enable FontHighlight Mode"), CommandLineAlias("H")]
        public bool FontHighlightMode
        {
            get;
            set;
        }

  
        [CommandLineSwitch("PredictivePreviewAnalytics", "Analyze and return information for Predictive Preview, e.g. count of JBIG2 images etc. May hinder performance!"), CommandLineAlias("PPA")]
        public bool PredictivePreviewAnalytics
        {
            get;
            set;
        }

        [CommandLineSwitch("HtmlPreviewPerformanceAnalysis", "Analyze and return information for measuring the performance of genereting a html preview, e.g. html resource count and size, conversion time etc. May hinder performance!"), CommandLineAlias("HtmlPreviewPA")]
        public bool HtmlPreviewPerformanceAnalysis
        {
            get;
            set;
        }

        /// <summary>
        /// Zero means not given; LocalRun then runs a single worker.
        /// </summary>
        [CommandLineSwitch("ThreadCount", "Max worker thread count."), CommandLineAlias("TC")]
        public int ThreadCount
        {
            get;
            set;
        }

        [CommandLineSwitch("GenerateSinglePages", "Whether to generate single pages and resources."), CommandLineAlias("GSP")]
        public bool GenerateSinglePages
        {
            get;
            set;
        }

        [CommandLineSwitch("GenerateGroupedPages", "Whether to generate grouped pages and resources."), CommandLineAlias("GGP")]
        public bool GenerateGroupedPages
        {
            get;
            set;
        }

        [CommandLineSwitch("ReferenceXap", "Path to reference XAP. If sepcified, the program will generate XAP and two HTML files for each document."), CommandLineAlias("XAP")]
        public string ReferenceXap
        {
            get;
            set;
        }

        /// <summary>
        /// When set, InitInputFilesQueue reads every input file fully into memory before any worker
        /// starts.
        /// </summary>
        [CommandLineSwitch("Preload", "Preload all input files in memory before processing."), CommandLineAlias("Preload")]
        public bool PreloadFiles
        {
            get;
            set;
        }

        [CommandLineSwitch("HTML", "Flag to toggle Html output."), CommandLineAlias("H")]
        public bool HtmlOutput
        {
            get;
            set;
        }

        [CommandLineSwitch("HighlightTerm", "Value to highlight"), CommandLineAlias("Term")]
        public string HighlightTerm
        {
            get;
            set;
        }

        [CommandLineSwitch("FullText", "Flag to toggle full text output."), CommandLineAlias("Text")]
        public bool TextOutput
        {
            get;
            set;
        }

        [CommandLineSwitch("Metadata", "Flag to toggle Fixed Document metadata output.")]
        public bool MetadataOutput
        {
            get;
            set;
        }

        [CommandLineSwitch("ThumbnailImage", "Flag to toggle thumbnail image output."), CommandLineAlias("Image")]
        public bool ImageOutput
        {
            get;
            set;
        }

        [CommandLineSwitch("XML", "Flag to toggle Fixed Document XML output.")]
        public bool XmlOutput
        {
            get;
            set;
        }

        /// <summary>
        /// Static lock taken by FileConvertedCallback, because worker threads raise it concurrently
        /// and it updates the shared totals.
        /// </summary>
        private static object m_SyncRoot = new object();

        private int TotalFilesSucceeded { get; set; }
        private int TotalFilesProcessed { get; set; }
        private int TotalFilesFailed { get; set; }
        /// <summary>
        /// Accumulated in whole kilobytes by FileConvertedCallback, as is TotalOutputSize.
        /// </summary>
        private int TotalInputSize { get; set; }
        private int TotalOutputSize { get; set; }

        private long dllSize { get; set; }

        /// <summary>
        /// Runs before any instance is created, so the logger configuration file name is set before
        /// this class uses the conversion library.
        /// </summary>
        static ConsoleApplication()
        {
            RallaRen.DocumentConversion.Settings.Default.LoggerConfigurationFile = "DocumentConverterLogger.config";
        }

        public ConsoleApplication()
        {
            // Default of 60 seconds; the /T: server command can replace it.
            Timeout = (int)TimeSpan.FromMinutes(1).TotalSeconds; // Default timeout is 1 minute.
        }

        /// <summary>
        /// Batch mode runs LocalRun once. Server mode opens the pipes first when PipeMode is set
        /// and then loops in ServerRun. PipeModeRun's result is not checked: if the receive pipe
        /// failed to open, Read returns empty and the first GetCommand yields exit; if only the
        /// send pipe failed, replies go to the console.
        /// </summary>
        protected override void DoWork()
        {
            if (!ServerMode)
            {
                LocalRun();
                TestFontMapping();
            }
            else
            {
                if(PipeMode)
                {
                    PipeModeRun();
                }

                ServerRun();
            }
        }

        private void TestFontMapping()
        {
        }

        /// <summary>
        /// Each command is tested against every branch in turn. Settings commands answer OK and are
        /// kept for the next START, and a command that matches nothing gets no reply. Settings
        /// persist across START commands, so a later file reuses earlier /I:, /O:, /HTML and
        /// similar values. Failure replies follow one pattern: send the code, read one message back
        /// from the peer (an empty read without a receive pipe), send LOG, then print the detail on
        /// the console.
        /// </summary>
        private void ServerRun()
        {
            RallaRen.Logger.Debug("[ServerRun] Method started.");
            long lineLength = -1; 

            for (; ; )
            {
                Stream ms;
                var command = GetCommand();
                RallaRen.Logger.Debug($"[ServerRun] Command received: '{command}'.");

                if (command == "exit")
                    break;

                if (command == "FontHighlightEnable")
                {
                    FontHighlightMode = true;
                    WriteOutput("OK");
                }
                if (command == "FontHighlightDisable")
                {
                    FontHighlightMode = false;
                    WriteOutput("OK");
                }
                if (command.StartsWith("/I:"))
                {
                    InputPath = command.Substring(3);
                    WriteOutput("OK");
                }
                // /T:90, for example, sets a 90-second limit for the next conversion.
                if (command.StartsWith("/T:"))
                {
                    Timeout = int.Parse(command.Substring(3));
                    WriteOutput("OK");
                }
                if (command.StartsWith("/O:"))
                {
                    OutputDir = command.Substring(3);
                    WriteOutput("OK");
                }
                // /HTML, /PPA and /HtmlPreviewPA only switch their option on; no command in this
                // loop switches them off again.
                if (command.StartsWith("/HTML"))
                {
                    HtmlOutput = true;
                    WriteOutput("OK");
                }
                if(command.StartsWith("/PPA"))
                {
                    PredictivePreviewAnalytics = true;
                    WriteOutput("OK");
                }
                if (command.StartsWith("/HtmlPreviewPA"))
                {
                    HtmlPreviewPerformanceAnalysis = true;
                    WriteOutput("OK");
                }
                // Replies with the process peak working set in whole megabytes.
                if (command.StartsWith( "/PEAK" ))
                {
                    WriteOutput(GetPeakMemoryInMB().ToString());
                }
                // StreamLength:N is acknowledged with OK on stdout, then exactly N characters are
                // read from stdin as font mapping text; StreamLength:120 reads 120 characters,
                // which may span several lines. A second OK follows once the text is buffered, and
                // the text is parsed after that.
                if (command.StartsWith("StreamLength:"))
                {
                    try
                    {
                        lineLength = int.Parse(command.Replace("StreamLength:", ""));
                        Console.WriteLine("OK");

                        var line = new char[lineLength];
                        Console.In.ReadBlock(line, 0, (int)(lineLength));
                        var mapping = new string(line);

                        // The text is written into a MemoryStream and rewound because
                        // LoadFontMapping takes a stream; without the Seek the position would sit
                        // after the written data.
                        ms = new MemoryStream();
                        var sWriter = new StreamWriter(ms);
                        sWriter.Write(mapping);
                        sWriter.Flush();
                        ms.Seek(0L, SeekOrigin.Begin);
                        Console.WriteLine("OK");

                        RallaRen.Logger.Debug($"Parsing font mappings: '{mapping}'.");
                        RallaRen.DocumentConversion.Settings.Default.LoadFontMapping(ms);
                    }
                    catch(Exception e)
                    {
                        RallaRen.Logger.Error("Unhandled exception in ServerRun: " + e.ToString());
                        WriteOutput("FAIL 1");
                        this.Read();
                        WriteOutput("LOG");
                        Console.WriteLine("FAIL: " + e.ToString());
                    }
                }
                // START runs the conversion with the settings gathered so far; FAIL2 means no
                // input or output path was set, and FAIL3 means the input file is missing.
                if (command == "START") //last command
                {
                    if (string.IsNullOrEmpty(InputPath) || string.IsNullOrEmpty(OutputDir))
                    {
                        WriteOutput("FAIL2");
                        this.Read();
                        WriteOutput("LOG");
                        Console.WriteLine("FAIL: Missing parameter.");
                    }
                    else if (!System.IO.File.Exists(InputPath))
                    {
                        WriteOutput("FAIL3");
                        this.Read();
                        WriteOutput("LOG");
                        Console.WriteLine("FAIL: Input File does not exist.");
                    }
                    else
                    {
                        // Exceptions from ServerModeStart, including ones raised before the worker
                        // starts, are reported as FAIL4 and the loop keeps running.
                        try
                        { 
                            ServerModeStart();
                        }
                        catch (Exception e)
                        {
                            RallaRen.Logger.Error($"[ServerRun] Conversion failed: '{e}'.");
                            WriteOutput("FAIL4");
                            if(pipeStreamRecv != null)
                            { 
                                this.Read();
                                WriteOutput("LOG");
                            }
                            Console.WriteLine("FAIL: " + e.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gathers the input files, fills one queue that all workers drain together, and blocks
        /// until every worker has finished.
        /// </summary>
        private void LocalRun()
        {
            if (ThreadCount == 0)
            {
                ThreadCount = 1;
            }

            // Totals are reset so that a second call starts counting from zero; after this they
            // are raised only inside FileConvertedCallback.
            TotalFilesSucceeded
                = TotalFilesFailed 
                = TotalInputSize 
                = TotalOutputSize = 0;

            string[] inputFiles = null;

            // The order matters: the input step may clear Recursive and fills inputFiles, and the
            // output directory must exist before workers write to it.
            InitAppEnvironment();
            InitAppInputPath(ref inputFiles);
            InitAppOutputPath();

            // Every worker receives this same queue instance and takes items from it; an empty
            // queue just lets them finish.
            Queue<InputFileItem> inputFilesQueue = InitInputFilesQueue(ref inputFiles);

            // go with the the worker threads
            var threads = new ConvertFilesThread[ThreadCount];

            for (int j = 0; j < threads.Length; j++)
            {
                threads[j] = new ConvertFilesThread(inputFilesQueue, InputPath, OutputDir, FontHighlightMode);
                SetThreadProperties(threads[j]);
                threads[j].Start();
            }

            // The timer first fires after one second and then every second. The lock keeps a slow
            // tick from overlapping the next one, since System.Threading.Timer callbacks can run
            // concurrently on pool threads.
            TimeSpan timeout = TimeSpan.FromSeconds(Timeout);
            var timerLock = new object();
            // go with the monitor thread
            var monitor = new Timer((timerState) =>
                {
                    lock (timerLock)
                    {
                        this.HandleTimeout(timeout, ref threads);
                    }
                }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

            DateTime sTime = DateTime.Now;
            // Blocks until each worker has finished; the timer is disposed only after that, so
            // timeouts stay checked for the whole run.
            Wait(ref threads);
            monitor.Dispose();
            DateTime eTime = DateTime.Now;

            // Timeouts are counted as failures, so this is every file that reported back.
            TotalFilesProcessed = TotalFilesSucceeded + TotalFilesFailed;

            // Total time is measured from just before the wait, so it leaves out queue building
            // and any preloading.
            RallaRen.DocumentConversion.StatisticsManager.LogInfoAdoNetTotals((int)this.DLLsSize(), (int)(eTime - sTime).TotalMilliseconds, TotalFilesProcessed, TotalFilesSucceeded, TotalFilesFailed, this.GetPeakMemoryInMB(), this.RunTitle);
            Console.WriteLine($"Total Time: {(eTime - sTime).TotalMilliseconds}ms");

        }

        /// <summary>
        /// Opens the two named pipes created by the peer process, receive pipe first. It returns
        /// false as soon as either open fails, leaving any stream opened so far in place.
        /// FILE_FLAG_OVERLAPPED is paired with isAsync true on each FileStream.
        /// </summary>
        private bool PipeModeRun()
        {
            pipeHandleRecv = CreateFile(PipeNameRecv, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, IntPtr.Zero);
            if (pipeHandleRecv.IsInvalid)
            {
                return false;
            }
            pipeStreamRecv = new FileStream(pipeHandleRecv, FileAccess.Read, BUFFER_SIZE, true);

            pipeHandleSend = CreateFile(PipeNameSend, GENERIC_WRITE | GENERIC_READ, 0, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, IntPtr.Zero);
            if (pipeHandleSend.IsInvalid)
            {
                return false;
            }
            try
            { 
                pipeStreamSend = new FileStream(pipeHandleSend, FileAccess.Write, BUFFER_SIZE, true);
            }
            catch 
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called by the monitor timer once per second. For each worker it advances the peak-memory
        /// counter and lets the worker abort its current file if it has run longer than timeout.
        /// With 4 workers the counter gains 4 per tick and reaches PeakSecondsPeriod (40) after 10
        /// ticks, so peak memory prints about every 10 seconds; with 1 worker, every 40.
        /// </summary>
        private void HandleTimeout(TimeSpan timeout, ref ConvertFilesThread[] threads)
        {
            for (int j = 0; j < threads.Length; j++)
            {
                PeakSecondsCounter++;

                if (PeakSecondsCounter >= PeakSecondsPeriod)
                {
                    PeakSecondsCounter = 0;
                    Console.WriteLine($"Peak Memory (MB): {GetPeakMemoryInMB()}");
                }

                threads[j].AbortCurrentActionIfTimeout(timeout);
            }
        }

        /// <summary>
        /// Waits on the workers in array order; the call still ends only when the slowest one
        /// finishes.
        /// </summary>
        private static void Wait(ref ConvertFilesThread[] threads)
        {
            foreach (ConvertFilesThread thread in threads)
                thread.Wait();
        }

        /// <summary>
        /// Copies the switch values onto a worker before LocalRun calls Start. GenerateResources is
        /// only ever set true here, when either page option is on.
        /// </summary>
        private void SetThreadProperties(ConvertFilesThread thread)
        {
            if (GenerateSinglePages)
            {
                thread.GeneratePages = true;
                thread.GenerateResources = true;
            }

            if (GenerateGroupedPages)
            {
                thread.GenerateGroupedPages = true;
                thread.GenerateResources = true;
            }

            thread.HtmlOutput = HtmlOutput;
            thread.TextOutput = TextOutput;
            thread.MetadataOutput = MetadataOutput;
            thread.ImageOutput = ImageOutput;
            thread.HighlightTerm = HighlightTerm;
            thread.XmlOutput = XmlOutput;
            thread.ServerMode = ServerMode;
            thread.PredictivePreviewAnalytics = PredictivePreviewAnalytics;
            thread.HtmlPreviewPerformanceAnalysis = HtmlPreviewPerformanceAnalysis;
            thread.ReferenceXap = ReferenceXap;

            // Subscribed here, before LocalRun calls Start, so the first finished file is already
            // reported.
            thread.ActionFinished += FileConvertedCallback;
        }

        /// <summary>
        /// Builds one queue item per path in array order, and a null array gives an empty queue.
        /// Content is null unless PreloadFiles is set, in which case the whole file is held in a
        /// MemoryStream.
        /// </summary>
        private Queue<InputFileItem> InitInputFilesQueue(ref string[] inputFiles)
        {
            Queue<InputFileItem> inputFilesQueue = new Queue<InputFileItem>();
            if (inputFiles != null)
            {
                foreach (string inputFile in inputFiles)
                {
                    MemoryStream content = null;

                    if (PreloadFiles)
                    {
                        content = new MemoryStream(System.IO.File.ReadAllBytes(inputFile));
                    }

                    inputFilesQueue.Enqueue(new InputFileItem(inputFile, content));
                }
            }

            return inputFilesQueue;
        }

        /// <summary>
        /// CreateDirectory also creates any missing parent directories.
        /// </summary>
        private void InitAppOutputPath()
        {
            // verify the output dir exists
            if (!Directory.Exists(OutputDir))
            {
                Directory.CreateDirectory(OutputDir);
            }
        }

        /// <summary>
        /// Resolves the input into a list of files. InputPath wins over File, and with neither set
        /// inputFiles stays null.
        /// </summary>
        private void InitAppInputPath(ref string[] inputFiles)
        {
            if (!string.IsNullOrEmpty(InputPath))
            {
                // Recursive only applies to a directory input, so it is cleared for a single file
                // or a wildcard path.
                if (!Directory.Exists(InputPath) && Recursive)
                {
                    Console.WriteLine("Warning: Input is not a directory and /Recursive was specified. Ignoring recursive flag");
                    Recursive = false;
                }

                // The trailing backslash makes GetDirectoryName return the directory itself:
                // C:\docs becomes C:\docs\, whose directory name is C:\docs, whereas C:\docs alone
                // would give C:\.
                if (!InputPath.EndsWith("\\") && Directory.Exists(InputPath))
                {
                    InputPath += "\\";
                }

                var searchOption = Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

                // Splits the input into a folder and a search pattern. For C:\docs\*.pdf the text
                // before the first * is C:\docs\, giving folder C:\docs and pattern *.pdf. For
                // C:\docs\a.pdf the folder is C:\docs and the pattern is a.pdf, and a directory
                // uses *.*.
                string directoryPath = InputPath.IndexOf("*") == -1 ? Path.GetDirectoryName(Path.GetFullPath(InputPath)) : Path.GetDirectoryName(Path.GetFullPath(InputPath.Substring(0, InputPath.IndexOf("*"))));
                string filesSearchPattern = Directory.Exists(InputPath) ? "*.*" : Path.GetFileName(InputPath);
                inputFiles = System.IO.Directory.GetFiles(directoryPath, filesSearchPattern, searchOption);
            }
            else if (!string.IsNullOrEmpty(File))
            {
                if (System.IO.File.Exists(File))
                {
                    // Each line of the list file is resolved the same way as InputPath, but always
                    // top-directory only. All matches are appended in line order, and duplicates
                    // are kept.
                    StreamReader sr = new StreamReader(File);
                    string line;
                    List<string> filePaths = new List<string>();
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (!line.EndsWith("\\") && Directory.Exists(line))
                        {
                            line += "\\";
                        }

                        string directoryPath = line.IndexOf("*") == -1 ? Path.GetDirectoryName(Path.GetFullPath(line)) : Path.GetDirectoryName(Path.GetFullPath(line.Substring(0, line.IndexOf("*"))));
                        string filesSearchPattern = Directory.Exists(line) ? "*.*" : Path.GetFileName(line);
                        string[] tempPaths = System.IO.Directory.GetFiles(directoryPath, filesSearchPattern, SearchOption.TopDirectoryOnly);
                        if (tempPaths != null)
                        {
                            filePaths.AddRange(tempPaths);
                        }
                    }
                    inputFiles = filePaths.ToArray();
                }
                else
                {
                    // inputFiles stays null here, so LocalRun ends up with an empty queue.
                    Console.WriteLine("Error: The input file does not exists");
                }
            }
        }

        /// <summary>
        /// After the base setup, this reports the OCR settings only when the conversion settings,
        /// their configuration and the font mapping all loaded. Otherwise it prints a message and
        /// returns, and the caller continues anyway.
        /// </summary>
        protected override void InitAppEnvironment()
        {
            base.InitAppEnvironment();

            if (RallaRen.DocumentConversion.Settings.Default == null
                || RallaRen.DocumentConversion.Settings.Default.Configuration == null
                || RallaRen.DocumentConversion.Settings.Default.FontMapping == null)
            {
                Console.WriteLine("Could not load configuration file");
                return;
            }

            Console.WriteLine("Tessnet base directory: " + RallaRen.DocumentConversion.SettingsScope.Manager.GlobalSettings.TessnetBaseDir);
            Console.WriteLine("OCR enabled for PDF: " + RallaRen.DocumentConversion.SettingsScope.Manager.GlobalSettings.DoPdfOCR.ToString());
            Console.WriteLine("OCR enabled for image formats: " + RallaRen.DocumentConversion.SettingsScope.Manager.GlobalSettings.DoImageOCR.ToString());
        }

        /// <summary>
        /// In pipe mode one Read is one command; in console mode one line of stdin is one command.
        /// </summary>
        public string GetCommand()
        {
            string line;
            if (PipeMode)
            {
                line = this.Read();
                // An empty read means the peer closed the pipe, so the loop ends.
                if (line.Length == 0)
                {
                    line = "exit";
                }
            }
            else
            {
                line = Console.ReadLine();
            }
            return line;
        }

        /// <summary>
        /// Replies go to the send pipe only when pipe mode is on and that pipe opened; otherwise
        /// they go to stdout, which is also where the console-only FAIL and SUCCES texts are
        /// printed.
        /// </summary>
        public void WriteOutput(string message)
        {
            if(PipeMode && pipeStreamSend != null)
                this.Write(message);
            else
                Console.WriteLine(message);
        }

        /// <summary>
        /// Converts the single file at InputPath on one worker and blocks until it finishes. The
        /// result is reported through ServerModeCallback, and exceptions from setup or Wait
        /// propagate to ServerRun.
        /// </summary>
        private void ServerModeStart()
        {
            if (!Directory.Exists(OutputDir))
            {
                Directory.CreateDirectory(OutputDir);
            }

            // A one-item queue whose item has null content.
            Queue<InputFileItem> inputFilesQueue = new Queue<InputFileItem>() ;
            inputFilesQueue.Enqueue(new InputFileItem(InputPath, null));

            // Only these three options and FontHighlightMode are passed on; the other batch-mode
            // switches are not applied here.
            var thread = new ConvertFilesThread(inputFilesQueue, InputPath, OutputDir, FontHighlightMode)
            {
                PredictivePreviewAnalytics = PredictivePreviewAnalytics,
                HtmlPreviewPerformanceAnalysis = HtmlPreviewPerformanceAnalysis,
                HtmlOutput = HtmlOutput
            };
       
            thread.ActionFinished += ServerModeCallback;

            thread.Start();
            TimeSpan timeout = TimeSpan.FromSeconds(Timeout);
            var timerLock = new object();
            var monitor = new Timer((timerState) =>
                {
                    lock (timerLock)
                    {
                        thread.AbortCurrentActionIfTimeout(timeout);
                    }
                }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            // finally disposes the timer even when Wait throws, so no tick keeps running against a
            // finished worker.
            try
            {
                thread.Wait();
            }
            finally
            {
                monitor.Dispose();
            }
        }

        /// <summary>
        /// Reports one server-mode result. It logs statistics, then in pipe mode sends FAIL5 for a
        /// timeout, FAIL6 for an error or SUCCES1 for success, followed by the same wait-then-LOG
        /// exchange as ServerRun. The success branch reads and sends LOG even without a receive
        /// pipe; there Read returns empty and LOG goes to the console.
        /// </summary>
        private void ServerModeCallback(object sender, ActionFinishedEventArgs<InputFileItem> args)
        {
            FileInfo fileInfo = new FileInfo(args.Item.Path);
            ConvertFilesThread oSender = (ConvertFilesThread)sender;
            if (args.IsTimeout)
            {
                RallaRen.DocumentConversion.StatisticsManager.LogInfoAdoNetProcessedFiles(System.DateTime.Now, args.Item.Path, Path.GetExtension(args.Item.Path).Replace(".", ""), (sender as ConvertFilesThread).InputFileSize, false, 0, 0, 0, "Timeout", this.RunTitle, oSender.ResourceCount, oSender.PageCount, oSender.AttachmentsCount, oSender.PreOcrCount, oSender.Jbig2Count, oSender.ResourcexmlCompresedSize, oSender.AttachmentsCompressedSize, this.dllSize, fileInfo.CreationTime, fileInfo.LastWriteTime);
                if (pipeStreamRecv != null) 
                { 
                    WriteOutput("FAIL5");
                    this.Read();
                    WriteOutput("LOG");
                }
                Console.WriteLine("FAIL: Timeout");
                return;
            }
            else if (args.Error != null)
            {
                // Only the error branch divides InputFileSize by 1024 before logging; the other
                // branches pass it unscaled.
                RallaRen.DocumentConversion.StatisticsManager.LogInfoAdoNetProcessedFiles(System.DateTime.Now, args.Item.Path, Path.GetExtension(args.Item.Path).Replace(".", ""), (int)((sender as ConvertFilesThread).InputFileSize / 1024), false, 0, 0, 0, args.Error.Message, this.RunTitle, oSender.ResourceCount, oSender.PageCount, oSender.AttachmentsCount, oSender.PreOcrCount, oSender.Jbig2Count, oSender.ResourcexmlCompresedSize, oSender.AttachmentsCompressedSize, this.dllSize, fileInfo.CreationTime, fileInfo.LastWriteTime);
                if (pipeStreamRecv != null) 
                { 
                    WriteOutput("FAIL6 ");
                    this.Read();
                    WriteOutput("LOG");
                }
                Console.WriteLine("FAIL: " + args.Error.Message);
                return;
            }
            else
            {
                RallaRen.DocumentConversion.StatisticsManager.LogInfoAdoNetProcessedFiles(System.DateTime.Now, args.Item.Path, Path.GetExtension(args.Item.Path).Replace(".", ""), (sender as ConvertFilesThread).InputFileSize, true, (int)args.WorkTime.TotalMilliseconds, (int)oSender.CleanConversionTime.TotalMilliseconds, (sender as ConvertFilesThread).XAPCompressedSize, null, this.RunTitle, oSender.ResourceCount, oSender.PageCount, oSender.AttachmentsCount, oSender.PreOcrCount, oSender.Jbig2Count, oSender.ResourcexmlCompresedSize, oSender.AttachmentsCompressedSize, this.dllSize, fileInfo.CreationTime, fileInfo.LastWriteTime);
                if (pipeStreamRecv != null) 
                    WriteOutput("SUCCES1");
                Console.WriteLine("SUCCES");
                this.Read();
                WriteOutput("LOG");
            }
        }

        /// <summary>
        /// Integer division truncates: a peak of 157,286,400 bytes reports 150, and anything under
        /// 1 MB reports 0.
        /// </summary>
        private int GetPeakMemoryInMB()
        {
           return (int)(Process.GetCurrentProcess().PeakWorkingSet64 / 1024 / 1024);
        }

        /// <summary>
        /// Sums the compressed size of every entry in the reference XAP outside the document/
        /// folder, and returns 0 when no ReferenceXap is given.
        /// </summary>
        private long DLLsSize()
        {
            long totalSize = 0;
            if (!string.IsNullOrEmpty(ReferenceXap))
            {
                ZipLib.Zip.ZipInputStream xapZipStream = new ZipLib.Zip.ZipInputStream(new FileStream(ReferenceXap, FileMode.Open, FileAccess.Read));
                ZipLib.Zip.ZipEntry entry;
                while ((entry = xapZipStream.GetNextEntry()) != null)
                {
                    if (!entry.Name.StartsWith("document/"))
                    {
                        totalSize += entry.CompressedSize;
                    }
                }
                xapZipStream.Close();
            }

            return totalSize;
        }

        /// <summary>
        /// Raised by each worker when it finishes a file. The lock serializes both the updates to
        /// the totals and the console output from concurrent workers, and a timeout counts as a
        /// failure.
        /// </summary>
        private void FileConvertedCallback(object sender, ActionFinishedEventArgs<InputFileItem> args)
        {
            ConvertFilesThread oSender = (ConvertFilesThread)sender;
            lock (m_SyncRoot)
            {
                if (args.IsTimeout)
                {
                    TotalFilesFailed++;
                    Console.WriteLine("File {0} hung on conversion.", args.Item.Path);
                    FileInfo fileInfo = new FileInfo(args.Item.Path);
                    RallaRen.DocumentConversion.StatisticsManager.LogInfoAdoNetProcessedFiles(System.DateTime.Now, args.Item.Path, Path.GetExtension(args.Item.Path).Replace(".", ""), oSender.InputFileSize, false, 0, 0, 0, "Timeout", this.RunTitle, oSender.ResourceCount, oSender.PageCount, oSender.AttachmentsCount, oSender.PreOcrCount, oSender.Jbig2Count, oSender.ResourcexmlCompresedSize, oSender.AttachmentsCompressedSize, this.dllSize, fileInfo.CreationTime, fileInfo.LastWriteTime);
                }
                else if (args.Error != null)
                {
                    TotalFilesFailed++;
                    FileInfo fileInfo = new FileInfo(args.Item.Path);
                    Console.WriteLine("File {0} failed to convert: {1}", args.Item.Path, args.Error);
                    RallaRen.DocumentConversion.StatisticsManager.LogInfoAdoNetProcessedFiles(System.DateTime.Now, args.Item.Path, Path.GetExtension(args.Item.Path).Replace(".", ""), (int)((sender as ConvertFilesThread).InputFileSize / 1024), false, 0, 0, 0, args.Error.Message, this.RunTitle, oSender.ResourceCount, oSender.PageCount, oSender.AttachmentsCount, oSender.PreOcrCount, oSender.Jbig2Count, oSender.ResourcexmlCompresedSize, oSender.AttachmentsCompressedSize, this.dllSize, fileInfo.CreationTime, fileInfo.LastWriteTime);
                }
                else
                {
                    // Sizes are added in whole kilobytes by integer division, so a 1,500-byte
                    // input adds 1.
                    TotalInputSize += (int)((sender as ConvertFilesThread).InputFileSize / 1024);
                    TotalOutputSize += (int)((sender as ConvertFilesThread).XAPCompressedSize / 1024);
                    TotalFilesSucceeded++;
                    FileInfo fileInfo = new FileInfo(args.Item.Path);
                    Console.WriteLine("File {0} converted successfully.\nConversion took {1} (clean conversion time is {2})", args.Item.Path, args.WorkTime, oSender.CleanConversionTime);
                    RallaRen.Logger.Info($"File {args.Item.Path} converted successfully.\nConversion took {args.WorkTime} (clean conversion time is {oSender.CleanConversionTime})");
                    RallaRen.DocumentConversion.StatisticsManager.LogInfoAdoNetProcessedFiles(System.DateTime.Now, args.Item.Path, Path.GetExtension(args.Item.Path).Replace(".", ""), (sender as ConvertFilesThread).InputFileSize, true, (int)args.WorkTime.TotalMilliseconds, (int)oSender.CleanConversionTime.TotalMilliseconds, (sender as ConvertFilesThread).XAPCompressedSize, null, this.RunTitle, oSender.ResourceCount, oSender.PageCount, oSender.AttachmentsCount, oSender.PreOcrCount, oSender.Jbig2Count, oSender.ResourcexmlCompresedSize, oSender.AttachmentsCompressedSize, this.dllSize, fileInfo.CreationTime, fileInfo.LastWriteTime);

                    // Per-page performance points are logged pairwise only when the HTML and
                    // fixed-page lists have equal length; if the lengths differ, none are logged.
                    if (HtmlPreviewPerformanceAnalysis && oSender.CompoundPerformanceResult != null && oSender.CompoundPerformanceResult.HtmlPoints.Count == oSender.CompoundPerformanceResult.FixedPagePoints.Count)
                    {
                        for (var i = 0; i < oSender.CompoundPerformanceResult.HtmlPoints.Count; i++)
                        {
                            RallaRen.DocumentConversion.StatisticsManager.LogInfoAdoNetHtmlPreviewPerformance(oSender.CompoundPerformanceResult.HtmlPoints[i], oSender.CompoundPerformanceResult.FixedPagePoints[i]);
                        }
                    }
                }
                // Printed for every outcome, including timeouts and errors.
                Console.WriteLine("Finished processing file {0}.", Path.GetFileName(args.Item.Path));
            }
        }
    }
}
