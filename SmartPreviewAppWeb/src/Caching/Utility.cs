/*
 * Builds cache keys from the calling method's name. Called from GetX, MakeKey(new[] {"a", "b"})
 * gives "GetX#a#b" and NoCache gives "GetX#@@__@@"; EscapeString doubles braces for format
 * strings.
 */
using System;
using System.Runtime.CompilerServices;

namespace SmartPreviewAppWeb.Caching
{
    public class Utility
    {
          public static string NoCache([CallerMemberName] string methodName = null)
        {
            return (methodName != null) ? methodName + "#@@__@@" : "@@__@@";
        }
        public static string MakeKey(string[] options, [CallerMemberName] string methodName = null)
        {
            return (methodName != null) ? methodName + "#" + string.Join("#", options) : string.Join("#", options);
        }
        public static string EscapeString(string message)
        {
            return message.Replace("{", "{{").Replace("}", "}}");
        }
    }
}
