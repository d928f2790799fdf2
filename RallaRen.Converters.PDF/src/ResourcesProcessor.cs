using System.Collections.Generic;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.PreviewGeneration.Common;

namespace RallaRen
{
    /// <summary>
    /// Registers the document's fonts as font resources of the output before the pages run: one
    /// "font-resource" per font dictionary, plus the default font, named by the font family that
    /// shows it. fontInfo receives, for each family, the ids of the PDF fonts shown in it.
    /// </summary>
    internal class ResourcesProcessor
    {
        private readonly PDFDocument m_doc;
        private readonly IFontResolver m_fontResolver;

        public ResourcesProcessor(PDFDocument doc, IFontResolver fontResolver)
        {
            m_doc = doc;
            m_fontResolver = fontResolver;
        }

        public void Process(Document output, ResourcesHandler resourcesHandler, Dictionary<string, List<string>> fontInfo)
        {
            AddFont(output, resourcesHandler, fontInfo, PDFFont.DefaultFont.Name, PDFFont.DefaultFont.Name);

            foreach (KeyValuePair<string, PDFObject> font in m_doc.FontMap.Fonts)
            {
                DictionaryObject fontDict = m_doc.ResolvePdfObject<DictionaryObject>(font.Value);
                NameObject baseFont = fontDict == null ? null : m_doc.ResolvePdfObject<NameObject>(fontDict.GetValue("BaseFont"));
                AddFont(output, resourcesHandler, fontInfo, font.Key, baseFont == null ? PDFFont.DefaultFont.Name : baseFont.Val);
            }
        }

        /// <summary>
        /// A BaseFont such as "ABCDEF+Helvetica-BoldOblique" gives family Arial, bold and italic:
        /// the subset tag is dropped, the style follows the '-' or ',', and the standard 14 font
        /// names map to the usual installed families (9.6.2.2).
        /// </summary>
        private void AddFont(Document output, ResourcesHandler resourcesHandler, Dictionary<string, List<string>> fontInfo, string fontId, string baseFont)
        {
            string name = baseFont.Contains("+") ? baseFont.Substring(baseFont.IndexOf('+') + 1) : baseFont;
            int styleStart = name.IndexOfAny(new[] { '-', ',' });
            string style = styleStart < 0 ? string.Empty : name.Substring(styleStart + 1).ToLowerInvariant();
            string family = styleStart < 0 ? name : name.Substring(0, styleStart);
            family = MapStandardFamily(family);
            if (m_fontResolver != null && !m_fontResolver.IsFontInstalled(family))
            {
                family = PDFFont.DefaultFont.Name;
            }
            bool bold = style.Contains("bold") || name.ToLowerInvariant().Contains("bold");
            bool italic = style.Contains("italic") || style.Contains("oblique");

            int id = resourcesHandler.GetOrCreateResourceKey(fontId);
            output.AddNewResource(id.ToString(), ResourceType.FontReference, "font-resource", new Dictionary<string, string>
            {
                { "key", id.ToString() },
                { "font-family", family },
                { "font-weight", bold ? "bold" : "normal" },
                { "font-style", italic ? "italic" : "normal" },
                { "original-name", baseFont }
            });

            List<string> ids;
            if (!fontInfo.TryGetValue(family, out ids))
            {
                fontInfo[family] = ids = new List<string>();
            }
            ids.Add(fontId);
        }

        private static string MapStandardFamily(string family)
        {
            switch (family)
            {
                case "Helvetica": case "ArialMT": return "Arial";
                case "Times": case "Times-Roman": case "TimesNewRomanPSMT": case "TimesNewRoman": return "Times New Roman";
                case "Courier": case "CourierNewPSMT": case "CourierNew": return "Courier New";
                case "Symbol": return "Symbol";
                case "ZapfDingbats": return "Wingdings";
                default: return family;
            }
        }
    }
}
