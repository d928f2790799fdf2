/*
 * Implements IContentProcessing by sending an item's raw bytes to a Tika server and parsing the
 * recursive-metadata JSON reply into properties plus a "body" text. When the reported Content-Type
 * contains "text/htm", HTML meta and link data are taken from the raw bytes decoded as UTF-8 and
 * added as further properties. A single TikaServerTextExtractor is built lazily from the
 * TikaServerUrl app setting and shared by all instances. Empty input returns an item carrying an
 * error code without contacting the server.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;

using RallaRen.Logging;
using RallaRen.ContentProcessing;

namespace RallaRen.Cews.Tika
{
	public class TikaCews : IContentProcessing
	{
		/// <summary>
		/// Shared across all instances and threads, and created once under textExtractorSync using
		/// double-checked locking.
		/// </summary>
		private static TikaServerTextExtractor textExtractor = null;
		private static object textExtractorSync = new object();

		public ContentProcessing.ProcessedItem ProcessItem(ContentProcessing.Item item)
		{
			using (new LoggingScope("ProcessItem"))
			{
				// Empty input does not raise an exception: the caller gets ErrorCode
				// RawDataIsEmpty and one Info log entry.
				if (item.RawData == null || item.RawData.Length == 0)
				{
					TikaCewsContext.Logger.Info("[Tika Cews] Raw data is null or empty.");

					ContentProcessing.ProcessedItem processedItem = new ContentProcessing.ProcessedItem()
					{
						ErrorCode = (int)ContentProcessing.CustomErrorCode.RawDataIsEmpty
					};
					processedItem.Logs = new ContentProcessing.LogEntry[]
					{
						new ContentProcessing.LogEntry
						{
							Level = ContentProcessing.LogLevel.Info,
							Message = "Raw data is null or empty."
						}
					};
					return processedItem;
				}
				try
				{
					if (textExtractor == null)
					{
						lock (textExtractorSync)
						{
							if (textExtractor == null)
							{
								TikaCewsContext.Logger.Info("Creating Tika text extractor");

								var tikaServerUrl = ConfigurationManager.AppSettings["TikaServerUrl"];
								TikaCewsContext.Logger.Info(string.Format("Tika Server url: {0}", tikaServerUrl));

								// Trailing slashes are trimmed so that a base URL ending in "/"
								// still gets a single "/" before "rmeta/text". If the setting is
								// missing, TrimEnd fails on null, and the error is logged and
								// rethrown below.
								textExtractor = new TikaServerTextExtractor(string.Format("{0}/rmeta/text", tikaServerUrl.TrimEnd(new char[] { '/' })));
							}
						}
					}

					string extension = null;
					// Property names are compared case-insensitively; if several properties match,
					// the last one wins.
					foreach (ContentProcessing.AbstractProperty property in item.ItemProperties)
						if (property.Name.ToLower() == "fileextension")
							extension = property.ObjectValue.ToString();

					if (extension == null)
						TikaCewsContext.Logger.Info("Extension was not found in metadata.");
					else
						TikaCewsContext.Logger.Info(string.Format("Extension was found in metadata: {0}", extension));

					string responseBody = textExtractor.ExtractText(item.RawData, extension);
					var parsedItem = TikaResultParser.Parse(responseBody);

					var contentType = parsedItem.ItemProperties.RetrieveAbstractPropertyStringValue("Content-Type");
					List<string> metaDataKeys = new List<string>() { "*" };
					List<string> linkKeys = new List<string>() { "*" };
					// The substring test matches both a bare "text/html" and values that carry a
					// charset parameter.
					if (contentType.Contains("text/htm"))
					{
						try
						{
							// The bytes are decoded as UTF-8 whatever charset the document itself
							// declares.
							var htmlText = Encoding.UTF8.GetString(item.RawData);
							HtmlDataExtractor htmlDataExtractor = new HtmlDataExtractor(htmlText);

							Dictionary<string, List<string>> htmlMetadata = htmlDataExtractor.ExtractMetadata(true, metaDataKeys, linkKeys);

							foreach (var htmlDataItem in htmlMetadata)
							{
								// Title and description are joined into one space-separated
								// string; every other key keeps its list of values.
								if (htmlDataItem.Key == "HtmlDescription" || htmlDataItem.Key == "HtmlTitle")
								{
									parsedItem.ItemProperties.Add(new ContentProcessing.Property<string> { Name = htmlDataItem.Key, Value = string.Join(" ", htmlDataItem.Value) });
								}
								else
								{
									parsedItem.ItemProperties.Add(new ContentProcessing.Property<List<string>> { Name = htmlDataItem.Key, Value = htmlDataItem.Value });
								}
							}

						}
						catch (Exception ex)
						{
							// An HTML extraction failure is only logged, and the Tika result is
							// still returned without the HTML properties.
							TikaCewsContext.Logger.Error("Html Extraction failed", ex);
						}
					}

					return parsedItem;
				}
				catch (Exception ex)
				{
					// The exception is logged here and then rethrown, so callers such as the test
					// page see the original exception.
					TikaCewsContext.Logger.Error("ProcessItem failed", ex);
					throw;
				}
			}
		}
	}
}
