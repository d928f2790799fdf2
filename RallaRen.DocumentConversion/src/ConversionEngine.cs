/*
 * Converts an input document stream into an in-memory fixed document, applies per-page
 * post-processing and optionally writes the result to an output stream. The static constructor
 * runs once before first use. It logs the environment, optionally enforces 96 DPI and sets a
 * default font resolver. It then registers a converter and its listener types for each convertible
 * input format, prunes old isolated-storage files and locks the converter manager, wrapping any
 * failure in an InitializationException. ConvertDocument validates the stream and format, then
 * InvariantCultureConvert resolves the converter, converts, runs two parallel page passes and
 * reports errors with the source profile attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;

using Microsoft.Win32;
using DocumentFormat.OpenXml.Packaging;

using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.DocumentConversion.PostProcessing;

namespace RallaRen.DocumentConversion
{
	/// <summary>
	/// Pairs the converted document with the source profile that the converter filled in during the
	/// same conversion.
	/// </summary>
	public  class ConversionResult
	{
		public  Document Document { set; get; }
		public SourceDocumentProfile DocumentProfile { set; get; }
	}

	//
	// The following code registers the converter types included in the conversion product.
	// More can be added down the road, by extending the switch statement.
	//

	internal class ConverterInfoProviderImpl : ConverterInfoProvider
	{
		/// <summary>
		/// A format without a case here reaches the default branch and throws, so adding a format
		/// means adding a case that returns its converter type.
		/// </summary>
		public override Type InputFormatToConverterType(InputFormat inputFormat)
		{
			switch (inputFormat)
			{	
				case InputFormat.PDF: return Converters.PDFConverterInfo.Type;
				case InputFormat.Doc: return Converters.DocConverterInfo.Type;
				case InputFormat.Xls: return Converters.XlsConverterInfo.Type;
				case InputFormat.Ppt: return Converters.PptConverterInfo.Type;
				case InputFormat.DocX: return Converters.DocXConverterInfo.Type;
				case InputFormat.XlsX: return Converters.XlsXConverterInfo.Type;
				case InputFormat.PptX: return Converters.PptXConverterInfo.Type;
				case InputFormat.RTF: return Converters.RTFConverterInfo.Type;
				case InputFormat.HTML: return Converters.HtmlConverterInfo.Type;
				case InputFormat.Eml: return Converters.EmlConverterInfo.Type;
				case InputFormat.Msg: return Converters.MsgConverterInfo.Type;
				case InputFormat.PlainText: return Converters.PlainTextConverterInfo.Type;
				case InputFormat.ImageFormats: return Converters.ImageConverterInfo.Type;
				case InputFormat.Zip: return Converters.ZipConverterInfo.Type;
				case InputFormat.Boom: return Converters.BoomConverterInfo.Type;
				default: throw new Exception("No converter class has been mapped for input format " + inputFormat);
			}
		}
	}

	/// <summary>
	/// Document conversion Engine.
	/// </summary>
	public static class ConversionEngine
	{
		/// <summary>
		/// Any exception inside is rethrown as InitializationException, and a type initializer that
		/// throws leaves ConversionEngine unusable for the rest of the process, since every later
		/// access raises TypeInitializationException.
		/// </summary>
		static ConversionEngine()
		{
			// The conversion configuration is initialized from its singleton "Settings.Default.Configuration"
			// as soon as needed.
			// Initialize the conversion engine.
			try
			{
				LogEnvironmentReport();

				// The DPI check is opt-in through the global settings; when enabled, a non-96
				// value stops initialization.
				if (SettingsScope.Manager.GlobalSettings.ShallowClone().CheckDPI)
				{
					CheckDPI();
				}

				// A default system font resolver is supplied only when none was configured, so a
				// resolver set by the host is kept.
				if (SettingsScope.Manager.GlobalSettings.FontResolver == null)
				{
					SettingsScope.Manager.GlobalSettings.FontResolver = new RallaRen.LayoutEngine.Fonts.SystemFontResolver();
				}

				Logger.Info("Initializing conversion engine");

				// Register the configured converters.
				new ConverterInfoProviderImpl();

				// Enum.GetValues returns aliased members more than once, and Distinct compares by
				// value, so each format is registered a single time.
				foreach (InputFormat inputFormat in Enum.GetValues(typeof(InputFormat)).Cast<InputFormat>().Distinct())
				{
					if (!InputFormatProvider.IsIndefinite(inputFormat) && InputFormatProvider.IsConvertible(inputFormat))
					{
						// get the converter class
						Type converterType = ConverterManager.Instance.ConverterInfoProvider.InputFormatToConverterType(inputFormat);

						// make sure we can get an instance (this is the standard check if a converter type is registered)
						converterType.GetConstructor(Type.EmptyTypes).Invoke(null);

						// find and the converter listeners
						var converterListenerTypes = DiscoverConverterListeners(inputFormat);
						// Listener types are registered against the converter type; this happens
						// before the Lock call at the end of this constructor.
						ConverterManager.Instance.RegisterConverterListenerTypes(converterType, converterListenerTypes);
					}
				}

				// There are nuances to installing the service to run either as a client or a service where there log files and storage
				// can be left in a corrupted state.  Attempt to clean .Net's CLR app data to work through any corruption on startup.
				TryCleanIsolatedStorage();

				// ok, all converters and listeners registered. Go ahead with locking and leave this scope...
				ConverterManager.Instance.Lock(); // lock any further configuration.
			}
			catch (Exception ex)
			{
				// The DPI check's own InitializationException is also caught here and wrapped once
				// more.
				throw new InitializationException(ex);
			}
		}

		public static void LogEnvironmentReport()
		{
			Logger.Info("Machine name: " + Environment.MachineName);
			Logger.Info("OS version: " + Environment.OSVersion);
			// Pointer size gives the process bitness: 8 bytes means a 64-bit process, 4 bytes a
			// 32-bit one.
			Logger.Info("Architecture: " + (IntPtr.Size == 8 ? "64-bit" : "32-bit"));
			Logger.Info(".NET Runtime version: " + Environment.Version);
			Logger.Info("Working directory: " + Path.GetFullPath("."));
			Logger.Info("Current user: " + CurrentUser);
			Logger.Info("Executing assembly: " + Assembly.GetExecutingAssembly());
			Logger.Info("Entry assembly: " + Assembly.GetEntryAssembly());
			Logger.Info("Calling assembly: " + Assembly.GetCallingAssembly());
			Logger.Info("Current reported DPI (via Win32 API): " + GlobalConstants.CurrentDPI);
			Logger.Info("Local AppData path: " + AppDataPath);
		}

		private static string CurrentUser
		{
			get { return WindowsIdentity.GetCurrent().Name; }
		}

		private static string AppDataPath
		{
			get
			{
				// CleanIsolatedStorage walks this folder under the current user's local
				// application data.
				return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\IsolatedStorage";
			}
		}

		/// <summary>
		/// Loads each listener assembly configured for the format by name and collects the types
		/// named by its assembly-level ConverterListenerDefinitionAttribute entries. An assembly
		/// that fails to load is logged as a warning and skipped, so one bad entry does not stop
		/// startup.
		/// </summary>
		private static IEnumerable<Type> DiscoverConverterListeners(InputFormat inputFormat)
		{
			var converterListenerTypes = new List<Type>();
			var converterListenersDeclarations = Settings.Default.Configuration.Get(inputFormat).ConverterListeners;
			var dllSuffix = ".dll";

			foreach (var item in converterListenersDeclarations)
			{
				Logger.Debug(string.Format("Trying to load {0} converter listeners assembly for {1} input format", item.Assembly, inputFormat));
				var assemblyName = item.Assembly;
				// Assembly.Load takes an assembly name, not a file name, so a trailing .dll in any
				// case is cut off; for example 'Listeners.DLL' becomes 'Listeners'.
				if (item.Assembly.EndsWith(dllSuffix, StringComparison.InvariantCultureIgnoreCase))
				{
					assemblyName = assemblyName.Substring(0, assemblyName.Length - dllSuffix.Length);
				}

				try
				{
					var assembly = Assembly.Load(new AssemblyName(assemblyName));
					Logger.Debug(item.Assembly + " converter listeners assembly loaded successfully");
					var types = assembly.GetCustomAttributes<ConverterListenerDefinitionAttribute>()
										.Select(d => d.ListenerImplementationType)
										.ToList();
					Logger.Info("Discovered converter listener types: " + string.Join(", ", types.Select(t => t.Name)));
					converterListenerTypes.AddRange(types);
				}
				catch (Exception ex)
				{
					Logger.Warn(string.Format("Cannot load '{0}' converter listeners assembly for {1} input format. The reported error was: {2}", assemblyName, inputFormat, ex));
				}
			}

			// Removes types that several assemblies declare more than once.
			return converterListenerTypes.Distinct();
		}

		/// <summary>
		/// Cleanup is best effort: any failure is only logged, and startup continues.
		/// </summary>
		private static void TryCleanIsolatedStorage()
		{
			try
			{
				CleanIsolatedStorage(AppDataPath);
			}
			catch (Exception ex)
			{
				Logger.Warn("Unexpected error while attempting to clean isolated storage. The reported error was: " + ex.ToString());
			}
		}

		/// <summary>
		/// Both registry values are checked before the DPI reported by the process; the first value
		/// other than 96 throws InitializationException.
		/// </summary>
		private static void CheckDPI()
		{
			CheckDPIRegistryValue(GlobalConstants.SystemDPI_RegistryKey, GlobalConstants.SystemDPI_RegistryValue);
			CheckDPIRegistryValue(GlobalConstants.DesktopDPI_RegistryKey, GlobalConstants.DesktopDPI_RegistryValue);
			CheckReportedCurrentDPIValue();
		}

		private static void CheckReportedCurrentDPIValue()
		{
			// 96 DPI is the Windows 100% scale; any other value, for example 120 at 125%, stops
			// initialization.
			if (GlobalConstants.CurrentDPI != 96) // same as 100 % on windows
			{
				throw new InitializationException(new ApplicationException("The current DPI setting is not supported for previews to generate correctly. Please set your DPI to '96' (100%) and logout/login user '" + CurrentUser + "' for the changes to take effect."));
			}
		}

		/// <summary>
		/// A missing value or a failed read only logs a warning; only a readable value other than
		/// 96 throws.
		/// </summary>
		private static void CheckDPIRegistryValue(string key, string value)
		{
			try
			{
				// Registry.GetValue yields null both when the key is absent and, with this
				// default, when the value is absent.
				var dpiValueObject = Registry.GetValue(key, value, null);
				if (dpiValueObject == null)
				{
					Logger.Warn("DPI value doesn't exist in the registry: " + Path.Combine(key, value));
				}
				else
				{
					Logger.Info("DPI value read from registry path '" + Path.Combine(key, value) + "': " + dpiValueObject);
					// The cast expects a DWORD; a value of another type throws
					// InvalidCastException, which the general catch below turns into a warning.
					if ((int)dpiValueObject != 96) // same as 100 % on windows
					{
						throw new InitializationException(new ApplicationException("The current DPI setting is not supported for previews to generate correctly. Please set the following key to '96' (decimal) and logout/login user '" + CurrentUser + "' for the changes to take effect: " + Path.Combine(key, value)));
					}
				}
			}
			catch (InitializationException) { throw; }
			catch (Exception ex)
			{
				Logger.Warn("Could not retrieve system DPI from registry: " + Path.Combine(key, value) + ". Internal exception: " + ex.Message);
			}
		}

		/// <summary>
		/// Recurses through the tree from curDir. A folder whose path contains the fixed marker has
		/// its old files pruned and is not descended further here; other folders are searched
		/// recursively. A missing root returns at once.
		/// </summary>
		private static void CleanIsolatedStorage(string curDir)
		{
			if (!Directory.Exists(curDir))
			{
				return;
			}

			var folders = Directory.GetDirectories(curDir);
			foreach (var folder in folders)
			{
				if (folder.Contains(@"StrongName.ccluy5ts5qcxe0eud4saqyvwfdfwyqgz"))
				{
					DeleteDirectoryFiles(folder);
				}
				else
				{
					CleanIsolatedStorage(folder);
				}
			}
		}

		/// <summary>
		/// Deletes files last written two or more hours ago in this folder and all its subfolders,
		/// leaving the folders themselves in place. A failure on one file is reported, and the loop
		/// moves on.
		/// </summary>
		private static void DeleteDirectoryFiles(string target_dir)
		{
			var files = Directory.GetFiles(target_dir);
			foreach (var file in files)
			{
				try
				{
					// Only remove files that are more then two hours old  
					if ((DateTime.Now - File.GetLastWriteTime(file)).TotalHours < 2)
					{
						// Example: a file written 90 minutes ago gives 1.5 hours and is kept; one
						// written 3 hours ago is deleted.
						continue;
					}
					// File.Delete fails on read-only files, so attributes are reset first.
					File.SetAttributes(file, FileAttributes.Normal); //Remove all 'Read-Only' etc attributes
					File.Delete(file);
				}
				catch (Exception ex)
				{
					ErrorHandler.ReportError(ex);
				}
			}

			var folders = Directory.GetDirectories(target_dir);
			foreach (var folder in folders)
			{
				DeleteDirectoryFiles(folder);
			}
		}

		/// <summary>
		/// Conversion of any recognized file type to the canonicalized XHTML format.
		/// </summary>
		/// <param name = "inStm">Stream containing the source file.</param>
		/// <param name = "rp">User and Conversion specific parameters.</param>
		/// <param name = "outStm">Optional stream receiving the converted document.</param>
		public static ConversionResult ConvertDocument(System.IO.Stream inStm, RequestParameters rp, System.IO.Stream outStm = null)
		{
			
			// If position is at the end of the stream, reset position to 0
			if (inStm != null && inStm.Length > 0 && inStm.Position == inStm.Length)
            {
				// A stream already read to its end is rewound to the start; a stream positioned
				// midway is converted from its current position.
				inStm.Seek(0, SeekOrigin.Begin);
            }

			// After the rewind above, the position test can only fail together with the length
			// test, so this in effect rejects null and zero-length streams.
			if (inStm == null || inStm.Length == 0 || inStm.Position == inStm.Length)
				throw new UnsupportedFormatException("Document is empty.");

			if (InputFormatProvider.IsIndefinite(rp.InputFormat))
			{
				// The profile is empty because nothing has been read from the document yet.
				UnsupportedFormatException ex = new UnsupportedFormatException("Cannot determine input format from file name.");
				ex.SourceDocumentProfile = new SourceDocumentProfile();
				throw ex;
			}

			// Applies the same default as at startup, but to the per-request settings scope.
			if (rp.SettingsScope.FontResolver == null)
			{
				rp.SettingsScope.FontResolver = new RallaRen.LayoutEngine.Fonts.SystemFontResolver();
			}

			// The converter fills in the new, empty profile while it converts.
			return InvariantCultureConvert(inStm, rp, new SourceDocumentProfile(), outStm);
		}

		[Obsolete]
		public static ConversionResult ConvertDocument(System.IO.Stream inStm, InputFormat ifmt, RequestParameters rp)
		{
			// This changes the format on the caller's RequestParameters object before forwarding
			// without an output stream.
			rp.SetInputFormat(ifmt);
			return ConvertDocument(inStm, rp, null);
		}

		private static ConversionResult InvariantCultureConvert(System.IO.Stream inStm, RequestParameters rp, SourceDocumentProfile profile, System.IO.Stream outStm)
		{
			// The using block disposes the scope on every exit path, including the exception paths
			// below.
			using (var invariantCultureScope = new InvariantCultureScope())
			{
				try
				{
					Logger.Info("Processing file '" + rp.InputFileName + "'...");
					Logger.Debug("Found input format " + rp.InputFormat);

					Logger.Debug("Starting conversion");

					Type converterType = ConverterManager.Instance.ConverterInfoProvider.InputFormatToConverterType(rp.InputFormat);
					Converter converter = ConverterManager.Instance.GetConverter(converterType);

					var result = new ConversionResult
					{
						Document = converter.ConvertToFixedDocument(inStm, rp, profile),
						DocumentProfile = profile
					};

					// First pass: for each page in parallel, the page XML is streamed through a
					// new FieldProcessor and BorderProcessor. New instances are created per page
					// because both keep state from one node to the next. Each worker opens its own
					// InvariantCultureScope.
					Parallel.ForEach(result.Document.Pages, new ParallelOptions { MaxDegreeOfParallelism = rp.SettingsScope.MaxDegreeOfParallelism }, page =>
					{
						using (var invariantCultureScope2 = new InvariantCultureScope())
						{
							var fp = new FieldProcessor();
							fp.FieldValues["NUMPAGES"] = result.Document.Pages.Count.ToString();
							// PAGE is one-based, so index 0 yields '1'; NUMPAGES is the total, for
							// example '12'.
							fp.FieldValues["PAGE"] = (page.PageIndex + 1).ToString();
							var p = new BorderProcessor();
							var postProcessor = new PagePostProcessor(new PostProcesingHandler[] { fp, p });
							page.PageXml = postProcessor.ProcessXml(page.PageXml);
						}
					});

					// The second pass iterates by index because a post-processor may replace the
					// page at that index, as PathPostProcessor does through MergePage.
					List<int> pageIndexes = new List<int>();

					for (int i = 0; i < result.Document.Pages.Count; i++)
					{
						pageIndexes.Add(i);
					}

					// This starts only after the first pass has finished, because Parallel.ForEach
					// returns once all iterations are complete.
					Parallel.ForEach(pageIndexes, new ParallelOptions { MaxDegreeOfParallelism = rp.SettingsScope.MaxDegreeOfParallelism }, pageIndex =>
					{
						using (var invariantCultureScope2 = new InvariantCultureScope())
						{
							// Processors are chosen from the page statistics; an empty list still
							// runs and marks the page as not post-processed.
							var processors = PostProcessingFactory.Get(result.Document.Pages[pageIndex].Stats);
							{
								processors.Process(result.Document, pageIndex, rp, profile);
							}
						}
					});

					// The document is written only after both passes, so the output stream
					// receives the final pages.
					if (outStm != null)
						result.Document.WriteToStreamImpl(outStm, "document");

					Logger.Info("Finished processing file '" + rp.InputFileName + "'.");
					Logger.Debug("Conversion finished");

					return result;
				}
				catch (ConversionException ex)
				{
					// Conversion errors get the profile attached, are reported and are rethrown
					// unchanged.
					if (profile != null)
					{
						ex.SourceDocumentProfile = profile;
						ErrorHandler.ReportError(ex);
					}
					throw;
				}
				catch (Exception ex)
				{
					// Any other error is reported and wrapped in UnexpectedErrorException, with
					// the original as its inner exception.
					if (profile != null)
					{
						ErrorHandler.ReportError(ex);
						throw new UnexpectedErrorException("Conversion engine", ex) { SourceDocumentProfile = profile };
					}
					else
						throw new UnexpectedErrorException("Conversion engine", ex);
				}
			}
		}
	}
}
