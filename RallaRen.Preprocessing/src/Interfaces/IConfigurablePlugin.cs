using System.Xml;

namespace RallaRen.Preprocessing.Interfaces
{
	/// <summary>
	/// A plugin that reads its own settings from the configuration file.
	/// </summary>
	public interface IConfigurablePlugin
	{
		bool LoadSettings(XmlNode settingsNode);
	}
}
