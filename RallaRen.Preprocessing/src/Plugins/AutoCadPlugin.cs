using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RallaRen.DocumentConversion;
using RallaRen.Preprocessing;
using RallaRen.Preprocessing.Interfaces;
using RallaRen.Preprocessing.Utils;
using RallaRen.Preprocessing.Wrappers;
using Aspose.CAD.ImageOptions;
using Aspose.CAD;

namespace RallaRen.Preprocessing.Plugins
{
	public class AutoCadPlugin : IPreprocessingPlugin , ILoggingPlugin
	{

        private Logger _logger;

        /// <summary>
        /// Runs once, before the type is first used; if the license cannot be applied, the type
        /// fails to initialise.
        /// </summary>
        static AutoCadPlugin()
        {
            new License().SetLicense("Aspose.Total.NET.lic");
        }

        /// <summary>
        /// Built from the member names of AutoCadExtensions, lower-cased and with a dot added; a
        /// member Dwg would give ".dwg".
        /// </summary>
        public IEnumerable<string> SupportedExtensions =>
			Enum.GetNames(typeof(AutoCadExtensions)).Select(extension => "." + extension.ToLowerInvariant());

	    /// <summary>
		/// A name for this plugin.
		/// </summary>
		public string PluginName => "AutoCad Plugin";

		/// <summary>
		/// Returns the desired output format.
		/// </summary>
		public InputFormat OutputFormat => InputFormat.Pdf;

	    /// <summary>
		/// Parameters for the operation.
		/// </summary>
		public InputFile InputFile { get; set; }

		/// <summary>
		/// Provides readable error messages.
		/// </summary>
		public void HandleError()
		{
		}

		/// <summary>
		/// Prepare preprocessing parameters.
		/// </summary>
		public bool ParametersAreValid()
		{
		    // Accepts any input; no path or extension checks run before conversion.
		    return true;
		}

	    private bool InputIsValid()
		{
			return !string.IsNullOrEmpty(InputFile.DocumentUrl) && !string.IsNullOrEmpty(InputFile.FilePath);
		}

		/// <summary>
		/// Converts a CAD drawing to Pdf
		/// </summary>
		public Stream ConvertToSupportedFormat()
        {
            // InitializeLogging must be called before conversion, because _logger is used without
            // a null check.
            _logger.Debug("Started AutoCAD conversion", null);
            _logger.Debug("Received file " + InputFile.FilePath, null);

            var sw = Stopwatch.StartNew();

			//Load the DWG file.  The Load method automatically determines the
			//kind of image that it is.
			var img = Image.Load(InputFile.FilePath);

			// The PDF is kept in memory and rewound for the caller, which owns the returned
			// stream.
			var output = new MemoryStream();
			var pdfOptions = new PdfOptions();
			img.Save(output, pdfOptions);
			output.Seek(0, SeekOrigin.Begin);


            _logger.Debug($"Finished AutoCAD conversion in {sw.ElapsedMilliseconds} milliseconds", null);
            return output;
		}

        public void InitializeLogging(Logger logger)
        {
            _logger = logger;
        }
    }
}
