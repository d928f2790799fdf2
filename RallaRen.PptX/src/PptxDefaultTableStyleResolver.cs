/*
 * Resolves a table style id to a built-in default table style, using two embedded resources that
 * are loaded once into a single shared instance. One is an XML file of base table styles; the
 * other is a text file that maps style names to an id, a parent id and a description. A derived
 * style is produced by copying its parent's tblStyle element and rewriting the colour values named
 * in the description. The resulting XML is then wrapped in a TableStyleEntry.
 */
using DocumentFormat.OpenXml.Drawing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace RallaRen
{
   
    internal class DefaultTableStyleMapping
    {
        internal DefaultTableStyleMapping(string guid, string parent) : this(guid, parent, string.Empty)
        {
        }

        internal DefaultTableStyleMapping(string guid, string parent, string description)
        {
            // All three parts are trimmed of spaces, tabs and newlines, since they come from split
            // text-file columns.
            char[] charsToTrim = { ' ', '\t', '\n' };
            this.GUID = guid.Trim(charsToTrim);
            this.ParentGUID = parent.Trim(charsToTrim);
            this.ActionDescription = description.Trim(charsToTrim);
        }

        internal string GUID { get; private set; }

        internal string ParentGUID { get; private set; }

        internal string ActionDescription { get; private set; }
    }

    internal sealed class PptxDefaultTableStyleResolver
    {
        const string DefaultTableStylesFilePath = 
            @"PptXConvert.Resources.DefaultTableStyles.xml";

        const string DefaultTableStylesFileMappings = 
            @"PptXConvert.Resources.DefaultTableStylesMappings.txt";

        private static readonly PptxDefaultTableStyleResolver m_styleReslover;

        private readonly Dictionary<string, DefaultTableStyleMapping> m_derivedStylesMappings =
            new Dictionary<string, DefaultTableStyleMapping>();
        private readonly Dictionary<string, DefaultTableStyleMapping> m_baseStylesMappings =
            new Dictionary<string, DefaultTableStyleMapping>();

        private XElement m_baseXml;

        /// <summary>
        /// The static constructor builds the instance on first use of the type and loads both
        /// resources there. A failure at that point surfaces as a type-initialisation error on
        /// every later access.
        /// </summary>
        static PptxDefaultTableStyleResolver()
        {
            m_styleReslover = new PptxDefaultTableStyleResolver();
        }

        private PptxDefaultTableStyleResolver()
        {
            this.InitDefaultTableStylesXml();
            this.InitDefaultTableStylesMapping();
        }

        private void InitDefaultTableStylesMapping()
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(DefaultTableStylesFileMappings))
            {
                using (var reader = new StreamReader(stream))
                {
                    while (!reader.EndOfStream)
                    {
                        string row = reader.ReadLine();
                        // Empty lines are skipped silently, while non-empty rows with any other
                        // column count are only logged.
                        if (!string.IsNullOrEmpty(row))
                        {
                            DefaultTableStyleMapping mapping;
                            // Each row reads name|id|parent id|description, and exactly four
                            // columns are required. A name starting with * is a base style, stored
                            // without the star; any other name is a derived style. A repeated name
                            // makes Dictionary.Add throw.
                            string[] rowParts = row.Split('|');
                            if (rowParts.Length == 4)
                            {
                                mapping = new DefaultTableStyleMapping(rowParts[1], rowParts[2], rowParts[3]);
                                string key = rowParts[0];
                                if ( rowParts[0].StartsWith("*") )
                                {
                                    key = rowParts[0].Substring(1);
                                    this.m_baseStylesMappings.Add(key, mapping);
                                }
                                else
                                {
                                    this.m_derivedStylesMappings.Add(key, mapping);
                                }
                            }
                            else
                            {
                                Logger.Debug($"The {row} in the file is malformed. It has less info than needed: ");
                            }
                        }
                    }
                }
            }
        }

        private void InitDefaultTableStylesXml()
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(DefaultTableStylesFilePath))
            {
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    this.m_baseXml = XElement.Load(reader);
                }
            }
        }

        internal static PptxDefaultTableStyleResolver Instance
        {
            get
            {
                return m_styleReslover;
            }
        }

        internal TableStyleEntry GetDefaultStyle(string styleId)
        {
            XNamespace a = XNamespace.Get("http://schemas.openxmlformats.org/drawingml/2006/main");
            // Lookup compares the mapping's id value, not its key, and scans only derived
            // mappings. An unknown id falls back to the named derived style. If that name is also
            // absent, FirstOrDefault yields a default pair and the method returns null.
            var mapping = this.m_derivedStylesMappings.FirstOrDefault(p => p.Value.GUID == styleId);
            if (mapping.Key == null)
            {
                mapping = this.m_derivedStylesMappings.FirstOrDefault(p => p.Key == "Light Style 3 – Accent 3");
            }
            
            if (!mapping.Equals(default(KeyValuePair<string, DefaultTableStyleMapping>)))
            {
                DefaultTableStyleMapping derivedMapping = mapping.Value;
                XElement xElement = (from p in this.m_baseXml.Descendants(a + "tblStyle")
                                     where (string)p.Attribute("styleId") == mapping.Value.ParentGUID
                                     select p).FirstOrDefault();

                if (xElement == null)
                {
                    return null;
                }
                // The matched parent is copied so that the colour rewrite below does not change
                // the shared base XML used by later calls.
                xElement = new XElement(xElement);
                string derivedParentRelation = derivedMapping.ActionDescription;
                if (!string.IsNullOrEmpty(derivedParentRelation) && derivedParentRelation.Contains(" replaced with "))
                {
                    // A description such as "accent1 replaced with accent2" splits into the value
                    // to find and its replacement, and every descendant whose val attribute is
                    // exactly accent1 is rewritten to accent2. A description without the phrase,
                    // or one that does not split into two parts, returns null even though the
                    // parent was found.
                    string[] colorSchemeParts = derivedParentRelation.Split(new string[] { " replaced with " }, StringSplitOptions.RemoveEmptyEntries);
                    if (colorSchemeParts.Length == 2)
                    {
                        string colorSchemeReplacement = colorSchemeParts[1];
                        string colorSchemeToBeReplaced = colorSchemeParts[0];
                        var replacedRes = xElement.Descendants()
                            .Where(p => ReplaceColorScheme(colorSchemeReplacement, colorSchemeToBeReplaced, p)).ToList();

                        return new TableStyleEntry(xElement.ToString());
                    }
                }
            }
            return null;
        }

        private static bool ReplaceColorScheme(string colorSchemeReplacement, string colorSchemeToBeReplaced, XElement p)
        {
            if ((string)p.Attribute("val") == colorSchemeToBeReplaced)
            {
                p.SetAttributeValue("val", colorSchemeReplacement);
                return true;
            }
            return false;
        }
    }
}
