using System;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace RallaRen.Longitude.WebParts.Models
{
    /// <summary>
    /// Enum for thumbnailAPI mode
    /// </summary>
    public enum ThumbnailAPIFetchModes
    {
        /// <summary>
        /// The OptionName text is the key the client script uses, not the enum member name.
        /// </summary>
        [OptionName("RallaRen.ThumbnailAPI.Modes.Prefetch")]
        Prefetch,
        [OptionName("RallaRen.ThumbnailAPI.Modes.OnRequest")]
        OnRequest,
        [OptionName("RallaRen.ThumbnailAPI.Modes.None")]
        None
    }

    /// <summary>
    /// available options for the thumbnail, includes major options only
    /// </summary>
    public enum ThumbnailAPIOptions
    {
        [OptionName("jQueryNamespace")]
        jQueryNamespace,
        [OptionName("ServiceUri")]
        ServiceUri,
        [OptionName("ResourcePath")]
        ResourcePath,
        [OptionName("Actions")]
        Actions
    }
}
