using System.Collections.Generic;
using System.IO;
using RallaRen.DocumentConversion;
using RallaRen.Preprocessing.Wrappers;

namespace RallaRen.Preprocessing.Interfaces
{
	/// <summary>
	/// A plugin that converts an input file into a format the conversion engine supports.
	/// </summary>
	public interface IPreprocessingPlugin
	{
		IEnumerable<string> SupportedExtensions { get; }
		string PluginName { get; }
		InputFormat OutputFormat { get; }
		InputFile InputFile { get; set; }
		bool ParametersAreValid();
		Stream ConvertToSupportedFormat();
		void HandleError();
	}
}
