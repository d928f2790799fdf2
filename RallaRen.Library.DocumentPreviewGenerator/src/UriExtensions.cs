using System;

namespace RallaRen.Library.DocumentPreviewGenerator
{
    internal static class UriExtensions
    {
        /// <summary>
        /// The last segment of the URI's path, still URL-encoded.
        /// </summary>
        public static string GetPageName(this Uri uri)
        {
            return uri.Segments[uri.Segments.Length - 1];
        }
    }
}
