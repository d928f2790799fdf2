/*
 * Replaces a page that holds very many vector paths with a single rendered image page.
 * CanPostProcess accepts pages whose path count lies strictly between 4,000 and 200,000 and that
 * have no clip path. Process renders the page to a bitmap, converts that bitmap with the image
 * converter while OCR is switched off, and merges the resulting one-page document back at the same
 * index. Failures are logged and not rethrown.
 */
using System;
using System.Diagnostics;

using IDocument = RallaRen.DocumentConversion.InMemoryOutput.Document;
using RallaRen.Thumbnails.WPFRenderer;
using RallaRen.Silverlight;

namespace RallaRen.DocumentConversion
{
	/// <summary>
	/// Post processor for a page which converts paths to image if path count is above LOWER_LIMIT and below UPPER_LIMIT
	/// </summary>
	public class PathPostProcessor : IPostProcessor
	{
		public const int PAGE_SCALE = 1;
		public const int LOWER_LIMIT = 4000;
		public const int UPPER_LIMIT = 200000;

		/// <summary>
		/// PostProcessingFactory uses this one shared instance for every page.
		/// </summary>
		public static PathPostProcessor Instance = new PathPostProcessor();

		public bool CanPostProcess(PageStats stats)
		{
			// Both bounds are exclusive: 4,000 paths do not qualify, 4,001 do, and 200,000 do not.
			return ((stats.PathCount > LOWER_LIMIT) && (stats.PathCount < UPPER_LIMIT) && !stats.HasClipPath);
		}


		public void Process(RallaRen.DocumentConversion.InMemoryOutput.Document document, int pageIndex, RequestParameters rp, SourceDocumentProfile profile)
		{
			try
			{
				Logger.Info(string.Format("Performing path postprocessing for page {0} because there are more than {1} drawings and no text", pageIndex, LOWER_LIMIT));
				System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
				stopWatch.Start();
				var page = document.Pages[pageIndex];
				PageRenderingOptions options = new PageRenderingOptions() { CheckMaxElements = true };

				if (page.Stats.HasText)
				{
					options.HighlightFonts = false; options.PageRenderMode = PageRenderMode.FlatTree;
					options.AddSelectiveRenderModeOption(SelectivePageRenderModeOptions.RenderTextElement);
				}
				var postProcessedDocument = ProcessPage(page, rp, profile, options);
				// Replaces the page at pageIndex with page 0 of the rendered document.
				document.MergePage(postProcessedDocument, pageIndex, 0);
				stopWatch.Stop();
				Logger.Info(string.Format("Page {0} post processing took {1} ms", pageIndex, stopWatch.ElapsedMilliseconds));
			}
			catch (Exception ex)
			{
				Logger.Info(string.Format("Page {0} post processing failed - ex: {1}", pageIndex, ex));
				//We swallow the exception here
			}

		}

		/// <summary>
		/// The page is rendered at its own width and height from its stats, so the image page keeps
		/// the original size. Its stats are then reset to one element that is one image.
		/// </summary>
		static InMemoryOutput.Document ProcessPage(InMemoryOutput.Page page, RequestParameters rp, SourceDocumentProfile profile, PageRenderingOptions renderingOptions)
		{
			// Render page 
			var bmpStream = new ThumbnailGenerator().MakeThumbnailFromPage(page, page.Stats.Width, page.Stats.Height, renderingOptions, false);

            // Convert to document
            var imageConverter = ConverterManager.Instance.GetConverter(ConverterManager.Instance.ConverterInfoProvider.InputFormatToConverterType(InputFormat.ImageFormats));
			InMemoryOutput.Document newDocument = null;
			RunWithoutOcr(delegate
			{
				newDocument = imageConverter.ConvertToFixedDocument(bmpStream, rp, profile);
				newDocument.Pages[0].Stats = new PageStats { ElementCount = 1, ImageCount = 1, Width = page.Stats.Width, Height = page.Stats.Height };
			});

			return newDocument;
		}

		/// <summary>
		/// Sets DoOCR to false on the image-format settings object and restores the previous value
		/// in finally, even when the action throws.
		/// </summary>
		private static void RunWithoutOcr(Action toRun)
		{
			var settings = Settings.Default.Configuration.Get(InputFormat.ImageFormats);
			// Switch OCR off for the image converter
			var doOcr = settings.DoOCR;
			settings.DoOCR = false;
			try
			{
				if (toRun != null) toRun();
			}
			finally
			{
				settings.DoOCR = doOcr;
			}
		}
	}
}
