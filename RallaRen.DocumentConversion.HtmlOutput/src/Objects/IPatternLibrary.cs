/*
 * Lookup contract returning an SVGPattern for a given pattern name.
 */
using RallaRen.DocumentConversion.HtmlOutput.Objects.SVG;

namespace RallaRen.DocumentConversion.HtmlOutput.Objects
{
    public interface IPatternLibrary
    {
        SVGPattern PatternByName(string patternName);
    }
}
