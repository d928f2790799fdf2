/*
 * Abstract base that holds a workbook's resource tables: shared strings, borders, cell styles,
 * cell formats, fonts, fills, number formats, colors and theme colors. Subclasses fill these
 * tables through the three ExtractResources overloads and supply a SchemeColorHandler. Separately,
 * font keys gathered through AddFont and the hyperlink values in HyperlinkResources are written
 * out by the two Write methods through ResourcesUtil. Every list getter returns the field itself,
 * so callers read and change the same instance.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Drawing;
using a = global::DocumentFormat.OpenXml.Drawing;
using s = global::DocumentFormat.OpenXml.Spreadsheet;
using System.Linq;

namespace RallaRen
{
    /// <summary>
    /// Despite the interface-style name, this is an abstract class, so subclasses inherit the
    /// collections and the write methods below.
    /// </summary>
    public abstract class IWorkbookResources
    {
        /// <summary>
        /// A list keeps fonts in first-added order, at the cost of a linear search in AddFont.
        /// </summary>
        private List<string> m_fontKeys = new List<string>();
        /// <summary>
        /// WriteHyperlinkResources writes only the values of this map, so two keys with equal
        /// values produce two identical entries.
        /// </summary>
        private Dictionary<string, string> m_hyperlinkResources = new Dictionary<string, string>();

        /// <summary>
        /// Only this field's property reads or writes it, so keeping it in step with
        /// HyperlinkResources is left to callers.
        /// </summary>
        private Dictionary<string, string> m_reversehyperlinkResources = new Dictionary<string, string>();

        /// <summary>
        /// The setter swaps in a new dictionary, so a reference obtained earlier from the getter
        /// stops seeing later changes.
        /// </summary>
        public Dictionary<string, string> DefinedNames
        {
            get { return m_definedNames; }
            set { m_definedNames = value; }
        }
        /// <summary>
        /// Replacing the dictionary here also changes what WriteHyperlinkResources writes, because
        /// that method reads the field at call time.
        /// </summary>
        public Dictionary<string, string> HyperlinkResources
        {
            get { return m_hyperlinkResources; }
            set { m_hyperlinkResources = value; }
        }

        public Dictionary<string, string> ReverseHyperlinkResources
        {
            get { return m_reversehyperlinkResources; }
            set { m_reversehyperlinkResources = value; }
        }

        private Dictionary<string, string> m_definedNames = new Dictionary<string, string>();

        protected List<SharedStringItem> m_sharedString = new List<SharedStringItem>();

        protected List<Border> m_borderList = new List<Border>();

        protected List<CellStyle> m_cellStyleList = new List<CellStyle>();

        protected List<CellFormat> m_cellFormatStyleList = new List<CellFormat>();
        protected List<CellFormat> m_cellFormatList = new List<CellFormat>();

        protected List<Font> m_fontList = new List<Font>();

        protected List<s.Fill> m_fillList = new List<s.Fill>();

        protected List<NumberingFormat> m_numberFormatList = new List<NumberingFormat>();

        protected List<Color> m_colorList = new List<Color>();

        protected List<Color2Type> m_themeColorList = new List<Color2Type>();

        public List<CellStyle> CellStyleList
        {
            get
            {
                return m_cellStyleList;
            }
        }

        public List<Border> BorderList
        {
            get
            {
                return m_borderList;
            }
        }

        public List<s.Fill> FillList
        {
            get
            {
                return m_fillList;
            }
        }

        public List<Font> FontList
        {
            get
            {
                return m_fontList;
            }
        }

        public List<CellFormat> CellFormatList
        {
            get
            {
                return m_cellFormatList;
            }
        }

        /// <summary>
        /// Each overload fills the protected lists from one package part: shared strings,
        /// stylesheet or theme.
        /// </summary>
        protected abstract void ExtractResources(SharedStringTablePart sharedStringTablePart);
        protected abstract void ExtractResources(Stylesheet stylesheet);
        protected abstract void ExtractResources(ThemePart themePart);
        public List<SharedStringItem> SharedString
        {
            get
            {
                return m_sharedString;
            }
        }

        public List<NumberingFormat> NumberFormatList
        {
            get
            {
                return m_numberFormatList;
            }
        }

        public List<Color2Type> ThemeColorList
        {
            get
            {
                return m_themeColorList;
            }
        }

        /// <summary>
        /// Subclasses must provide this handler; the base class never creates one.
        /// </summary>
        public abstract ISchemeColorHandler SchemeColorHandler
        {
            get;
        }

        /// <summary>
        /// Duplicate keys are ignored so each font resource is written once.
        /// </summary>
        public void AddFont(string key)
        {
            // Contains scans the whole list, so adding n distinct keys costs O(n²) comparisons.
            // For example, adding "Arial" twice leaves a single entry.
            if (!m_fontKeys.Contains(key))
            {
                m_fontKeys.Add(key);
            }
        }

        public void WriteFontResources (XmlWriter xmlWriter)
        {
            // Fonts are written in first-added order, once per distinct key.
            foreach (string fontKey in m_fontKeys)
            {
                RallaRen.LayoutEngine.ResourcesUtil.WriteFontReasourceFromKey(fontKey, xmlWriter);
            }
        }

        public void WriteHyperlinkResources(XmlWriter xmlWriter)
        {
            // Values are written in the dictionary's enumeration order; keys are not written.
            foreach (string resource in m_hyperlinkResources.Values)
            {
                // Each value is handed to the writer on its own, in whatever order the dictionary
                // enumerates.
                RallaRen.LayoutEngine.ResourcesUtil.WriteHyperlinkFromString(resource, xmlWriter);
            }

        }
    }

}
