// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll): setup paths (the hive,
// SP_HIVE or ./hive), resource strings and access denial of SPUtility.
using System;
using System.IO;

namespace Microsoft.SharePoint.Utilities
{
    public static partial class SPUtility
    {
        /// <summary>The hive root: SP_HIVE if set, else "hive" beside the running program.</summary>
        public static string HiveRoot => Environment.GetEnvironmentVariable("SP_HIVE") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hive");

        public static string GetGenericSetupPath(string strSubDir) => Path.Combine(HiveRoot, strSubDir ?? string.Empty);

        public static string GetVersionedGenericSetupPath(string strSubDir, int compatibilityLevel) => GetGenericSetupPath(strSubDir);

        /// <summary>"$Resources:file,key" gives the key's text; there are no resource files here, so the key itself (any other text as is).</summary>
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            if (source == null || !source.StartsWith("$Resources:", StringComparison.Ordinal))
                return source;
            string key = source.Substring("$Resources:".Length);
            return key.Substring(key.IndexOf(',') + 1);
        }

        public static void HandleAccessDenied(Exception ex) => throw new UnauthorizedAccessException(ex.Message, ex);
    }
}
