/*
 * Picks the post-processors whose CanPostProcess accepts a page's stats and runs them in list
 * order. The candidate list holds only PathPostProcessor, and the page's WasPostProcessed flag
 * records whether any processor was selected.
 */
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace RallaRen.DocumentConversion
{
	public static class PostProcessingFactory
	{
		public static List<IPostProcessor> Get(PageStats stats)
		{
			// note: you can chain the processors to run for a given page
			return new List<IPostProcessor> { PathPostProcessor.Instance }.Where(pp => pp.CanPostProcess(stats)).ToList();
		}

		public static void Process(this List<IPostProcessor> processors, RallaRen.DocumentConversion.InMemoryOutput.Document document, int pageIndex, RequestParameters rp, SourceDocumentProfile profile)
		{
			foreach (IPostProcessor pathConverter in processors)
			{
				pathConverter.Process(document, pageIndex, rp, profile);
			}

			// The flag records whether any processor was selected, not whether it succeeded;
			// PathPostProcessor swallows its own failures, so a page whose processing failed is
			// still marked.
			document.Pages[pageIndex].WasPostProcessed = processors.Any();
		}
	}
}
