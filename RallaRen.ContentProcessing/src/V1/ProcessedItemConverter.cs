/*
 * Reads a ProcessedItem from JSON by loading the token into a JObject and copying known fields by
 * hand, including nested child items and log entries. Numeric and Guid fields are read as text and
 * then parsed, so one malformed value throws and aborts the whole item. Fields missing from the
 * JSON keep their defaults. Writing is not supported, so this converter serves deserialization
 * only.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RallaRen.ContentProcessing.V1
{
    public sealed class ProcessedItemConverter : JsonConverter<ProcessedItem>
    {
        public override ProcessedItem ReadJson(JsonReader reader, Type objectType, ProcessedItem existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // A JSON null yields a null item before JObject.Load, which throws when the current
            // token does not start an object.
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var jsonObject = Newtonsoft.Json.Linq.JObject.Load(reader);

            try
            {
                var procesedItem = new ProcessedItem();

                // Guid.Parse throws FormatException when the text is not a GUID, and that
                // exception reaches the caller.
                var uniqueId = jsonObject["UniqueId"];
                if (uniqueId != null)
                    procesedItem.UniqueId = Guid.Parse(uniqueId.Value<string>());

                // Value<string> accepts a JSON number or a numeric string, so 42 and "42" both
                // become the text "42" and parse to 42.
                var errorCode = jsonObject["ErrorCode"];
                if (errorCode != null)
                    procesedItem.ErrorCode = int.Parse(errorCode.Value<string>());

                procesedItem.RawData = ItemUtilities.GetRawData(jsonObject["RawData"]);
                procesedItem.ItemProperties = ItemUtilities.DeserializeProperties(jsonObject);
                // Missing children give an empty list, while missing logs give null (see GetLogs).
                procesedItem.ChildItems = GetChildItems(jsonObject);
                procesedItem.Logs = GetLogs(jsonObject);

                // The number is cast to the enum with no range check, so 7 becomes
                // (ProcessedItemType)7 even if no member has that value.
                var type = jsonObject["ProcessedItemType"];
                if (type != null)
                    procesedItem.ProcessingItemType = (ProcessedItem.ProcessedItemType)int.Parse(type.Value<string>());

                return procesedItem;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Builds one ProcessedChildItem per object element of ChildItems. Non-object elements such
        /// as numbers or nulls are skipped, and a missing or non-array field yields an empty list.
        /// </summary>
        private static List<ProcessedChildItem> GetChildItems(Newtonsoft.Json.Linq.JObject jsonObject)
        {
            var childItems = new List<ProcessedChildItem>();

            var array = jsonObject["ChildItems"];
            if (array != null && array.Type == Newtonsoft.Json.Linq.JTokenType.Array)
            {
                foreach (var item in array)
                {
                    if (item is Newtonsoft.Json.Linq.JObject obj)
                    {
                        // Deserialize childs
                        var processedChildItem = new ProcessedChildItem();

                        var uniqueId = obj["UniqueId"];
                        var parentId = obj["ParentId"];
                        if (uniqueId != null)
                            processedChildItem.UniqueId = Guid.Parse(uniqueId.Value<string>());
                        if (parentId != null)
                            processedChildItem.ParentId = Guid.Parse(parentId.Value<string>());

                        processedChildItem.RawData = ItemUtilities.GetRawData(obj["RawData"]);
                        processedChildItem.ItemProperties = ItemUtilities.DeserializeProperties(obj);
                        processedChildItem.Logs = GetLogs(obj);

                        var errorCode = obj["ErrorCode"];
                        if (errorCode != null)
                            processedChildItem.ErrorCode = int.Parse(errorCode.Value<string>());

                        childItems.Add(processedChildItem);
                    }
                }
            }

            return childItems;
        }

        /// <summary>
        /// Unlike GetChildItems, this returns null rather than an empty array when Logs is missing
        /// or is not an array, so callers must check for null. An empty JSON array gives a
        /// zero-length result.
        /// </summary>
        private static LogEntry[] GetLogs(Newtonsoft.Json.Linq.JObject jsonObject)
        {
            var logs = new List<LogEntry>();

            var array = jsonObject["Logs"];
            if (array != null && array.Type == Newtonsoft.Json.Linq.JTokenType.Array)
            {
                foreach (var item in array)
                {
                    if (item is Newtonsoft.Json.Linq.JObject obj)
                    {
                        var logEntry = new LogEntry();

                        var message = obj["Message"];
                        if (message != null)
                            logEntry.Message = message.Value<string>();

                        var level = obj["Level"];
                        if (level != null)
                            logEntry.Level = (LogLevel)int.Parse(level.Value<string>()); 

                        logs.Add(logEntry);
                    }
                }

                return logs.ToArray();
            }
            else
                return null;
        }

        public override void WriteJson(JsonWriter writer, ProcessedItem value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
