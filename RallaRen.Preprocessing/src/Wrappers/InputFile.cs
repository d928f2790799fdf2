using System.Collections.Generic;

namespace RallaRen.Preprocessing.Wrappers
{
	/// <summary>
	/// Meta information about an input file
	/// </summary>
	public class InputFile
	{
		/// <summary>
		/// The url.
		/// </summary>
		public string DocumentUrl { get; set; }

		/// <summary>
		/// The file path.
		/// </summary>
		public string FilePath { get; set; }

		/// <summary>
		/// Miscellaneous properties.
		/// </summary>
		public Dictionary<string, string> Properties => m_Properties;

		/// <summary>
		/// Created with the instance and never reassigned, so Properties is never null and callers
		/// add entries to it directly.
		/// </summary>
		private Dictionary<string, string> m_Properties = new Dictionary<string, string>();
	}
}
