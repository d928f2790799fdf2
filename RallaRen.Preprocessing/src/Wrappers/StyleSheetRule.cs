namespace RallaRen.Preprocessing.Wrappers
{
	/// <summary>
	/// Contains a rule which defines an xslt file to use when encountering
	/// a given xml dialect.
	/// </summary>
	public class StyleSheetRule
	{
		/// <summary>
		/// A friendly name for the rule
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// This regular expression will match an url
		/// </summary>
		public string RegExp { get; set; }

		/// <summary>
		/// The Path which should be loaded.
		/// </summary>
		public string Path { get; set; }
	}
}
