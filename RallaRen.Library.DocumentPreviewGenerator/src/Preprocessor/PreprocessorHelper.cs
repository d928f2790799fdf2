using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RallaRen.DocumentConversion;
using RallaRen.Preprocessing.Interfaces;
using RallaRen.Preprocessing.Wrappers;

namespace RallaRen.Library.DocumentPreviewGenerator.Preprocessor
{
    /// <summary>
    /// Hands a file whose extension a preprocessing plugin supports to that plugin, which turns it
    /// into a format the conversion engine reads.
    /// </summary>
    public class PreprocessorHelper
    {
        private readonly List<IPreprocessingPlugin> m_Plugins;

        public PreprocessorHelper(IEnumerable<IPreprocessingPlugin> plugins)
        {
            m_Plugins = plugins.ToList();
        }

        /// <summary>
        /// Returns the converted stream and sets the request's input format to the plugin's output
        /// format, or returns null (request unchanged) when no plugin handles the file.
        /// </summary>
        public Stream Preprocess(string documentUri, string documentPath, RequestParameters requestParameters)
        {
            var extension = Path.GetExtension(documentPath);
            var plugin = m_Plugins.FirstOrDefault(p => p.SupportedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase));
            if (plugin == null)
            {
                return null;
            }

            plugin.InputFile = new InputFile { DocumentUrl = documentUri, FilePath = documentPath };
            var output = plugin.ConvertToSupportedFormat();
            if (output != null)
            {
                requestParameters.SetInputFormat(plugin.OutputFormat);
            }
            return output;
        }
    }
}
