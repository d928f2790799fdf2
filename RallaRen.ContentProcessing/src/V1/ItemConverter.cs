/*
 * Reads an Item and its child items from JSON for Newtonsoft.Json; writing is not supported.
 * ReadJson loads the object and copies UniqueId, RawData and ItemProperties. GetChildItems builds
 * each ChildItem the same way and also sets ParentId. ItemUtilities does the base64 and
 * typed-property parsing, and any failure after loading returns null instead of throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;

namespace RallaRen.ContentProcessing.V1
{
    public sealed class ItemConverter : JsonConverter<Item>
    {
        public override Item ReadJson(JsonReader reader, Type objectType, Item existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            // Loading happens outside the try, so malformed JSON or a token that is not an object
            // still throws.
            JObject jsonObject = JObject.Load(reader);

            try
            {
                // The constructor assigns a fresh Guid, which is kept when the JSON has no
                // UniqueId.
                Item item = new Item();

                var uniqueIdToken = jsonObject["UniqueId"];

                if (uniqueIdToken != null)
                {
                    item.UniqueId = Guid.Parse(uniqueIdToken.Value<string>());
                }

                item.RawData = ItemUtilities.GetRawData(jsonObject["RawData"]);

                item.ItemProperties = ItemUtilities.DeserializeProperties(jsonObject);

                item.ChildItems = GetChildItems(jsonObject);

                return item;
            }
            catch (Exception)
            {
                // A bad Guid, bad base64 or unsupported property type all end here, and the caller
                // gets null with no error detail.
                return null;
            }
        }

        private static List<ChildItem> GetChildItems(JObject jsonObject)
        {
            List<ChildItem> childItems = new List<ChildItem>();

            JToken childItemsToken = jsonObject["ChildItems"];

            // A missing or non-array ChildItems gives an empty list, and entries that are not
            // objects are skipped.
            if (childItemsToken != null && childItemsToken.Type == JTokenType.Array)
            {
                foreach (var token in childItemsToken)
                {
                    var objectToken = token as JObject;

                    if (objectToken != null)
                    {
                        var childItem = new ChildItem();

                        var uniqueIdToken = token["UniqueId"];

                        if (uniqueIdToken != null)
                        {
                            childItem.UniqueId = Guid.Parse(uniqueIdToken.Value<string>());
                        }

                        // Without a ParentId key the child's ParentId stays null.
                        var parentIdToken = token["ParentId"];

                        if (parentIdToken != null)
                        {
                            childItem.ParentId = Guid.Parse(parentIdToken.Value<string>());
                        }

                        childItem.RawData = ItemUtilities.GetRawData(token["RawData"]);

                        childItem.ItemProperties = ItemUtilities.DeserializeProperties(objectToken);

                        childItems.Add(childItem);
                    }
                }
            }

            return childItems;
        }

        public override void WriteJson(JsonWriter writer, Item value, JsonSerializer serializer)
        {
            // CanWrite is not overridden, so serializing an Item with this converter throws.
            throw new NotSupportedException();
        }
    }
}
