/*
 * Access checker used when the setup mode is neither Sharepoint nor SmartHub. It grants every
 * requested path, reports every token as valid and every user as admin, and supplies no metadata.
 */
using System.Collections.Generic;
using System.Web;
using SmartPreview.Common;
using SmartPreview.Common.Utils;

namespace SmartPreviewAppWeb.Authorization
{
    public class PublicAccessChecker : IAccessChecker,IMetadataProvider
    {
        public IEnumerable<string> CheckUserAccess(string[] documentPaths)
        {
            var returnValue = new List<string>();
            foreach (var documentPath in documentPaths)
            {
                // Each path is returned after Util.TryDecodePath, so callers may get a decoded
                // form rather than the input.
                returnValue.Add(Util.TryDecodePath(documentPath));
            }
            return returnValue;
        }

        public Dictionary<string, Dictionary<string, object>> GetMetadataBatch(string[] documentPaths, string[] requestedProperties)
        {
            var returnValue =
                new Dictionary<string, Dictionary<string, object>>();
            // Duplicate paths collapse into one key holding an empty dictionary.
            foreach (var path in documentPaths) returnValue[path] = new Dictionary<string, object>();
            return returnValue;
        }

        public bool IsAdmin(string accessToken)
        {
            return true;
        }

        public bool IsTokenValid(string accessToken)
        {
            return true;
        }


    }
}
