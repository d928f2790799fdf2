/*
 * Converts service responses between bytes, streams and Base64 text, and picks the MIME type for a
 * served resource. The CSS resource key yields text/css. Other content is typed as an image by
 * matching its leading bytes, written as upper-case hex, against M_TYPES, falling back to png.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SmartPreviewAppWeb.Utilities
{
    public class ResponseUtils
    {
        private static Dictionary<string, string> M_TYPES = new Dictionary<string, string>
        {
            {"89504E470D0A1A0A", "png"},
            {"FFD8FFE0", "jpeg"},
            {"49492A", "tiff"}
        };

        private static string CSS_RESOURCE_KEY = "pageCSS.css";
        private static string ResourceDelimiter = "@_pc!res_~";


        public static string AsBase64String(byte[] response)
        {
            return Convert.ToBase64String(response);
        }

        public static byte[] AsBytes(string base64string)
        {
            return Convert.FromBase64String(base64string);
        }

        public static string AsBase64String(Stream input)
        {
            return AsBase64String(AsBytes(input));
        }

        public static string GetResourceMimeType(byte[] responseBytes, string resourceKey = "")
        {
            if (resourceKey == CSS_RESOURCE_KEY) return "text/css";

            var type = "image/";

            // An empty body is reported as image/png without reading any bytes.
            if (!responseBytes.Any()) return type + "png";

            var headerStringBuilder = new System.Text.StringBuilder();

            // The first eight bytes become a 16-character hex string. A signature matches when
            // that string starts with its key, so a shorter key compares only its own length.
            for (int i = 0; i < 8; i++)
                headerStringBuilder.Append(responseBytes[i].ToString("X2"));

            var headerCode = headerStringBuilder.ToString();

            var mType = M_TYPES.Where(entry => headerCode.StartsWith(entry.Key))
                .Select(e => e.Value)
                .FirstOrDefault();

            return string.IsNullOrEmpty(mType) ? type + "png" : type + mType;
        }

        /// <summary>
        /// Copies from the stream's current position to its end in 16 KB chunks; the stream is not
        /// rewound or closed.
        /// </summary>
        public static byte[] AsBytes(Stream input)
        {
            byte[] buffer = new byte[16*1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Returns the text before the first ResourceDelimiter, so "img/a.png@_pc!res_~2" gives
        /// "img/a.png". A key without the delimiter comes back whole.
        /// </summary>
        public static string GetPathFromResourceKey(string resourceKey)
        {
            return resourceKey.Split(new[] { ResourceDelimiter }, StringSplitOptions.None).FirstOrDefault();
        }
    }
}
