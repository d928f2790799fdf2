/*
 * Provides process-wide constants: the screen DPI, registry locations of DPI values, two XML
 * namespaces, two text encodings, two shared lock objects and the running assembly's file version.
 * The static constructor measures the real DPI once, on first use of the class, replacing the 96
 * default on Windows 6.0 and later.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace RallaRen.DocumentConversion
{
	public class GlobalConstants
	{
		public static readonly float CurrentDPI = 96f;

		public static readonly string SystemDPI_RegistryKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Hardware Profiles\Current\Software\Fonts";

		public static readonly string SystemDPI_RegistryValue = "LogPixels";

		public static readonly string DesktopDPI_RegistryKey = @"HKEY_CURRENT_USER\Control Panel\Desktop";

		public static readonly string DesktopDPI_RegistryValue = "LogPixels";

		public static readonly string FlowDocumentNamespace = "http://schemas.docconv.example/Longitude/Unstructured/FlowDocument/v1.0";
		
		public static readonly string FixedDocumentNamespace = "http://schemas.docconv.example/Longitude/Unstructured/FixedDocument/v1.0";

		/// <summary>
		/// Encoding.GetEncoding by name or code page throws if the runtime has no such encoding,
		/// which would make the whole type fail to initialise.
		/// </summary>
		public static readonly Encoding DefaultEncoding = Encoding.GetEncoding("windows-1252");

		public static readonly Encoding Big5Encoding = Encoding.GetEncoding(950);

		/// <summary>
		/// Shared lock objects: code that synchronises on the same instance runs one section at a
		/// time across the process.
		/// </summary>
		public static readonly object OpenXmlLock = new object();

		public static readonly object OcrLock = new object();

		public static readonly string MilestoneVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool SetProcessDPIAware();

		static GlobalConstants()
		{
			// On older systems the static constructor stops here and CurrentDPI stays at 96.
			if (Environment.OSVersion.Version < new Version(6, 0))
			{
				return;
			}
			// Marking the process DPI-aware first makes the Graphics below report the real display
			// DPI instead of the scaled 96.
			SetProcessDPIAware();
			using (Bitmap image = new Bitmap(10, 10))
			{
				using (Graphics graphic = Graphics.FromImage(image))
				{
					// A static readonly field may still be assigned inside the static constructor,
					// so this replaces the 96 initial value.
					GlobalConstants.CurrentDPI = graphic.DpiX;
				}
			}
		}
	}
}
