/*
 * Reads a JSON list of SVG pattern definitions once, from the constructor, and resolves names
 * against it. Each Defs holds one Pattern whose Attributes and child Tags mirror SVG attributes
 * and elements. PatternByName matches on the pattern's "id" attribute and wraps the chosen Defs in
 * an SVGPattern, which writes it out.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RallaRen.DocumentConversion.HtmlOutput.Objects.SVG
{
    public class PptxPredefinedPatternLibrary : Objects.IPatternLibrary
    {
        public List<Defs> DefsList { get; set; } = new List<Defs>();

        public PptxPredefinedPatternLibrary()
        {
            Load();
        }

        public SVGPattern PatternByName(string name)
        {
            // Lookup order is an exact id match, then an id containing the name regardless of
            // case, then the entry whose id is "default"; e.g. name "horz" against ids "Horz2" and
            // "default" finds no exact match and picks "Horz2".
            var defs =
                DefsList.FirstOrDefault(
                    x =>
                        x.Pattern.Attributes.Any(a => a.Name == "id" && a.Value == name)) ??
                DefsList.FirstOrDefault(
                    x =>
                        x.Pattern.Attributes.Any(
                            a =>
                                a.Name == "id" &&
                                a.Value.IndexOf(name, StringComparison.CurrentCultureIgnoreCase) != -1));
            if (defs == null)
            {
                defs = DefsList.FirstOrDefault(
                    x =>
                        x.Pattern.Attributes.Any(a => a.Name == "id" && a.Value == "default"));
            }

            // An SVGPattern is returned even when nothing matched, not even "default"; its Defs is
            // then null and SVGPattern.Write writes nothing.
            return new SVGPattern()
            {
                Defs = defs
            };
        }

        private void Load()
        {
            var assemblyPath = "PptxSvgPatterns/PptxSvgPatterns.json";
            // A missing file or bad JSON is swallowed before DefsList is assigned, so the list
            // stays empty from its initializer.
            try
            {
                // The file is looked for beside the base directory first, then under a bin
                // subfolder.
                var fullPath = AppDomain.CurrentDomain.BaseDirectory + "/" + assemblyPath;
                if (!File.Exists(fullPath))
                {
                    fullPath = AppDomain.CurrentDomain.BaseDirectory + "/bin/" + assemblyPath;
                }
                var rulesJson = File.ReadAllText(fullPath);
                DefsList = JsonConvert.DeserializeObject<List<Defs>>(rulesJson);
            }
            catch (Exception) { }
        }
    }

    public class Defs
    {
        public Pattern Pattern { get; set; }
    }

    public class Pattern
    {
        public List<Attribute> Attributes { get; set; }
        public List<Tag> Tags { get; set; }
    }

    public class Tag
    {
        public string Name { get; set; }
        public List<Attribute> Attributes { get; set; }
    }

    public class Attribute
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
