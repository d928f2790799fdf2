using System;
using RallaRen.DocumentConversion;

namespace RallaRen.Preprocessing.Utils
{
	/// <summary>
	/// Defines plugin properties for display in the application.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class PluginDescription : Attribute
	{
		/// <summary>
		/// Gets or sets the display name.
		/// </summary>
		public string Name;
		/// <summary>
		/// Gets or sets the output format.
		/// </summary>
		public InputFormat OutputFormat;
		/// <summary>
		/// Gets or sets the description.
		/// </summary>
		public string Description;
	}
}
