/*
 * Reads single claims from a JWT without a JSON parser or signature check. The payload segment is
 * turned from base64url into text, and the claim is found by a plain string search for its quoted
 * name.
 */
using System;
using System.Linq;

namespace SmartPreviewAppWeb.Authorization
{
    public class JWTUtils
    {
        public const string UPN_PROPERTY = "upn";
        public const string UNIQUENAME_PROPERTY = "unique_name";

        #region private Support Members

        private static string DecodeTokenToJSON(string input)
        {
            var json = input;
            if (input.Contains('.'))
            {
                var split = input.Split('.');
                // For a dotted token the second segment, the payload, is used; input without a dot
                // is decoded whole.
                json = split[split.Length > 1 ? 1 : 0];
            }

            var output = json;
            output = output.Replace('-', '+'); // 62nd char of encoding
            output = output.Replace('_', '/'); // 63rd char of encoding
            // Base64url drops padding. A length of 22 gives remainder 2 and gets "==", 23 gets
            // "=", and remainder 1 can't be valid base64.
            switch (output.Length % 4) // Pad with trailing '='s
            {
                case 0:
                    break; // No pad chars in this case
                case 2:
                    output += "==";
                    break; // Two pad chars
                case 3:
                    output += "=";
                    break; // One pad char
                default:
                    throw new FormatException("Illegal base64url string!");
            }

            var converted =
                Convert.FromBase64String(output); // Standard base64 decoder
            // The bytes are decoded as ASCII, so any byte above 127 becomes '?'.
            return System.Text.Encoding.ASCII.GetString(converted);
        }

        public static string GetPropertyFromToken(string token, string propertyName, string fallback = null)
        {
            var json = DecodeTokenToJSON(token);
            return GetPropertyFromJSON(json, propertyName, true, fallback);
        }

        public static string GetPropertyFromJSON(string json, string propertyName, bool appendQuotes, string fallback = null)
        {
            var propToLookFor = propertyName;
            if (appendQuotes)
                propToLookFor = $"\"{propToLookFor}\"";

            var indexOfProperty = json.IndexOf(propToLookFor, StringComparison.Ordinal);
            // Index 0 also counts as not found. JSON text begins with a brace, so a real property
            // can't start there.
            if (indexOfProperty <= 0)
            {
                if (fallback != null)
                    return fallback;

                throw new Exception($"Invalid JSON format - couldn't find property: {propertyName}");
            }

            var startingAtProperty = json.Substring(indexOfProperty);
            // The pair ends at the first comma after the name, or at the first closing brace when
            // no comma follows. For {"upn":"u1","x":1} this gives "upn":"u1" and the value u1. A
            // value containing a comma or colon is cut at that character.
            var iOfKeyValuePairDelimeter = startingAtProperty.IndexOf(",", StringComparison.Ordinal);
            if (iOfKeyValuePairDelimeter <= 0)
            {
                iOfKeyValuePairDelimeter = startingAtProperty.IndexOf("}", StringComparison.Ordinal);
                if (iOfKeyValuePairDelimeter <= 0)
                {
                    if (fallback != null)
                        return fallback;

                    throw new Exception($"Invalid JSON format - couldn't extract key value pair for property: {propertyName}");
                }
            }
            var keyValuePair = startingAtProperty.Substring(0, iOfKeyValuePairDelimeter);
            if (keyValuePair.Contains(':'))
                return keyValuePair.Split(':')[1].Trim('"');
            if (fallback != null)
                return fallback;

            throw new Exception($"Invalid JSON format - couldn't extract value for property: {propertyName}");
        }
        #endregion
    }
}
