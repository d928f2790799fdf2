/*
 * Extracts the plain text of a page from its XML. The page element's text-retrieval-strategy
 * attribute selects the route. 'accurate' loads the page, with its font resources, into a fixed
 * page inside a WPF context and reads its text. 'fast' runs a shared XSLT over the XML. A missing
 * or unknown strategy throws InvalidParameterException.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Collections.Concurrent;

using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen.DocumentConversion
{
	public static class PageExtensions
	{
		public static string GetPageText(this Page page, ResourceMap resources)
		{
			string pageXml = page.PageXml;

			string strategy = GetTextRetrievalStrategy(pageXml);
			if (strategy == "accurate")
			{
				return GetPageTextUsingWPF(page, pageXml, resources);
			}
			else if (strategy == "fast")
			{
				return GetPageTextUsingXslt(pageXml);
			}
			else if (string.IsNullOrEmpty(strategy)) throw new InvalidParameterException("The 'text-retrieval-strategy' attribute on the 'page' element is missing.");
			else throw new InvalidParameterException("The 'text-retrieval-strategy' attribute on the 'page' element has an invalid value: " + strategy);

		}

		private static string GetTextRetrievalStrategy(string pageXml)
		{
			string strategy = null;
			// The XPath selects the attribute on the root page element in the fixed-document
			// namespace; no match leaves null, which GetPageText reports as a missing attribute.
			var pageXmlDoc = new XPathDocument(new StringReader(pageXml));
			var nsm = new XmlNamespaceManager(new NameTable());
			nsm.AddNamespace("fixed", GlobalConstants.FixedDocumentNamespace);
			XPathNodeIterator iter = pageXmlDoc.CreateNavigator().Select("fixed:page/@text-retrieval-strategy", nsm);
			while (iter.MoveNext()) strategy = iter.Current.InnerXml;
			return strategy;
		}

		private static string GetPageTextUsingXslt(string pageXml)
		{
			var sb = new StringBuilder();
			// The transform writes straight into the builder through this writer, so the text is
			// complete once the writer is closed.
			using (var writer = new StringWriter(sb))
				PageTextHelper.XslTransform.Transform(new XPathDocument(new StringReader(pageXml)), new XsltArgumentList(), writer);
			return sb.ToString();
		}

		private static string GetPageTextUsingWPF(Page page, string pageXml, ResourceMap resources)
		{
			string pageText = null;

			Silverlight.WPFUtils.RunActionInWpfContext(() =>
			{
				try
				{
					var renderingOptions = new Silverlight.PageRenderingOptions();
					renderingOptions.PageRenderMode = Silverlight.PageRenderMode.Xaml;
					using (var fixedDocumentPage = new Silverlight.FixedDocumentPage(renderingOptions))
					{
						using (var reader = XmlReader.Create(new StringReader(pageXml)))
						{
							var resourceMap = new Silverlight.ResourceMap();
							// Only the page's font-reference resources are copied into the
							// renderer's map, under the same keys; resources of other types are
							// not passed on.
							for (int i = 0; i != page.PageResourcesRef.Count; ++i)
							{
								Resource resource = resources[page.PageResourcesRef[i]];
								if (resource.Type == ResourceType.FontReference)
								{
									resourceMap[page.PageResourcesRef[i]] = Silverlight.Resource.Create(Silverlight.ResourceType.FontReference, resource.Bytes);
								}
							}
							fixedDocumentPage.Load(reader, resourceMap);
							// Load errors are turned into an exception so that the catch below
							// handles them like any other failure.
							if (fixedDocumentPage.HasErrors)
								throw new Exception("Error on page");
							pageText = fixedDocumentPage.PageText;
						}
					}
				}
				catch (Exception ex)
				{
					// A failure is written to the console and leaves pageText null, so with the
					// accurate strategy GetPageText can return null instead of throwing.
					Console.WriteLine("Could not retrieve accurate page text: " + ex.Message);
					pageText = null;
				}
			});

			return pageText;
		}
	}
}
