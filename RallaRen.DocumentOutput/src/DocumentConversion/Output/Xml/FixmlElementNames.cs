/*
 * String constants naming the clip-path, text-path and path elements.
 */
namespace RallaRen.DocumentConversion.Output.Xml
{
    public static class FixmlElementNames
    {
        public const string ClipPath = "clip-path";
        public const string TextPath = "text-path";
        public const string Path = "path";
    }
}
