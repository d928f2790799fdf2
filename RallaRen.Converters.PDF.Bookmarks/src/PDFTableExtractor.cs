/*
 * Detects tables and figures in a PDF by sending the document, Base64-encoded, to an external Java
 * program (pdffigures2) and turning the JSON it prints into bookmark sections stored in the
 * converted document's metadata. The constructor first checks that both a Java runtime and
 * pdffigures2.jar can be found, and throws if either is missing. The listener callbacks must run
 * in order. BeforeConvertToFixedDocument starts the process and feeds it the input while
 * conversion carries on. AfterConvertToFixedDocumentSuccess then waits for the process to exit,
 * parses the collected output and writes the sections. Asynchronous handlers gather stdout and
 * stderr lines into two lists, and Dispose kills a process that is still running.
 */
namespace RallaRen.Converters.PDF.Bookmarks {
  using RallaRen.DocumentConversion;
  using RallaRen.DocumentConversion.Bookmarks;
  using RallaRen.DocumentConversion.InMemoryOutput;
  using Microsoft.Win32;
  using Newtonsoft.Json.Linq;
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using System.Text;

  public class PDFTableExtractor : IConverterListener, IDisposable {

    /// <summary>
    /// Builds an entry from one JSON item. The JSON page is zero-based, so one is added. The
    /// description is the caption text after the first case-insensitive match of the name, with
    /// leading separators trimmed. For example, name "Table 2", caption "Table 2: Results" and page
    /// 4 give description "Results" on page 5. Without a match, the whole caption is kept.
    /// </summary>
    private static Entry ExtractEntry(JToken token) {
      var name = token["name"].Value<string>() ?? string.Empty;
      var caption = token["caption"].Value<string>();
      int pageNumber = token["page"].Value<int>() + 1;

      var description = caption;
      var index = caption.IndexOf(name, StringComparison.InvariantCultureIgnoreCase);
      if (index > -1) {
        description = caption.Substring(index + name.Length).TrimStart('.', ',', ':', '-', ' ');
      }
                                     
      return new Entry {
        Name = name,
        Description = description,
        Page = pageNumber
      };
    }

    /// <summary>
    /// Returns the first candidate whose bin\java.exe exists, or null. Null candidates, such as an
    /// unset JAVA_HOME, are skipped.
    /// </summary>
    private static string GetJavaApplicationPath() {
      return GetJavaInstallationPath()
        .Where(p => p != null)
        .Select(p => Path.Combine(p, "bin", "java.exe")).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Lazily yields candidate Java home directories in priority order: JAVA_HOME, then the 64-bit
    /// registry view on 64-bit systems, then the default view. Because FirstOrDefault stops at the
    /// first existing java.exe, later registry lookups run only when earlier candidates fail.
    /// </summary>
    private static IEnumerable<string> GetJavaInstallationPath() {
      yield return Environment.GetEnvironmentVariable("JAVA_HOME");

      const string JavaKey = @"SOFTWARE\JavaSoft\Java Runtime Environment\";

      if (Environment.Is64BitOperatingSystem) {
        using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
          using (RegistryKey key = baseKey.OpenSubKey(JavaKey)) {
            if (key != null) {
              // CurrentVersion names the subkey that holds JavaHome for the active runtime.
              string currentVersion = key.GetValue("CurrentVersion").ToString();

              using (var homeKey = key.OpenSubKey(currentVersion)) {
                if (homeKey != null) {
                  yield return homeKey.GetValue("JavaHome").ToString();
                }
              }
            }
          }
        }
      }

      using (RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(JavaKey)) {
        if (baseKey != null) {
          var currentVersion = baseKey.GetValue("CurrentVersion").ToString();

          using (var key = baseKey.OpenSubKey(currentVersion)) {
            if (key != null) {
              yield return key.GetValue("JavaHome").ToString();
            }
          }
        }
      }
    }     

    private static string GetPdfFigures2ApplicationPath() {
      var assembly = Assembly.GetExecutingAssembly();
      List<string> locations = new List<string> { assembly.Location, assembly.CodeBase };

      foreach (var location in locations) {
        try {
          var path = Path.Combine(Path.GetDirectoryName(location.Replace("file:///", string.Empty)) ?? string.Empty, "pdffigures2.jar");

          if (File.Exists(path)) {
            return path;
          }
        } catch {}        
      }

      return null;
    }

    /// <summary>
    /// Filled from the process's stderr and stdout event handlers.
    /// </summary>
    private readonly List<string> _errorLines;
    private readonly List<string> _outputLines;
    /// <summary>
    /// Null until BeforeConvertToFixedDocument starts the process, and stays null if the launch
    /// failed.
    /// </summary>
    private Process _process;

    /// <summary>
    /// Both lookups run again at launch time. These checks only make construction fail early with a
    /// logged message.
    /// </summary>
    public PDFTableExtractor() {
      if (GetJavaApplicationPath() == null) {
        const string message = "Cannot locate locally installed JDK. Specify JAVA_HOME environment variable if you are using custom installation directory.";
        Logger.Error(message);
        throw new InvalidOperationException(message);
      }

      if (GetPdfFigures2ApplicationPath() == null) {
        const string message = "Cannot locate pdffigures2.jar Application.";
        Logger.Error(message);
        throw new InvalidOperationException(message);
      }

      _outputLines = new List<string>();
      _errorLines = new List<string>();
    }

    public void AfterConvertToFixedDocumentFailure(Exception error) {}

    /// <summary>
    /// With no process there is nothing to do. WaitForExit blocks until the program ends, so the
    /// handlers have collected its output. Items are split by figType into Tables and Figures
    /// sections, and each section is stored only when it is non-empty. A non-zero exit code or a
    /// missing "Result:" marker logs stderr instead.
    /// </summary>
    public void AfterConvertToFixedDocumentSuccess(Document document) {
      if (_process == null) {
        return;
      }

      _process.WaitForExit();

      var outputString = string.Join(Environment.NewLine, _outputLines);
      var errorString = string.Join(Environment.NewLine, _errorLines);
      var result = outputString.IndexOf("Result:", StringComparison.InvariantCultureIgnoreCase);

      if (_process.ExitCode == 0 && result != -1) {
        // Everything after the first marker in the newline-joined stdout, including any later
        // lines, is parsed as one JSON array.
        var jSon = JArray.Parse(outputString.Substring(result + "Result:".Length).Trim('\r', '\n'));

        var tables = jSon.SelectTokens("$.[?(@.figType == 'Table')]").Select(ExtractEntry).ToList();

        if (tables.Any()) {
          var section = new Section {
            Name = "Tables",
            Entries = tables
          };

          document.Metadata.SetValue("BookmarksTables", BookmarksHelper.SerializeBookmarks(section));
        }

        var figures = jSon.SelectTokens("$.[?(@.figType == 'Figure')]").Select(ExtractEntry).ToList();

        if (figures.Any()) {
          var section = new Section {
            Name = "Figures",
            Entries = figures
          };

          document.Metadata.SetValue("BookmarksFigures", BookmarksHelper.SerializeBookmarks(section));
        }
      } else {
        Logger.Error("Document processing failed: " + errorString);
      }

      // Run time is logged whether or not processing succeeded.
      Logger.Info($"Document processing took {_process.ExitTime - _process.StartTime}");
    }

    /// <summary>
    /// Starts extraction without waiting, so the external program runs alongside the conversion.
    /// </summary>
    public void BeforeConvertToFixedDocument(Stream inputStream, RequestParameters rp, SourceDocumentProfile profile) {
      if (rp.InputFormat != InputFormat.PDF) {
        throw new InvalidOperationException($"Not supported input format {rp.InputFormat}. Only {InputFormat.PDF} is supported");
      }

      Logger.Info("Performing tables infographic extraction");

      _process = LaunchExternalApplicationProcess(inputStream);
    }

    /// <summary>
    /// Kills the process only while it is still running. A failure to kill is logged as a warning
    /// rather than thrown.
    /// </summary>
    public void Dispose() {
      if (_process != null && !_process.HasExited) {
        try {
          _process.Kill();
        } catch (Exception ex) {
          Logger.Warn($"Cannot kill external process {_process.ProcessName} - ex: {ex}");
        }
      }
    }

    /// <summary>
    /// Copies the whole input into memory as Base64 so it can be sent as one stdin line to
    /// pdffigures2 in interactive mode. Any exception is logged and null is returned, which makes
    /// AfterConvertToFixedDocumentSuccess skip processing.
    /// </summary>
    private Process LaunchExternalApplicationProcess(Stream sourceDocumentStream) {
      try {
        Logger.Info("Preparing external tables infographic extraction application environment");

        string b64;

        using (var memStream = new MemoryStream()) {
          sourceDocumentStream.CopyTo(memStream);

          b64 = Convert.ToBase64String(memStream.ToArray());
        }

        Logger.Info("Launching external tables infographic extraction application");

        var javaApplication = GetJavaApplicationPath();
        var pdfFigures2Application = GetPdfFigures2ApplicationPath();
        var appArguments = new[] {
          "-Dfile.encoding=UTF-8",
          "-jar",
          pdfFigures2Application,
          "--interactive"
        };

        // Each argument is wrapped in double quotes, after any surrounding quotes are stripped, so
        // a jar path containing spaces stays a single argument.
        var processInfo = new ProcessStartInfo {
          FileName = javaApplication,
          WindowStyle = ProcessWindowStyle.Hidden,
          CreateNoWindow = true,
          Arguments = string.Join(" ", appArguments.Select(a => "\"" + a.Trim('"') + "\"")),
          RedirectStandardOutput = true,
          RedirectStandardError = true,
          RedirectStandardInput = true,
          UseShellExecute = false,
          StandardOutputEncoding = new UTF8Encoding(false),
          StandardErrorEncoding = new UTF8Encoding(false),
        };

        var process = new Process {
          StartInfo = processInfo
        };

        process.OutputDataReceived += (sender, args) => {
          // A null Data value marks the end of the stream; empty lines are dropped as well.
          if (string.IsNullOrEmpty(args.Data)) {
            return;
          }

          _outputLines.Add(args.Data.Trim('\n', '\r'));
        };

        process.ErrorDataReceived += (sender, args) => {
          if (string.IsNullOrEmpty(args.Data)) {
            return;
          }

          _errorLines.Add(args.Data.Trim('\n', '\r'));
        };

        if (!process.Start()) {
          throw new InvalidOperationException("Cannot start '" + processInfo.FileName + "' ");
        }

        // Reading starts before the input is written, so output is consumed while the program
        // works.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        process.StandardInput.WriteLine(b64);
        process.StandardInput.Flush();

        return process;
      } catch (Exception ex) {
        Logger.Info($"External tables infographic extraction application failed - ex: {ex}");
      }

      return null;
    }
  }
}
