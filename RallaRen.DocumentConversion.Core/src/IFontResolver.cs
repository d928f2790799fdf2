namespace RallaRen.PreviewGeneration.Common
{
	/// <summary>
	/// Finds the fonts installed on the machine; SettingsScope.FontResolver holds the one in use.
	/// </summary>
	public interface IFontResolver
	{
		bool IsFontInstalled(string fontFamily);

		/// <summary>
		/// Null when no matching font exists.
		/// </summary>
		FontData GetSystemFont(string fontFamily, float fontSize);
	}

	/// <summary>
	/// Name and regular-style metrics (in design units) of an installed font.
	/// </summary>
	public class FontData
	{
		public string Name { get; set; }

		public int CellAscent { get; set; }

		public int EmHeight { get; set; }
	}
}
