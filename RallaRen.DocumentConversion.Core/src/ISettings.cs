using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;

namespace RallaRen.DocumentConversion
{
    /// <summary>
    /// For properties
    /// </summary>
    [Obsolete("Property types can be  directly accessed by .NET properties on the settings classes")]
    public enum Property
    {
        LoggerConfigurationFile, ImageDownSamplingMode, ImageInterpolationMode, PageCompressionStrategy,
        PageCompressionThreshold, ArchiveStylesheet, DoOCR,
        TessnetBaseDir,
        ImageDownSamplingThreshold,
        AbortOnOcrFailure,
        SaveFailed,
        TabsSuppressLineBreaks,
        SmartArtFallback
    }

    public delegate void ActionFinishedEventHandler<T> (object sender, ActionFinishedEventArgs<T> e);

    /// <summary>
    /// Provides the settings for the document conversion process.
    /// </summary>
    public interface ISettings
    {
        bool DoOCR { get; set; }

        /// <summary>
        /// Gets or Sets the DateTime format used to replace dates in the text
        /// </summary>
        string DateTimeFormat { get; set; }

        /// <summary>
        /// Gets or Sets the DateTimeOffset used to replace dates in the text
        /// </summary>
        string DateTimeOffset { get; set; }

       /// <summary>
       /// Gets or Sets the Image Downsampling mode used during conversion
       /// </summary>
        ImageDownsamplingMode ImageDownSamplingMode {get; set;}

       /// <summary>
       /// Get or Sets the Image interpolation mode used during Conversion
       /// </summary>
        System.Drawing.Drawing2D.InterpolationMode InterpolationMode { get; set; }
       
        /// <summary>
        /// Get or Sets the Page Compression strategy used for output compression
        /// </summary>
        PageCompressionStrategy PageCompressionStrategy { get; set; }
        
        /// <summary>
        /// Get or Sets the flag for indicating if failed documents should be saved in the output folder. 
        /// If the value is false the thumbnail page is saved with the failed archive instead.
        /// </summary>
        bool SaveFailed { get; set; }

        /// <summary>
        /// Get or Sets the flag for aborting the conversion when OCR failure occurs
        /// </summary>
        bool AbortOnOcrFailure { get; set; }

        int PageCompressionThreshold { get; set; }

        int ImageDownSamplingThreshold { get; set; }

        /// <summary>
        /// Archive stylesheet 
        /// </summary>
        String ArchiveStylesheet { get; set; }

        /// <summary>
        /// Treat tabs as white-space or line breaks. If true, tabs within text are treated
        /// as white-spaces otherwise they are treated as line breaks. Tabs at the end of
        /// the text are ignored.
        /// </summary>
        bool TabsSuppressLineBreaks { get; set; }

        /// <summary>
        /// The value that specifies how should SmartArt in Office 2007/2010 files be rendered.
        /// </summary>
        SmartArtFallback SmartArtFallback { get; set; }

        /// <summary>
        /// Gets or sets the maximum degree of parallelism to apply. Set to 0 for automatic.
        /// </summary>
        int MaxDegreeOfParallelism { get; set; }

        /// <summary>
        /// Gets the Converter Listeners. Warning: they are invoked synchronously on the conversion thread.
        /// </summary>
        IReadOnlyList<ConverterListener> ConverterListeners { get; }

        /// <summary>
        /// The OCR Engine Mode passed to Tesseract when initializing the Tesseract engine.
        /// </summary>
        int? TesseractOcrEngineMode { get; set; }

        /// <summary>
        /// The Page Segmentation Mode passed to Tesseract when initializing the Tesseract engine.
        /// </summary>
        int? TesseractPageSegmentationMode { get; set; }

        string TesseractConfigurationFilePath { get; set; }
    }

    [Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "4.8.3928.0")]
    public enum FontStyle
    {
        auto,
        italic
    }

    [Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "4.8.3928.0")]
    public enum FontWeight
    {
        auto,
        bold
    }

    /// <summary>
    /// specifies if images should be sampled or not. This option applies when performance is limited
    /// with power point and word documents
    /// </summary>
    [Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "4.8.3928.0")]
    public enum ImageDownsamplingMode
    {
        /// <summary>
        /// Good quality and good performance
        /// </summary>
        Balanced,

        /// <summary>
        /// Better Quality and low performance
        /// </summary>
        BetterQuality,

        /// <summary>
        /// Smaller page size images for lower performance and memory consumption
        /// </summary>
        SmallerSize,

        /// <summary>
        /// In a per-format section: take the global mode.
        /// </summary>
        Passthrough,

        None,

        // Names ImageUtil.GetOptimalLimit uses for the modes above.
        Relative = Balanced,
        Absolute = BetterQuality,
        AlwaysScale = SmallerSize
    }

    [Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "4.8.3928.0")]
    public enum InterpolationMode
    {
        Invalid,
        Default,
        Low,
        High,
        Bilinear,
        Bicubic,
        HighQualityBilinear,
        HighQualityBicubic
    }

    /// <summary>
    /// Specifies the compression strategy for the conversion
    /// </summary>
    [Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "4.8.3928.0")]
    public enum PageCompressionStrategy
    {
        /// <summary>
        /// compress certain pages in the package 
        /// </summary>
        Balanced,
        /// <summary>
        /// Compress all XPS pages within the package 
        /// </summary>
        CompressAllPages,
        /// <summary>
        /// Do not compress the XPS pages within the package
        /// </summary>
        DontCompress
    }

    /// <summary>
    /// Format of the input document.
    /// </summary>
    [Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "4.8.3928.0")]
    public enum InputFormat
    {
        Unknown = 0,
        PDF = 1,
        Doc = 2,
        Xls = 3,
        Ppt = 4,
        DocX = 5,
        XlsX = 6,
        PptX = 7,
        RTF = 8,
        Html = 9,
        Eml = 10,
        Msg = 11,
        Zip = 12,
        Txt = 13,
        Image = 14,
        BOOM = 15,
        DontCare = 16,
        Visio = 17,
        OneNote = 18,
        BoXml = 19,
        MHT = 20,
        Xml = 21,
        Custom = 22,
        OOXML = 23,
        DocHtml = 24,
        OtherDoOCR = 25,
        SVG = 26,

        // Other names the callers use for the formats above.
        Pdf = PDF,
        Rtf = RTF,
        HTML = Html,
        html = Html,
        EML = Eml,
        eml = Eml,
        MSG = Msg,
        PlainText = Txt,
        ImageFormats = Image,
        PNG = Image,
        Boom = BOOM,
        Docx = DocX,
        XLSX = XlsX,
        ppt = Ppt,
        PPTDocument = Ppt,
        PPTXDocument = PptX
    }


    /// <summary>
    /// Specifies fallback strategy for SmartArt in DOCX/PPTX/XLSX processing. 
    /// </summary>
    [Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "4.8.3928.0")]
    public enum SmartArtFallback
    {
        /// <summary>
        /// Decides fallback on the go. If automatically generated SmartArt fonts are unavailable, fallback is used.
        /// If fonts are available the existing SmartArt is used.
        /// </summary>
        Auto,

        /// <summary>
        /// Always fallback. We don't want to depend on SmartArt fonts which may not be installed.
        /// </summary>
        Always,

        /// <summary>
        /// Never fallback. This means that a fatal error exit code is returned when presence of SmartArt is detected.
        /// </summary>
        Never
    }
}
