namespace RallaRen.Longitude.WebParts.Models
{
    /// <summary>
    /// Thumbnail script call with the fetch mode placed before the options, as in
    /// "RallaRen.ThumbnailAPI(mode,{...});".
    /// </summary>
    public class ThumbnailAPIModel : APIModel
    {
        const string API_NAME = "RallaRen.ThumbnailAPI";
        public ThumbnailAPIFetchModes Mode { get; set; }
        public override string APIName { get { return API_NAME; } }

        protected override string APIConstructorFormat { get { return "{0}({1},{2});"; } }

        protected override string GetConstructor(string options)
        {
            // The mode text is inserted without quotes, so OptionName values must already be valid
            // script; a mode without the attribute leaves that argument empty.
            return string.Format(this.APIConstructorFormat, this.APIName, OptionNameAttribute.Get(Mode), options);
        }

    }
}
