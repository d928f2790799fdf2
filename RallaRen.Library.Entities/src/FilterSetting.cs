namespace RallaRen.Library.Entities
{
    /// <summary>
    /// A document property filter: documents whose property SettingName has one of Values are
    /// excluded (Exclude) or are the only ones kept.
    /// </summary>
    public class FilterSetting : BaseEntity
    {
        public bool Exclude { get; set; }
        public string SettingName { get; set; }
        public string[] Values { get; set; }
    }
}
