using System;

namespace RallaRen.Preprocessing.Utils
{
	/// <summary>
	/// Defines a custom setting that can be inserted in the xml configuration file.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class PluginSetting : Attribute
	{
		/// <summary>
		/// Key that identifies the Setting
		/// </summary>
		public string Name;
		/// <summary>
		/// Default value.
		/// </summary>
		public string DefaultValue;
	}
}
