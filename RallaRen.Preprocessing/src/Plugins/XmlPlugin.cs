/*
 * Picks an XSLT stylesheet for an XML input by matching the input's document URL against
 * configured rules, then transforms the file through the base class. LoadSettings fills
 * StyleSheetRules from a StyleSheets configuration node. ConvertToSupportedFormat uses the first
 * matching rule, validates, and runs either the extension-object transform or the script-enabled
 * transform. Errors are logged through the logger given to InitializeLogging and then thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using RallaRen.Preprocessing.Interfaces;
using RallaRen.Preprocessing.Wrappers;

namespace RallaRen.Preprocessing.Plugins
{
	public class XmlPlugin : AbstractXmlPlugin, IConfigurablePlugin , ILoggingPlugin
	{
	    private Logger m_Log;
        public override string PluginName => "XmlPlugin";
		public override IEnumerable<string> SupportedExtensions => new[] { ".xml" };
		public List<StyleSheetRule> StyleSheetRules { get; set; }

		public override Stream ConvertToSupportedFormat()
		{
			if (StyleSheetRules == null) return null;

			// The first rule wins, and rules with an empty pattern are skipped; for a URL ending
			// in "/orders/1.xml", a rule with RegExp "orders" matches before any later rule. A
			// null DocumentUrl makes IsMatch throw.
			var containingRule = StyleSheetRules.FirstOrDefault(rule => !string.IsNullOrEmpty(rule.RegExp) && new Regex(rule.RegExp).IsMatch(InputFile.DocumentUrl));
			if (containingRule != null && File.Exists(containingRule.Path))
			{
				StyleSheet = containingRule.Path;
			}
			// No matching rule means this plugin does not handle the file, so null is returned
			// without setting an error.
			if (containingRule == null)
			{
				return null;
			}

			if (string.IsNullOrEmpty(StyleSheet))
			{
				m_Exception = new PreprocessingException(this, "No stylesheet rules were configured. Please check the configuration file.");
			}

			// HandleError throws the pending exception, so the transforms below run only after
			// validation passes.
			if (!ParametersAreValid())
			{
				HandleError();
			}

			if (ExtensionObject != null)
			{
				return ExtensionObjectTransform();
			}
			return DirectTransform();
		}

		/// <summary>
		/// Do it a little different, load Style Sheet rules
		/// </summary>
		/// <param name="settingsNode"></param>
		/// <returns></returns>
		public bool LoadSettings(XmlNode settingsNode)
		{
			if (settingsNode != null)
			{
				foreach (XmlNode setting in settingsNode.ChildNodes)
				{
					if (setting.Name == "StyleSheets")
					{
						if (StyleSheetRules == null)
						{
							StyleSheetRules = new List<StyleSheetRule>();
						}

						foreach (XmlNode rule in setting.ChildNodes)
						{
							if (rule.Name.Equals("StyleSheet"))
							{
								// Name, RegExp and Path must all be present, since a missing
								// attribute makes InnerText throw a NullReferenceException. Rules
								// are appended, so loading twice keeps both sets.
								StyleSheetRules.Add(new StyleSheetRule
								{
									Name = rule.Attributes["Name"].InnerText.Trim(),
									RegExp = rule.Attributes["RegExp"].InnerText.Trim(),
									Path = rule.Attributes["Path"].InnerText.Trim(),
								});
							}
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Provides readable error messages.
		/// </summary>
		public override void HandleError()
		{
		    // InitializeLogging must have run before an error reaches here, or logging fails
		    // before the exception is thrown.
		    if (m_Exception != null)
		    {
		        m_Log.Error(string.Empty, m_Exception);
		    }

		    base.HandleError();
		}

        public void InitializeLogging(Logger logger)
        {
            m_Log = logger;
        }

        private void Log(string message, Exception ex = null)
        {
            // Messages are written only when the logger's Error and Info members are set; an
            // exception goes to Error, otherwise to Debug.
            if (m_Log.Error != null && m_Log.Info != null)
            {
                if (ex != null)
                {
                    m_Log.Error(message, ex);
                }
                else
                {
                    m_Log.Debug(message, ex);
                }
            }
        }
    }
}
