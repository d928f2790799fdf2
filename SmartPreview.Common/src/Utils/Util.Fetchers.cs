using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;

namespace SmartPreview.Common.Utils
{
    /// <summary>
    /// The parts of Util that use the fetcher contract (NameValuePair, Fetcher).
    /// </summary>
    public static partial class Util
    {
        /// <summary>
        /// The entries of a "key:value;key:value" string; an entry without ':' is skipped.
        /// </summary>
        public static List<NameValuePair<string, object>> GetParameters(string parameters)
        {
            var result = new List<NameValuePair<string, object>>();
            foreach (var entry in SplitUnescaped(parameters ?? string.Empty, ';'))
            {
                var pair = SplitUnescaped(entry, ':');
                if (pair.Count > 1)
                {
                    result.Add(new NameValuePair<string, object>(Unescape(pair[0]).Trim(), Unescape(string.Join(":", pair.Skip(1))).Trim()));
                }
            }
            return result;
        }

        /// <summary>
        /// The value of the first entry of the key (any case), or null.
        /// </summary>
        public static string GetSpecificParameter(List<NameValuePair<string, object>> parameters, string key)
        {
            return parameters.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value?.ToString();
        }

        /// <summary>
        /// An instance of the fetcher class, made with the given parameter string; null when the
        /// assembly has no such class.
        /// </summary>
        public static Fetcher TryLoadAssemblyAndCreateObject(string assembly, string className, string settings)
        {
            var type = Assembly.Load(assembly).GetType(className);
            return type == null ? null : (Fetcher)Activator.CreateInstance(type, GetParameters(settings));
        }
    }
}
