using System;
using System.IO;
using System.Xml.Xsl;
using RallaRen.DocumentConversion;
using RallaRen.Preprocessing.Interfaces;
using RallaRen.Preprocessing.Wrappers;

namespace RallaRen.Preprocessing.Plugins
{
	/// <summary>
	/// Provides the interface for document conversion.
	/// </summary>
	public abstract class AbstractXmlPlugin : IPreprocessingPlugin
	{
		private const string INVALID_INPUT_PARAMS = "Invalid input parameters";

		/// <summary>
		/// Serves as a container for errors at runtime.
		/// </summary>
		protected Exception m_Exception = null;

		/// <summary>
		/// Gets the supported extensions.
		/// </summary>
		public abstract System.Collections.Generic.IEnumerable<string> SupportedExtensions { get; }

		/// <summary>
		/// Gets the plugin's display name
		/// </summary>
		public abstract string PluginName { get; }

		/// <summary>
		/// Converts the file to the desired output format.
		/// </summary>
		/// <returns>MemoryStream containing the output. </returns>
		public abstract Stream ConvertToSupportedFormat();

		/// <summary>
		/// Parameters for the operation.
		/// </summary>
		public Preprocessing.Wrappers.InputFile InputFile { get; set; }

		/// <summary>
		/// Returns the desired output format.
		/// </summary>
		public InputFormat OutputFormat => InputFormat.Xml;

		/// <summary>
		/// XSL document
		/// </summary>
		public string StyleSheet { get; protected set; }

		/// <summary>
		/// Gets or sets a custom object to process xml data.
		/// </summary>
		public object ExtensionObject { get; set; }

		/// <summary>
		/// Examines input parameters
		/// </summary>
		public bool ParametersAreValid()
		{
			// InputFile must be non-null; File.Exists returns false for a null or empty path
			// rather than throwing.
			if (!string.IsNullOrEmpty(StyleSheet) && File.Exists(InputFile.FilePath) && InputIsValid())
			{
				return true;
			}
			m_Exception = new PreprocessingException(this, INVALID_INPUT_PARAMS);
			return false;
		}

		private bool InputIsValid()
		{
			return !string.IsNullOrEmpty(InputFile.DocumentUrl) && !string.IsNullOrEmpty(InputFile.FilePath);
		}

		/// <summary>
		/// Simply throws any pending exceptions
		/// </summary>
		public virtual void HandleError()
		{
			WrapException();
			if (m_Exception != null) throw m_Exception;
		}

		/// <summary>
		/// Transforms xml using the supplied extension object.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		protected Stream ExtensionObjectTransform(string path = null)
		{
			// load xml source document
			var xPathDocument = new System.Xml.XPath.XPathDocument(InputFile.FilePath);
			// load transform document
			var exslt = new XslCompiledTransform();
			// Loaded with default settings, so embedded scripts are not enabled on this path.
			exslt.Load(StyleSheet);
			// write transform results
			Stream memory;
			// Without a path the result stays in memory; with one, File.Create creates or
			// truncates that file. The caller owns the returned stream.
			if (string.IsNullOrEmpty(path))
			{
				memory = new MemoryStream();
			}
			else
			{
				memory = File.Create(path);
			}
			// Add an extension
			var arg = new XsltArgumentList();
			// The stylesheet reaches ExtensionObject's methods through this namespace URI and must
			// declare the same one.
			arg.AddExtensionObject("urn:RallaRen.Preprocessing", ExtensionObject);
			// perform transformation

			var xml = xPathDocument.CreateNavigator();
			// Writes at the stream's current position; the rewind below lets the caller read from
			// the start.
			exslt.Transform(xml, arg, memory);

			// rewind
			memory.Seek(0, SeekOrigin.Begin);
			return memory;
		}

		/// <summary>
		/// Transforms xml using a stylesheet with scripting enabled
		/// </summary>
		/// <param name="path"></param>
		protected Stream DirectTransform(string path = "")
		{
			var exslt = new XslCompiledTransform();
			var xsltSettings = new XsltSettings();
			// Embedded script blocks in the stylesheet are compiled and run. The null resolver
			// below means external resources referenced by the stylesheet are not resolved.
			xsltSettings.EnableScript = true;
			exslt.Load(StyleSheet, xsltSettings, null);
			// write transform results

			Stream memory;
			if (string.IsNullOrEmpty(path))
			{
				memory = new MemoryStream();
			}
			else
			{
				// FileShare.ReadWrite lets other processes open the file while the result is being
				// written.
				memory = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
			}
			// Ignore skips a DOCTYPE instead of failing on it; with Namespaces off, names are read
			// as written, prefix included, with no namespace URI.
			using (var reader = new System.Xml.XmlTextReader(InputFile.FilePath) as System.Xml.XmlReader)
			{
				(reader as System.Xml.XmlTextReader).DtdProcessing = System.Xml.DtdProcessing.Ignore;
				(reader as System.Xml.XmlTextReader).Namespaces = false;
				// No argument list is passed, so ExtensionObject is not available on this path.
				exslt.Transform(reader, null, memory);
			}
			// rewind
			memory.Seek(0, SeekOrigin.Begin);

			return memory;
		}

		/// <summary>
		/// Provides readable error messages.
		/// </summary>
		protected void WrapException()
		{
			if (m_Exception == null) return;
			if (m_Exception.HResult != 0)
			{
				m_Exception = new PreprocessingException(this, $"{m_Exception.Message} HRESULT:{(ErrorCodes)(uint)m_Exception.HResult}");
			}
		}
	}
}
