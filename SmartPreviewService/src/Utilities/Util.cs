/*
 * Helpers for JSON property lists, in-memory streams and application paths. GetPropertyValue
 * builds on GetPropertyData to read one named property from a serialized list, while the other two
 * helpers stand alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace SmartPreviewService.Utilities
{
    public class Util
    {
        static readonly JavaScriptSerializer JavaScriptSerializer = new JavaScriptSerializer();
        
        public static List<RallaRen.DocumentPreview.WebServices.DTO.PropertyData> GetPropertyData(string documentData)
        {
            try
            {
                // Any deserialization error, including malformed JSON, is swallowed and reported
                // as a null list.
                return JavaScriptSerializer.Deserialize<List<RallaRen.DocumentPreview.WebServices.DTO.PropertyData>>(documentData); 
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Read propery from JSON data
        /// </summary>
        public static string GetPropertyValue(string documentData, string propertyName)
        {
            var properties = GetPropertyData(documentData);
            if (properties != null)
            {
                // Names are compared after lower-casing both sides, so "author" matches "Author".
                var firstOrDefault = properties.FirstOrDefault(s => s.Name.ToLower() == propertyName.ToLower());
                if (firstOrDefault != null)
                {
                    return Encoding.UTF8.GetString(firstOrDefault.RawValue);
                }
            }

            // Returned both when the JSON cannot be parsed and when no property has the requested
            // name.
            return string.Empty;
        }

        /// <summary>
        /// Converts the string to stream
        /// </summary>
        /// <param name="s">The string to convert.</param>
        /// <returns>The stream</returns>
        public static Stream GenerateStreamFromString(string s)
        {
            var stream = new MemoryStream();
            // The writer is left undisposed so the stream stays open; it is flushed and rewound so
            // that readers start from the first byte.
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        public static string BuildAppDataPath(string relative)
        {
            string retVal;

            if (HttpContext.Current != null)
            {
                // Within a request, the path is resolved relative to the application root through
                // MapPath.
                retVal = HttpContext.Current.Server.MapPath("~/" + relative);
            }
            else
            {
                try
                {
                    retVal = Path.Combine(HttpRuntime.AppDomainAppPath, relative);
                }
                catch
                {
                    // If the application path cannot be read, the relative path is returned
                    // unchanged.
                    retVal = relative;
                }
            }

            return retVal;
        }
    }
}
