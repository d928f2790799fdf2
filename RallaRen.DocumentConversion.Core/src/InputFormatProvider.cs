/*
 * Maps file names to InputFormat values by extension, classifies formats as indefinite or
 * convertible, and decides whether a page of a given length should be compressed. FromFileName is
 * the public entry point and reaches FromExtension only for names whose extension can be read. The
 * compression decision comes either from global configuration (the obsolete overload) or from a
 * supplied SettingsScope.
 */
using System;
using System.IO;

namespace RallaRen.DocumentConversion
{
	public static class InputFormatProvider
	{
		public static InputFormat FromFileName(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return InputFormat.Unknown;
			}
			// Probing the extension first means a path that Path.GetExtension rejects returns
			// Unknown here instead of throwing inside FromExtension.
			try
			{
				Path.GetExtension(name);
			}
			catch (Exception)
			{
				return InputFormat.Unknown;
			}
			return FromExtension(name);
		}

		internal static InputFormat FromExtension(string name)
		{
			// Matching is case-insensitive: "Report.DOCX" gives ".docx" and so DocX; a name
			// without an extension gives "" and falls through to Unknown.
			switch (Path.GetExtension(name).ToLower())
			{
				case ".pdf":
					return InputFormat.PDF;
				case ".doc":
				case ".dot":
					return InputFormat.Doc;
				case ".xls":
					return InputFormat.Xls;
				case ".ppt":
				case ".pps":
					return InputFormat.Ppt;
				case ".docx":
				case ".docm":
				case ".dotx":
				case ".dotm":
					return InputFormat.DocX;
				case ".xlsx":
				case ".xlsm":
					return InputFormat.XlsX;
				case ".pptx":
				case ".pptm":
				case ".ppsx":
					return InputFormat.PptX;
				case ".rtf":
					return InputFormat.RTF;
				case ".htm":
				case ".html":
				case ".mht":
				case ".aspx":
				case ".asp":
				case ".php":
				case ".cgi":
					return InputFormat.Html;
				case ".eml":
					return InputFormat.Eml;
				case ".msg":
					return InputFormat.Msg;
				case ".txt":
				case ".log":
					return InputFormat.Txt;
				case ".jpg":
				case ".jpeg":
				case ".bmp":
				case ".png":
				case ".gif":
				case ".tif":
				case ".tiff":
				case ".emf":
				case ".wmf":
					return InputFormat.Image;
				case ".zip":
					return InputFormat.Zip;
				case ".boom":
					return InputFormat.BOOM;
				// XML files are sent down the same Html route as web pages.
				case ".xml":
					return InputFormat.Html;
			}
			return InputFormat.Unknown;
		}

		/// <summary>
		/// True for the two formats that carry no real type: DontCare and Unknown.
		/// </summary>
		public static bool IsIndefinite(this InputFormat inputFormat)
		{
			return inputFormat == InputFormat.DontCare ||
			       inputFormat == InputFormat.Unknown;
		}

		/// <summary>
		/// Lists every format accepted for conversion; Unknown and DontCare are not in it, so they
		/// return false.
		/// </summary>
		public static bool IsConvertible(this InputFormat inputFormat)
		{
			return inputFormat == InputFormat.PDF ||
			       inputFormat == InputFormat.Doc ||
			       inputFormat == InputFormat.Xls ||
			       inputFormat == InputFormat.Ppt ||
			       inputFormat == InputFormat.DocX ||
			       inputFormat == InputFormat.XlsX ||
			       inputFormat == InputFormat.PptX ||
			       inputFormat == InputFormat.RTF ||
			       inputFormat == InputFormat.Html ||
			       inputFormat == InputFormat.Eml ||
			       inputFormat == InputFormat.Msg ||
			       inputFormat == InputFormat.Zip ||
			       inputFormat == InputFormat.Txt ||
			       inputFormat == InputFormat.Image ||
			       inputFormat == InputFormat.BOOM;
		}

		/// <summary>
		/// Reads the strategy from global configuration when the format is DontCare, and from that
		/// format's own configuration section otherwise.
		/// </summary>
		[Obsolete("bool GetCompress_Setting(long pageLength, SettingsScope ss, InputFormat inputFormat)")]
		public static bool GetCompress_Setting(long pageLength, InputFormat inputFormat = InputFormat.DontCare)
		{
			switch (inputFormat)
			{
			case InputFormat.Unknown:
				return false;
			case InputFormat.DontCare:
				switch (Settings.Default.Configuration.GlobalSettings.PageCompressionStrategy)
				{
				case PageCompressionStrategy.CompressAllPages:
					return true;
				case PageCompressionStrategy.Balanced:
					return pageLength >= Settings.Default.Configuration.GlobalSettings.PageCompressionThreshold;
				default:
					return false;
				}
			default:
				switch (Settings.Default.Configuration.Get(inputFormat).PageCompressionStrategy)
				{
				case PageCompressionStrategy.CompressAllPages:
					return true;
				case PageCompressionStrategy.Balanced:
					return pageLength >= Settings.Default.Configuration.Get(inputFormat).PageCompressionThreshold;
				default:
					return false;
				}
			}
		}

		/// <summary>
		/// Unknown never compresses; any other format uses the scope's strategy. Example: Balanced
		/// with a threshold of 10 gives true for a pageLength of 12 and false for 9;
		/// CompressAllPages is always true; any other strategy is false.
		/// </summary>
		public static bool GetCompress_Setting(long pageLength, SettingsScope ss, InputFormat inputFormat)
		{
			switch (inputFormat)
			{
				case InputFormat.Unknown:
					return false;
				default:
					switch (ss.PageCompressionStrategy)
					{
						case PageCompressionStrategy.CompressAllPages:
							return true;
						case PageCompressionStrategy.Balanced:
							return pageLength >= ss.PageCompressionThreshold;
						default:
							return false;
					}
			}
		}
	}
}
