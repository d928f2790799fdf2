using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RallaRen.DocumentConversion;
using RallaRen.Preprocessing.Interfaces;
using RallaRen.Preprocessing.Utils;
using RallaRen.Preprocessing.Wrappers;

namespace RallaRen.Preprocessing.Plugins
{
	/// <summary>
	/// Base plugin class that manipulates office documents
	/// </summary>
	public abstract class AbstractOfficeInteropPlugin : IPreprocessingPlugin
	{
		private const string INVALID_INPUT_PARAMS = "Invalid input parameters";
		private const string INTEROP_ASSEMBLY = "Microsoft.Office.Interop";
		private const string APPLICATION2_CLASS_FORMAT = "{0}.Application2Class";
		private const string MISSING_PROGID_COMPONENT = "Missing component to handle Prog ID '{0}'";
		private const string APPLICATION_CLASS_FORMAT = "{0}.ApplicationClass";

		/// <summary>
		/// Serves as a container for errors at runtime.
		/// </summary>
		protected Exception m_Exception = null;

		/// <summary>
		/// Late-bound class type for Office Applications.
		/// </summary>
		protected Type m_ApplicationClassType = null;

		/// <summary>
		/// Late-bound reference to Office Applications.
		/// </summary>
		protected object m_ApplicationInstance = null;

		/// <summary>
		/// Gets the supported extensions.
		/// </summary>
		public abstract System.Collections.Generic.IEnumerable<string> SupportedExtensions { get; }

		/// <summary>
		/// Gets the plugin's display name
		/// </summary>
		public abstract string PluginName { get; }

		/// <summary>
		/// Gets the supported output format.
		/// </summary>
		public abstract InputFormat OutputFormat { get; }

		/// <summary>
		/// Converts the file to the desired output format.
		/// </summary>
		/// <returns>MemoryStream containing the output. </returns>
		public abstract Stream ConvertToSupportedFormat();

		/// <summary>
		/// Maps the global enum for output formating into the application's enum value.
		/// </summary>
		/// <param name="outputFormat">Generic output format.</param>
		/// <returns>Specific output format.</returns>
		public abstract object LocalOutputFormat(RallaRen.DocumentConversion.InputFormat outputFormat);

		/// <summary>
		/// Parameters for the operation.
		/// </summary>
		public InputFile InputFile { get; set; }

		/// <summary>
		/// Directory where converted files are stored.
		/// </summary>
		public string OutputPath { get; set; }

		/// <summary>
		/// Loads configuration settings associated with this plugin
		/// </summary>
		/// <param name="xmlContent">Xml document containing the plugin's configuration</param>
		/// <returns>Always true</returns>
		public bool LoadSettings(System.Xml.XmlDocument xmlContent)
		{
			// no custom settings here
			return true;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="progId">ProgID for the app class.</param>
		protected AbstractOfficeInteropPlugin(string progId)
		{
			// Lookup and start-up errors are stored in m_Exception rather than thrown, and surface
			// only through HandleError.
			InitAppClass(progId);
			// OutputPath cannot have been assigned yet during construction, so this uses the
			// system temp directory.
			CreatePublishDirectory();
		}

		/// <summary>
		/// Loads the application class.
		/// </summary>
		/// <param name="progId">ProgID for the app class.</param>
		private void InitAppClass(string progId)
		{
			ErrorUtility.HandleException(() =>
			{
				// The type is tried first from the ProgID registration, then from the interop
				// assembly by name.
				m_ApplicationClassType = Type.GetTypeFromProgID(progId);

				// have we requested an interop application, i.e.: InteropServices.Access?
				if (m_ApplicationClassType != null && m_ApplicationClassType.Name.Contains(INTEROP_ASSEMBLY))
				{
					return;
				}

				// manually try to load the class...
				var interopName = GetInteropPrefix(progId);
				// "Word.Application" gives Microsoft.Office.Interop.Word. An unknown assembly
				// makes this null, and the exception thrown by the next call is captured.
				var officeAssembly = Assembly.LoadWithPartialName(interopName);

				// according to documentation the Application2 object is an addition to Application Object
				// which serves no purpose but is quite confusing...
				// Microsoft.Office.Interop.Access.Application2Class
				m_ApplicationClassType = officeAssembly.GetType(string.Format(APPLICATION2_CLASS_FORMAT, interopName)) ??
				officeAssembly.GetType(string.Format(APPLICATION_CLASS_FORMAT, interopName));
			}, out m_Exception);

			// Covers both a failed lookup and one that threw; the specific message replaces any
			// captured exception and skips instance creation.
			if (m_ApplicationClassType == null)
			{
				m_Exception = new PreprocessingException(this, string.Format(MISSING_PROGID_COMPONENT, progId));
				return;
			}

			// This second call resets m_Exception, which is why a failed lookup must return before
			// reaching it.
			ErrorUtility.HandleException(() =>
			{
				m_ApplicationInstance = Activator.CreateInstance(m_ApplicationClassType);

				// hide application popups
				var visiblePropertyInfo = m_ApplicationClassType.GetProperty("Visible");
				// Not every application class exposes Visible; without it the instance is left as
				// created.
				if (visiblePropertyInfo != null)
				{
					// not visible
					visiblePropertyInfo.SetValue(m_ApplicationInstance, false, null);
				}
			}, out m_Exception);
		}

		/// <summary>
		/// Based on a ProgID attribute such as Word.Application or Access.Application
		/// the corresponding interop assembly will be Microsoft.Office.Interop and any subsequent
		/// component, for example: Microsoft.Office.Interop.Word, Microsoft.Office.Interop.Access
		/// </summary>
		/// <param name="progId">Full name for the interop assembly</param>
		/// <returns></returns>
		private static string GetInteropPrefix(string progId)
		{
			// "Access.Application" gives "Microsoft.Office.Interop.Access". Every occurrence of
			// ".Application" is removed, not only a trailing one.
			return INTEROP_ASSEMBLY + "." + progId.Replace(".Application", string.Empty);
		}

		/// <summary>
		/// Examines input parameters
		/// </summary>
		public virtual bool ParametersAreValid()
		{
			// InputFile must be set before this call; a failure replaces any stored error with the
			// generic message.
			if (InputIsValid() && File.Exists(InputFile.FilePath)) return true;
			m_Exception = new PreprocessingException(this, INVALID_INPUT_PARAMS);
			return false;
		}

		private bool InputIsValid()
		{
			return !string.IsNullOrEmpty(InputFile.DocumentUrl) && !string.IsNullOrEmpty(InputFile.FilePath);
		}

		/// <summary>
		/// Simply throws any pending exceptions.
		/// </summary>
		public virtual void HandleError()
		{
			// Rewraps HRESULT-bearing errors first; nothing is thrown when no error is stored.
			WrapException();
			if (m_Exception != null) throw m_Exception;
		}

		/// <summary>
		/// Creates a directory for processed files.
		/// </summary>
		protected void CreatePublishDirectory()
		{
			// A null or empty path falls back to the system temp directory.
			if (string.IsNullOrEmpty(OutputPath))
			{
				OutputPath = Path.GetTempPath();
			}

			if (!Directory.Exists(OutputPath)) Directory.CreateDirectory(OutputPath);
		}

		/// <summary>
		/// Simple file format identification based on the file extension.
		/// </summary>
		/// <param name="filePath">Path to the input file.</param>
		/// <returns>True if the file is supported.</returns>
		protected bool FileIsSupported(string filePath)
		{
			// Validation runs first and records an error when it fails, even if the extension
			// would match.
			return ParametersAreValid() && ExtensionIsSupported(Path.GetExtension(filePath));
		}

		/// <summary>
		/// Matches file extension against this plugin supported list of document types.
		/// </summary>
		/// <param name="extension">Extension to match.</param>
		/// <returns>True if supported.</returns>
		protected bool ExtensionIsSupported(string extension)
		{
			// Entries must include the leading dot, as Path.GetExtension returns ".dwg" rather
			// than "dwg"; case is ignored.
			return SupportedExtensions.Any(ext => ext.Equals(extension, StringComparison.InvariantCultureIgnoreCase));
		}

		/// <summary>
		/// Maps the InputFormat enum into the corresponding file extension.
		/// </summary>
		/// <param name="outputFormat"></param>
		/// <returns>File extension for the given FileFormat value</returns>
		protected virtual string Extension(InputFormat outputFormat)
		{
			// should return .doc for InputFormat.Doc, .docx for InputFormat.Docx and so on.
			return "." + outputFormat.ToString().ToLower();
		}

		/// <summary>
		/// Generates an output file path using the plugin's output path property
		/// </summary>
		/// <param name="token">File name without extension.</param>
		/// <returns>Full output file path.</returns>
		protected string SavePath(string token)
		{
			// For example, token "report" with OutputFormat Pdf gives OutputPath\report.pdf.
			var output = Path.Combine(OutputPath, token + Extension(OutputFormat));
			if (File.Exists(output))
			{
				// An existing file of that name is removed first; a file held open elsewhere makes
				// this throw.
				File.Delete(output);
			}
			return output;
		}

		/// <summary>
		/// Provides readable error messages.
		/// </summary>
		protected void WrapException()
		{
			if (m_Exception == null) return;
			// Only exceptions with a non-zero HResult are rewrapped. The signed value is read as
			// unsigned, e.g. -2147467259 becomes 0x80004005, and is printed as an ErrorCodes name
			// when one is defined, otherwise as the number.
			if (m_Exception.HResult != 0)
			{
				m_Exception = new PreprocessingException(this, $"{m_Exception.Message} HRESULT:{(ErrorCodes)(uint)m_Exception.HResult}");
			}
		}
	}
}
