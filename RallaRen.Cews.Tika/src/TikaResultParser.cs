/*
 * Turns the JSON array returned by Tika's rmeta endpoint into a ProcessedItem. The first element's
 * metadata becomes properties. The "X-TIKA:content" text of the first element and of each later,
 * embedded element is appended, one per line, into a final "body" property.
 */
using RallaRen.ContentProcessing;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RallaRen.Cews.Tika
{
	public static class TikaResultParser
	{
		public static ProcessedItem Parse(string json)
		{
			ProcessedItem processedItem = new ProcessedItem { ItemProperties = new List<AbstractProperty>() };

			System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
			// Raises the default length limit so that large extracted texts can be deserialized.
			serializer.MaxJsonLength = int.MaxValue;
			var metadataObjects = (object[])serializer.DeserializeObject(json);
			// Element 0 describes the container document; any later elements describe embedded
			// documents.
			var containerMetadata = (Dictionary<string, object>)metadataObjects[0];

			StringBuilder sb = new StringBuilder();

			foreach (var item in containerMetadata)
			{
				if (item.Key == "X-TIKA:content")
				{
					sb.AppendLine((string)item.Value);
				}
				else if (item.Value is object[])
				{
					if (((object[])item.Value).Length == 0)
						continue;

					var values = ((object[])item.Value).Select(v => (string)v).ToList();
					processedItem.ItemProperties.Add(new ContentProcessing.Property<List<string>> { Name = item.Key, Value = values });
				}
				else if (item.Value is string)
				{
					if (string.IsNullOrWhiteSpace((string)item.Value))
						continue;

					processedItem.ItemProperties.Add(new ContentProcessing.Property<string> { Name = item.Key, Value = (string)item.Value });
				}
			}

			for (int i = 1; i < metadataObjects.Length; i++)
			{
				var embeddedMetadata = (Dictionary<string, object>)metadataObjects[i];
				if (embeddedMetadata.ContainsKey("X-TIKA:content"))
					sb.AppendLine((string)embeddedMetadata["X-TIKA:content"]);
			}

			processedItem.ItemProperties.Add(new ContentProcessing.Property<string> { Name = "body", Value = sb.ToString() });

			return processedItem;
		}
	}
}
