using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;
using RallaRen.PreviewGeneration.Common;
using System.Text;

namespace RallaRen.DocumentConversion
{
    [SuppressMessage("Microsoft.Usage", "CA2105: Array fields should not be read only", Justification = "<Pending>")]
    [SuppressMessage("Microsoft.Usage", "CA2211: Non-constant fields should not be visible", Justification = "<Pending>")]
    [SuppressMessage("Microsoft.Performance", "CA1823: Avoid unused private fields", Justification = "<Pending>")]
    [SuppressMessage("Microsoft.Design", "CA1020: Avoid namespaces with few types", Justification = "<Pending>")]
    [SuppressMessage("Microsoft.Performance", "CA1819: Properties should not return arrays", Justification = "<Pending>")]

    #region Configuration

    [Serializable()]
    [GeneratedCode("xsd", "4.8.3928.0")]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class Configuration
    {

        public GlobalSettings GlobalSettings { get; set; }

        [XmlElement("PerFormatSettings")]
        public PerFormatSettings[] PerFormatSettings { get; set; }

        public ISettings Get(InputFormat inputFormat)
        {
            if (InputFormatProvider.IsIndefinite(inputFormat))
                return GlobalSettings;

            if (InputFormatProvider.IsConvertible(inputFormat))
            {
                var specificSettings = (PerFormatSettings ?? new PerFormatSettings[0])
                    .FirstOrDefault(pfs => pfs.Type == inputFormat);
                if (specificSettings == null)
                    return GlobalSettings;

                return specificSettings;
            }

            return GlobalSettings;
        }

    }

    [Serializable()]
    [GeneratedCode("xsd", "4.8.3928.0")]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class GlobalSettings : ISettings
    {

        public bool DoOCR { get; set; } = false;

        public bool CheckDPI { get; set; } = false;

        public ImageDownsamplingMode ImageDownSamplingMode { get; set; } = ImageDownsamplingMode.Balanced;

        System.Drawing.Drawing2D.InterpolationMode ISettings.InterpolationMode
        {
            get { return ImageInterpolationMode.ToModelType(); }
            set { ImageInterpolationMode = value.ToConfigurationType(); }
        }

        public InterpolationMode ImageInterpolationMode { get; set; } = InterpolationMode.Default;

        public PageCompressionStrategy PageCompressionStrategy { get; set; } = PageCompressionStrategy.Balanced;

        public bool SaveFailed { get; set; } = false;

        public bool AbortOnOcrFailure { get; set; } = false;

        public int PageCompressionThreshold { get; set; } = 10240;

        public int ImageDownSamplingThreshold { get; set; } = 409600;

        [XmlElement(IsNullable = true)]
        public string ArchiveStylesheet { get; set; }

        public bool TabsSuppressLineBreaks { get; set; } = false;

        public SmartArtFallback SmartArtFallback { get; set; } = SmartArtFallback.Auto;

        public string DateTimeFormat { get; set; } = "MMMM dd, yyyy hh:mm UTC";

        public string DateTimeOffset { get; set; } = "UTC";

        public int MaxDegreeOfParallelism { get; set; } = -1;

        [XmlElement(IsNullable = true)]
        public int? TesseractOcrEngineMode { get; set; }

        [XmlElement(IsNullable = true)]
        public int? TesseractPageSegmentationMode { get; set; }

        public string TesseractConfigurationFilePath { get; set; }

        [XmlElement("ConverterListener")]
        public ConverterListener[] ConverterListener { get; set; }

        public IReadOnlyList<ConverterListener> ConverterListeners => ConverterListener ?? (ConverterListener = new ConverterListener[0]);
    }

    [Serializable()]
    [GeneratedCode("xsd", "4.8.3928.0")]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class ConverterListener
    {
        [XmlAttribute]
        public string Assembly { get; set; }
    }

    [Serializable()]
    [GeneratedCode("xsd", "4.8.3928.0")]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class PerFormatSettings : ISettings
    {
        [XmlElement(IsNullable = true)]
        public bool? DoOCR { get; set; }

        [XmlElement(IsNullable = true)]
        public ImageDownsamplingMode? ImageDownSamplingMode { get; set; }

        [XmlElement(IsNullable = true)]
        public InterpolationMode? ImageInterpolationMode { get; set; }

        [XmlElement(IsNullable = true)]
        public PageCompressionStrategy? PageCompressionStrategy { get; set; }

        [XmlElement(IsNullable = true)]
        public bool? SaveFailed { get; set; }

        [XmlElement(IsNullable = true)]
        public bool? AbortOnOcrFailure { get; set; }

        [XmlElement(IsNullable = true)]
        public int? PageCompressionThreshold { get; set; }

        [XmlElement(IsNullable = true)]
        public int? ImageDownSamplingThreshold { get; set; }

        [XmlElement(IsNullable = true)]
        public string ArchiveStylesheet { get; set; }

        [XmlElement(IsNullable = true)]
        public bool? TabsSuppressLineBreaks { get; set; }

        [XmlElement(IsNullable = true)]
        public SmartArtFallback? SmartArtFallback { get; set; }

        [XmlElement(IsNullable = true)]
        public string DateTimeFormat { get; set; }

        [XmlElement(IsNullable = true)]
        public string DateTimeOffset { get; set; }

        [XmlElement(IsNullable = true)]
        public int? MaxDegreeOfParallelism { get; set; }

        [XmlElement(IsNullable = true)]
        public int? TesseractOcrEngineMode { get; set; }

        [XmlElement(IsNullable = true)]
        public int? TesseractPageSegmentationMode { get; set; }

        public string TesseractConfigurationFilePath { get; set; }

        [XmlElement("ConverterListener")]
        public ConverterListener[] ConverterListener { get; set; }

        [XmlAttribute]
        public InputFormat Type { get; set; }

        bool ISettings.DoOCR { get => DoOCR ?? Settings.Default.Configuration.GlobalSettings.DoOCR; set => DoOCR = value; }

        string ISettings.DateTimeOffset
        {
            get
            {
                if (!string.IsNullOrEmpty(DateTimeOffset))
                    return DateTimeOffset;

                return Settings.Default.Configuration.GlobalSettings.DateTimeOffset;
            }
            set { DateTimeOffset = value; }
        }

        string ISettings.DateTimeFormat
        {
            get
            {
                if (!string.IsNullOrEmpty(DateTimeFormat))
                    return DateTimeFormat;

                return Settings.Default.Configuration.GlobalSettings.DateTimeFormat;
            }
            set { DateTimeFormat = value; }
        }

        ImageDownsamplingMode ISettings.ImageDownSamplingMode
        {
            get => ImageDownSamplingMode
                ?? Settings.Default.Configuration.GlobalSettings.ImageDownSamplingMode;
            set => ImageDownSamplingMode = value;
        }

        System.Drawing.Drawing2D.InterpolationMode ISettings.InterpolationMode
        {
            get { return ImageInterpolationMode?.ToModelType() ?? Settings.Default.Configuration.GlobalSettings.ImageInterpolationMode.ToModelType(); }
            set { ImageInterpolationMode = value.ToConfigurationType(); }
        }

        PageCompressionStrategy ISettings.PageCompressionStrategy
        {
            get => PageCompressionStrategy
                ?? Settings.Default.Configuration.GlobalSettings.PageCompressionStrategy;
            set => PageCompressionStrategy = value;
        }

        bool ISettings.SaveFailed { get => SaveFailed ?? Settings.Default.Configuration.GlobalSettings.SaveFailed; set => SaveFailed = value; }

        bool ISettings.AbortOnOcrFailure { get => AbortOnOcrFailure ?? Settings.Default.Configuration.GlobalSettings.AbortOnOcrFailure; set => AbortOnOcrFailure = value; }

        int ISettings.PageCompressionThreshold
        {
            get => PageCompressionThreshold
                ?? Settings.Default.Configuration.GlobalSettings.PageCompressionThreshold;
            set => PageCompressionThreshold = value;
        }

        int ISettings.ImageDownSamplingThreshold
        {
            get => ImageDownSamplingThreshold
                ?? Settings.Default.Configuration.GlobalSettings.ImageDownSamplingThreshold;
            set => ImageDownSamplingThreshold = value;
        }

        string ISettings.ArchiveStylesheet { get => ArchiveStylesheet ?? Settings.Default.Configuration.GlobalSettings.ArchiveStylesheet; set => ArchiveStylesheet = value; }

        bool ISettings.TabsSuppressLineBreaks
        {
            get => TabsSuppressLineBreaks
                ?? Settings.Default.Configuration.GlobalSettings.TabsSuppressLineBreaks;
            set => TabsSuppressLineBreaks = value;
        }

        SmartArtFallback ISettings.SmartArtFallback
        {
            get => SmartArtFallback
                ?? Settings.Default.Configuration.GlobalSettings.SmartArtFallback;
            set => SmartArtFallback = value;
        }

        int ISettings.MaxDegreeOfParallelism
        {
            get => MaxDegreeOfParallelism
                ?? Settings.Default.Configuration.GlobalSettings.MaxDegreeOfParallelism;
            set => MaxDegreeOfParallelism = value;
        }

        IReadOnlyList<ConverterListener> ISettings.ConverterListeners =>
            ((ISettings)Settings.Default.Configuration.GlobalSettings).ConverterListeners
                .Union(ConverterListener ?? new ConverterListener[0])
                .ToArray();
    }
    #endregion

    #region Font mapping

    [Serializable()]
    [GeneratedCode("xsd", "4.8.3928.0")]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class FontMapping
    {
        private Font[] fontField;

        private string defaultFontReplacementField;

        private float defaultSizeAdjustField;

        private float defaultScaleField;

        private readonly object _syncRoot = new object();

        [XmlElement("Font")]
        public Font[] Font
        {
            get
            {
                return this.fontField;
            }
            set
            {
                this.fontField = value;
            }
        }

        [XmlAttribute()]
        public string DefaultFontReplacement
        {
            get
            {
                return this.defaultFontReplacementField;
            }
            set
            {
                this.defaultFontReplacementField = value;
            }
        }

        [XmlAttribute()]
        public float DefaultSizeAdjust
        {
            get
            {
                return this.defaultSizeAdjustField;
            }
            set
            {
                this.defaultSizeAdjustField = value;
            }
        }

        [XmlAttribute()]
        public float DefaultScale
        {
            get
            {
                return this.defaultScaleField;
            }
            set
            {
                this.defaultScaleField = value;
            }
        }

        public void Clear()
        {
            if (fontField != null)
            {
                fontField = null;
                fontField = new Font[0];
            }
            m_FontCache = null;
        }

        private string RemovePlusSign(string input)
        {
            var plusPos = input.LastIndexOf('+');

            return plusPos != -1 ? input.Substring(plusPos + 1, input.Length - plusPos - 1) : input;
        }

        private Dictionary<string, Font> m_FontCache;

        public Font Find(string fontName, bool bold = false, bool italic = false)
        {
            Dictionary<string, Font> cache;
            lock (_syncRoot)
            {
                if (m_FontCache == null)
                    InitializeFontLookupCache();
                cache = m_FontCache;
            }

            var key = MakeLookupKey(fontName, bold, italic);

            Font result = null;
            cache.TryGetValue(key, out result);

            return result;
        }

        private string MakeLookupKey(string _fontName, bool bold, bool italic)
        {
            if (string.IsNullOrEmpty(_fontName))
                return _fontName;

            StringBuilder sb = new StringBuilder(_fontName);
            SanitizeFontKey(sb);
            if (bold || italic)
                sb.Append('-');
            if (bold)
                sb.Append("Bold");
            if (italic)
                sb.Append("Italic");

            return sb.ToString();
        }

        private void SanitizeFontKey(StringBuilder fontName)
        {
            StripPrefixes(fontName);
            StripSuffixes(fontName);
            fontName.Replace(" ", string.Empty);

            if (fontName.Length >= "Oblique".Length)
                fontName.Replace("Oblique", "Italic", fontName.Length - "Oblique".Length, "Oblique".Length);

            for (var i = 0; i != fontName.Length; ++i)
            {
                if (char.IsPunctuation(fontName[i]) && fontName[i] != '-')
                    fontName.Replace(fontName[i], '-');
            }
            var last = -1;
            while (last != fontName.Length)
            {
                last = fontName.Length;
                fontName.Replace("--", "-");
            }
            fontName.Replace("Bold-", "Bold");
        }

        /// <summary>
        /// Initializes the cache of font names that we use to map font names
        /// to fonts.  It also synthesizes the fonts that are missing, because
        /// documents may request bold and italic combinations that are not
        /// explicitly defined.
        /// </summary>
        private void InitializeFontLookupCache()
        {
            lock (_syncRoot)
            {
                if (m_FontCache != null)
                    return; // nothing to do.

                // start with the unmodified fonts
                m_FontCache = new Dictionary<string, Font>();

                foreach (var curFont in fontField)
                {
                    var fontKey = MakeLookupKey(curFont.Name, false, false);
                    if (!m_FontCache.ContainsKey(fontKey))
                        m_FontCache.Add(fontKey, curFont);
                }

                // now fill in the missing fonts
                foreach (var curFont in fontField)
                {
                    var derivedInfo = GetDerivedFontInfo(curFont.Name);
                    string baseName = derivedInfo.BaseName;

                    if (!derivedInfo.IsFixedBold && !derivedInfo.IsFixedItalic)
                        AddDerivedEntry(curFont, baseName, false, false);
                    if (!derivedInfo.IsFixedItalic)
                        AddDerivedEntry(curFont, baseName, true, false);
                    if (!derivedInfo.IsFixedBold)
                        AddDerivedEntry(curFont, baseName, false, true);
                    AddDerivedEntry(curFont, baseName, true, true);
                }
            }
        }

        /// <summary>
        /// Add a missing font to m_FontCache.
        /// </summary>
        /// <param name="referenceMapping">
        /// The original Font whose settings the derived entry copies.
        /// </param>
        /// <param name="baseName">
        /// The base name, without Italic or Bold (or italic or bold)
        /// </param>
        /// <param name="isBold">
        /// Whether this version should be bold.  If the base font is bold, this argument is
        /// redundant.
        /// </param>
        /// <param name="isItalic">
        /// Whether this version should be italic.  If the base font is italic, this argument is
        /// redundant.
        /// </param>
        private void AddDerivedEntry(Font referenceMapping, string baseName, bool isBold, bool isItalic)
        {
            string derivedName = MakeLookupKey(baseName, isBold, isItalic);

            if (m_FontCache.ContainsKey(derivedName))
                return;

            var newMapping = new Font
            {
                Name = derivedName,
                Replacement = referenceMapping.Replacement,
                Weight = GetFontWeight(isBold || IsBold(referenceMapping.Weight)),
                Style = GetFontStyle(isItalic || IsItalic(referenceMapping.Style)),
                SizeAdjust = referenceMapping.SizeAdjust,
                ScaleX = referenceMapping.ScaleX
            };
            m_FontCache.Add(derivedName, newMapping);
        }

        private bool IsBold(FontWeight fw)
        {
            return fw == FontWeight.bold;
        }

        private bool IsItalic(FontStyle fs)
        {
            return fs == FontStyle.italic;
        }

        private FontWeight GetFontWeight(bool isBold)
        {
            return isBold ? FontWeight.bold : FontWeight.auto;
        }

        private FontStyle GetFontStyle(bool isItalic)
        {
            return isItalic ? FontStyle.italic : FontStyle.auto;
        }

        #region Helper methods for derived name processing

        private void StripPrefixes(StringBuilder fontName)
        {
            if (fontName.Length < 2)
                return;

            var plus = -1;
            for (int i = 0; i != fontName.Length; ++i)
            {
                if (fontName[i] == '+')
                    plus = i;
            }
            if (plus != -1)
                fontName.Remove(0, plus + 1);
        }

        private void StripSuffixes(StringBuilder fontName)
        {
            if (fontName.Length < 2)
                return;

            foreach (var suffix in FontNameTokens.TypographySuffixes)
                if (fontName.Length >= suffix.Length)
                    fontName.Replace(suffix, string.Empty, fontName.Length - suffix.Length, suffix.Length);
        }

        private DerivedFontInfo GetDerivedFontInfo(string fontName)
        {
            StringBuilder sb = new StringBuilder(fontName);
            SanitizeFontKey(sb);
            fontName = sb.ToString();

            bool isBold = false;
            bool isItalic = false;

            if (fontName.EndsWith("Italic"))
            {
                isItalic = true;
                fontName = fontName.Substring(0, fontName.Length - "Italic".Length);
            }
            if (fontName.EndsWith("Bold"))
            {
                isBold = true;
                fontName = fontName.Substring(0, fontName.Length - "Bold".Length);
            }

            // kill trailing punctuation
            if (fontName.Length > 0 && char.IsPunctuation(fontName[fontName.Length - 1]))
                fontName = fontName.Substring(0, fontName.Length - 1);

            return new DerivedFontInfo(fontName, isBold, isItalic);
        }
        #endregion
    }

    [Serializable()]
    [GeneratedCode("xsd", "4.8.3928.0")]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class Font
    {
        private string nameField;

        private string replacementField;

        private FontWeight weightField;

        private FontStyle styleField;

        private float sizeAdjustField;

        private float scaleXField;

        [XmlAttribute()]
        public string Name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        [XmlAttribute()]
        public string Replacement
        {
            get
            {
                return this.replacementField;
            }
            set
            {
                this.replacementField = value;
            }
        }

        [XmlAttribute()]
        public FontWeight Weight
        {
            get
            {
                return this.weightField;
            }
            set
            {
                this.weightField = value;
            }
        }

        [XmlAttribute()]
        public FontStyle Style
        {
            get
            {
                return this.styleField;
            }
            set
            {
                this.styleField = value;
            }
        }

        [XmlAttribute()]
        public float SizeAdjust
        {
            get
            {
                return this.sizeAdjustField;
            }
            set
            {
                this.sizeAdjustField = value;
            }
        }

        [XmlAttribute()]
        public float ScaleX
        {
            get
            {
                return this.scaleXField;
            }
            set
            {
                this.scaleXField = value;
            }
        }
    
        public bool IsBold => Weight == FontWeight.bold;

        public bool IsItalic => Style == FontStyle.italic;
    }
    #endregion

    public class PageStats
    {
        public int ParagraphCount { get; set; }
        public int PathCount { get; set; }
        public int XObjectCount { get; set; }
        public int ImageCount { get; set; }
        public bool HasClipPath { get; set; }

        public bool HasText => ParagraphCount > 0;

        public int ElementCount { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public static readonly PageStats Empty = new PageStats();
    }
}
