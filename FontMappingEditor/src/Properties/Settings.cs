using System.Configuration;

namespace FontMappingEditor.Properties
{
    /// <summary>
    /// The editor's settings: the submit choice of the Alert dialog, and where a submitted mapping is mailed.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool checkBox
        {
            get { return (bool)this["checkBox"]; }
            set { this["checkBox"] = value; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("localhost")]
        public string SmtpHost => (string)this["SmtpHost"];

        [ApplicationScopedSetting, DefaultSettingValue("fontmapping@localhost")]
        public string MailFrom => (string)this["MailFrom"];

        [ApplicationScopedSetting, DefaultSettingValue("fontmapping@localhost")]
        public string MailTo => (string)this["MailTo"];
    }
}
