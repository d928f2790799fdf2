/*
 * Carries the conversion settings for one request: OCR switches, DPI checking, message date
 * format, image downsampling and interpolation, page compression, archive stylesheet, parallelism
 * and Tesseract options. The private constructor fills it entirely from the global configuration
 * in Settings.Default and backs Manager.GlobalSettings, the shared default that RequestParameters
 * starts with. The public constructor takes most values from an ISettings object but still reads
 * OCR, DPI and date settings from the global configuration. Most properties have public setters,
 * so a scope can be adjusted after it is built.
 */
using System;
using System.Xml.Serialization;
using RallaRen.PreviewGen.Common;
using RallaRen.PreviewGeneration.Common;

namespace RallaRen.DocumentConversion
{
	[Serializable]
	public class SettingsScope : BasePrototype<SettingsScope>
	{
		private bool doPdfOCRField;

		private bool checkDPI;

		private string dateTimeFormat;

		private string dateTimeOffset;

		private bool doImageOCRField;

		private bool abortOnPdfOcrFailureField;

		private bool abortOnImageOcrFailureField;
		
		private System.Drawing.Drawing2D.InterpolationMode imageInterpolationModeField;
		
		private int pageCompressionThresholdField;
		
		private PageCompressionStrategy pageCompressionStrategyField;
		
		private int imageDownsamplingThresholdField;

		private int downsamplingThresholdField;

		private ImageDownsamplingMode imageDownsamplingModeField;

		private ImageDownsamplingMode downsamplingModeField;

		private string archiveStylesheetField;

		private bool tabsSuppressLineBreaksField;

		private SmartArtFallback smartArtFallbackField;

		private bool saveFailedField;
		
		/// <summary>
		/// Public field set when the object is created from Utils.GetDefaultTessnetDir; neither
		/// constructor changes it.
		/// </summary>
		public string TessnetBaseDir = Utils.GetDefaultTessnetDir();

		private SettingsScope()
		{
			checkDPI = Settings.Default.Configuration.GlobalSettings.CheckDPI;
			
			doPdfOCRField = Settings.Default.Configuration.Get(InputFormat.PDF).DoOCR;

			dateTimeFormat = Settings.Default.Configuration.Get(InputFormat.Msg).DateTimeFormat;

			dateTimeOffset = Settings.Default.Configuration.Get(InputFormat.Msg).DateTimeOffset;

			doImageOCRField = Settings.Default.Configuration.Get(InputFormat.Image).DoOCR;

			downsamplingModeField = Settings.Default.Configuration.GlobalSettings.ImageDownSamplingMode;

			// Starts from the global mode; the image-format mode replaces it only when it is not
			// Passthrough and differs from the global one. Example: an image setting of
			// Passthrough keeps the global mode.
			imageDownsamplingModeField = Settings.Default.Configuration.GlobalSettings.ImageDownSamplingMode;
			var imgDownsamplingModeFieldOrig = Settings.Default.Configuration.Get(InputFormat.Image).ImageDownSamplingMode;
			if (imgDownsamplingModeFieldOrig != ImageDownsamplingMode.Passthrough && 
				imgDownsamplingModeFieldOrig != Settings.Default.Configuration.GlobalSettings.ImageDownSamplingMode)
			{
				imageDownsamplingModeField = imgDownsamplingModeFieldOrig;
			}

			imageDownsamplingThresholdField = Settings.Default.Configuration.Get(InputFormat.Image).ImageDownSamplingThreshold;

			downsamplingThresholdField = Settings.Default.Configuration.GlobalSettings.ImageDownSamplingThreshold;

			imageInterpolationModeField = Settings.Default.Configuration.Get(InputFormat.Image).InterpolationMode;

			pageCompressionStrategyField = Settings.Default.Configuration.GlobalSettings.PageCompressionStrategy;

			pageCompressionThresholdField = Settings.Default.Configuration.GlobalSettings.PageCompressionThreshold;

			saveFailedField = Settings.Default.Configuration.GlobalSettings.SaveFailed;

			abortOnImageOcrFailureField = Settings.Default.Configuration.Get(InputFormat.Image).AbortOnOcrFailure;

			abortOnPdfOcrFailureField = Settings.Default.Configuration.Get(InputFormat.PDF).AbortOnOcrFailure;

			// The check below makes the value end up equal to the Zip format's stylesheet whenever
			// the two differ, and when they match both values are the same, so the Zip setting
			// wins.
			ArchiveStylesheet = Settings.Default.Configuration.GlobalSettings.ArchiveStylesheet; 
			string zipStylesheet = Settings.Default.Configuration.Get(InputFormat.Zip).ArchiveStylesheet;
			if (ArchiveStylesheet != zipStylesheet)
			{
				ArchiveStylesheet = zipStylesheet;
			}

			tabsSuppressLineBreaksField = Settings.Default.Configuration.GlobalSettings.TabsSuppressLineBreaks;

			smartArtFallbackField = Settings.Default.Configuration.GlobalSettings.SmartArtFallback;

			MaxDegreeOfParallelism = Settings.Default.Configuration.GlobalSettings.MaxDegreeOfParallelism;

			// Value on these nullable global settings throws InvalidOperationException if the
			// global configuration leaves them empty.
			TesseractOcrEngineMode = Settings.Default.Configuration.GlobalSettings.TesseractOcrEngineMode.Value;

			TesseractPageSegmentationMode = Settings.Default.Configuration.GlobalSettings.TesseractPageSegmentationMode.Value;

			TesseractConfigurationFilePath = Settings.Default.Configuration.GlobalSettings.TesseractConfigurationFilePath;
		}

		/// <summary>
		/// Downsampling modes, thresholds, interpolation, compression, SaveFailed, archive
		/// stylesheet, tabs, SmartArt and parallelism come from xmlSettings; DPI check, date format
		/// and offset, and the OCR switches for PDF and images stay global.
		/// </summary>
		public SettingsScope(ISettings xmlSettings)
		{
			checkDPI = Settings.Default.Configuration.GlobalSettings.CheckDPI;

			dateTimeFormat = Settings.Default.Configuration.Get(InputFormat.Msg).DateTimeFormat;

			dateTimeOffset = Settings.Default.Configuration.Get(InputFormat.Msg).DateTimeOffset;

			doPdfOCRField = Settings.Default.Configuration.Get(InputFormat.PDF).DoOCR;

			doImageOCRField = Settings.Default.Configuration.Get(InputFormat.Image).DoOCR;

			// Both downsampling mode fields, and both threshold fields below, receive the same
			// value from xmlSettings.
			downsamplingModeField = xmlSettings.ImageDownSamplingMode;

			imageDownsamplingModeField = xmlSettings.ImageDownSamplingMode;

			imageDownsamplingThresholdField = xmlSettings.ImageDownSamplingThreshold;

			downsamplingThresholdField = xmlSettings.ImageDownSamplingThreshold;

			imageInterpolationModeField = xmlSettings.InterpolationMode;

			pageCompressionStrategyField = xmlSettings.PageCompressionStrategy;

			pageCompressionThresholdField = xmlSettings.PageCompressionThreshold;

			saveFailedField = xmlSettings.SaveFailed;

			abortOnImageOcrFailureField = Settings.Default.Configuration.Get(InputFormat.Image).AbortOnOcrFailure;

			abortOnPdfOcrFailureField = Settings.Default.Configuration.Get(InputFormat.PDF).AbortOnOcrFailure;

			ArchiveStylesheet = xmlSettings.ArchiveStylesheet;

			tabsSuppressLineBreaksField = xmlSettings.TabsSuppressLineBreaks;

			smartArtFallbackField = xmlSettings.SmartArtFallback;

			MaxDegreeOfParallelism = xmlSettings.MaxDegreeOfParallelism;

			// Each Tesseract option falls back to the global setting when xmlSettings leaves it
			// unset (no value, or a null path).
			TesseractOcrEngineMode = xmlSettings.TesseractOcrEngineMode.HasValue ? xmlSettings.TesseractOcrEngineMode.Value
			                                                                     : Settings.Default.Configuration.GlobalSettings.TesseractOcrEngineMode.Value;

			TesseractPageSegmentationMode = xmlSettings.TesseractPageSegmentationMode.HasValue ? xmlSettings.TesseractPageSegmentationMode.Value
			                                                                                   : Settings.Default.Configuration.GlobalSettings.TesseractPageSegmentationMode.Value;

			TesseractConfigurationFilePath = xmlSettings.TesseractConfigurationFilePath != null ? xmlSettings.TesseractConfigurationFilePath
			                                                                                   : Settings.Default.Configuration.GlobalSettings.TesseractConfigurationFilePath;
		}

		public ImageDownsamplingMode ImageDownSamplingMode
		{
			get { return this.imageDownsamplingModeField; }
			// Set only by the constructors, since the setter is private.
			private set { this.imageDownsamplingModeField = value; }
		}

		public System.Drawing.Drawing2D.InterpolationMode ImageInterpolationMode
		{
			get { return this.imageInterpolationModeField; }
			set { this.imageInterpolationModeField = value; }
		}

		public PageCompressionStrategy PageCompressionStrategy
		{
			get { return this.pageCompressionStrategyField; }
			set { this.pageCompressionStrategyField = value; }
		}

		public bool DoPdfOCR
		{
			get { return this.doPdfOCRField; }
			set { this.doPdfOCRField = value; }
		}

		public bool CheckDPI
		{
			get { return this.checkDPI; }
			set { this.checkDPI = value; }
		}

		public bool DoImageOCR
		{
			get { return this.doImageOCRField; }
			set { this.doImageOCRField = value; }
		}

		public bool SaveFailed
		{
			get { return this.saveFailedField; }
			set { this.saveFailedField = value; }
		}

		public bool AbortOnImageOcrFailure
		{
			get { return this.abortOnImageOcrFailureField; }
			set { this.abortOnImageOcrFailureField = value; }
		}

		public bool AbortOnPdfOcrFailure
		{
			get { return this.abortOnPdfOcrFailureField; }
			set { this.abortOnPdfOcrFailureField = value; }
		}

		public int PageCompressionThreshold
		{
			get { return this.pageCompressionThresholdField; }
			set { this.pageCompressionThresholdField = value; }
		}

		public int ImageDownSamplingThreshold
		{
			get { return this.imageDownsamplingThresholdField; }
			set { this.imageDownsamplingThresholdField = value; }
		}

		/// <summary>
		/// A null stylesheet is written by XmlSerializer as an element marked xsi:nil rather than
		/// being left out.
		/// </summary>
		[XmlElement(IsNullable = true)]
		public string ArchiveStylesheet
		{
			get { return this.archiveStylesheetField; }
			set { this.archiveStylesheetField = value; }
		}

		public bool TabsSuppressLineBreaks
		{
			get { return this.tabsSuppressLineBreaksField; }
			set { this.tabsSuppressLineBreaksField = value; }
		}

		public SmartArtFallback SmartArtFallback
		{
			get { return this.smartArtFallbackField; }
			set { this.smartArtFallbackField = value; }
		}

		public int MaxDegreeOfParallelism { get; set; }
		
		/// <summary>
		/// Neither constructor sets this, so it starts false.
		/// </summary>
		public bool MinimizeBoundingBox { get; set; }

		public int TesseractOcrEngineMode { get; set; }

		public int TesseractPageSegmentationMode { get; set; }

		public string TesseractConfigurationFilePath { get; set; }

		/// <summary>
		/// Neither constructor sets a resolver, so it is null until a caller assigns one.
		/// </summary>
		public IFontResolver FontResolver { get; set; }

		public static class Manager
		{
			/// <summary>
			/// Built once from the global configuration when Manager is first used, then shared by
			/// every request that keeps the default scope.
			/// </summary>
			public static readonly SettingsScope GlobalSettings = new SettingsScope();
		}
	}
}
