/*
 * Converts item property lists between XML and typed properties, and reads typed properties from
 * JSON. SerializeProperties writes a Document element holding InputProperties, with one
 * InputProperty per property. Each InputProperty carries a name, a type attribute holding the
 * value's full .NET type name, and either a value attribute, Item child elements for list values,
 * or CDATA for a property named body. DeserializeProperties(string, Item) reads that layout back
 * into an Item. DeserializeProperties(JObject) reads JSON property arrays through GetProperty.
 * RawData travels as a base64 RawData property in XML and as a base64 string in JSON, and
 * characters invalid in XML are stripped on write only.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace RallaRen.ContentProcessing.V1
{
    public static class ItemUtilities
    {
        /// <summary>
        /// Matches lone surrogates, meaning a low surrogate with no high surrogate before it or a
        /// high surrogate with no low surrogate after it. It also matches C0 controls except tab,
        /// LF and CR, the range 7F to 9F, U+FEFF, U+FFFE and U+FFFF. Properly paired surrogates are
        /// left alone, so characters outside the Basic Multilingual Plane survive.
        /// </summary>
        private static readonly Regex _invalidXMLChars = new Regex(@"(?<![\uD800-\uDBFF])[\uDC00-\uDFFF]|[\uD800-\uDBFF](?![\uDC00-\uDFFF])|[\x00-\x08\x0B\x0C\x0E-\x1F\x7F-\x9F\uFEFF\uFFFE\uFFFF]", RegexOptions.Compiled);

        /// <summary>
        /// Shared by every SerializeProperties call: one-space indentation and no XML declaration,
        /// so the text starts directly with the Document element.
        /// </summary>
        private static readonly XmlWriterSettings _serializationSettings = new XmlWriterSettings
        {
            Indent = true,
            IndentChars = " ",
            Encoding = Encoding.UTF8,
            OmitXmlDeclaration = true
        };

        /// <summary>
        /// JSON keys that GetProperty reads from each property object.
        /// </summary>
        private const string ValueProperty = "Value";
        private const string NameProperty = "Name";

        /// <summary>
        /// When rawData is given, it is base64-encoded and added as a RawData property to the very
        /// list passed in, so the caller's list still holds that entry after the call.
        /// ItemBase.SerializeItem passes its own ItemProperties here.
        /// </summary>
        public static string SerializeProperties(List<AbstractProperty> properties, byte[] rawData = null)
        {
            if (rawData != null)
            {
                // Written with type System.String, but DeserializeProperties recognises it by the
                // name rawdata before it looks at the type.
                properties.Add(new Property<string> { Name = "RawData", Value = Convert.ToBase64String(rawData) });
            }

            var stringBuilder = new StringBuilder();

            using (var writer = XmlWriter.Create(stringBuilder, _serializationSettings))
            {
                writer.WriteStartElement("Document");

                writer.WriteStartElement("InputProperties");

                foreach (var property in properties)
                {
                    writer.WriteStartElement("InputProperty");

                    writer.WriteAttributeString("name", property.Name);
                    // Runtime type of the value, for example System.Int32, or for lists the
                    // generic List`1 name with its assembly-qualified argument.
                    // DeserializeProperties turns this back into a Type with Type.GetType.
                    writer.WriteAttributeString("type", property.ObjectValue.GetType().FullName);

                    // An empty ToString result, such as an empty string value, is written as
                    // value="" with no Item children or CDATA.
                    if (String.IsNullOrEmpty(property.ObjectValue.ToString()))
                    {
                        writer.WriteAttributeString("value", "");
                    }
                    else
                    {
                        // Any generic runtime type is enumerated, so a List<int> holding 1 and 2
                        // becomes two Item elements with text 1 and 2. An empty list writes an
                        // InputProperty with neither a value nor items.
                        if (property.ObjectValue.GetType().IsGenericType == true)
                        {
                            foreach (var item in ((IEnumerable)property.ObjectValue))
                            {
                                // DateTime items use the round-trip "o" format, so
                                // DeserializeProperties can restore fractional seconds and Kind. A
                                // null element is written as empty text.
                                String textToWrite = (item is DateTime) ? ((DateTime)item).ToString("o") : (item != null) ? item.ToString() : "";

                                // An element's ToString override may return null, and that case is
                                // also written as an empty Item.
                                if (textToWrite == null)
                                {
                                    textToWrite = "";
                                }

                                // Matched characters are dropped rather than escaped, so text read
                                // back can be shorter than the value that was written.
                                textToWrite = RemoveInvalidXMLChars(textToWrite);

                                writer.WriteElementString("Item", textToWrite);
                            }
                        }
                        else
                        {
                            // The comparison goes through ToLower, so Body or BODY also go into
                            // CDATA. The reader uses the same rule and reads the element content
                            // instead of a value attribute.
                            if (property.Name.ToLower() == "body")
                            {
                                writer.WriteCData(RemoveInvalidXMLChars(property.ObjectValue.ToString()));
                            }
                            else
                            {
                                // Scalar values go into the value attribute. DateTime uses "o" and
                                // other types use their own ToString.
                                writer.WriteAttributeString("value", RemoveInvalidXMLChars(property.ObjectValue is DateTime ? ((DateTime)property.ObjectValue).ToString("o") : property.ObjectValue.ToString()));
                            }
                        }
                    }

                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            // The text is read after the using block, because disposing the writer flushes
            // everything into stringBuilder.
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns null both for a missing token and for a null or empty string, and otherwise
        /// decodes base64. Text that is not valid base64 throws FormatException, which
        /// ItemConverter.ReadJson turns into a null item.
        /// </summary>
        public static byte[] GetRawData(JToken rawDataToken)
        {
            if (rawDataToken != null)
            {
                var rawDataValue = rawDataToken.Value<string>();

                if (String.IsNullOrEmpty(rawDataValue) == false)
                {
                    return Convert.FromBase64String(rawDataValue);
                }
            }

            return null;
        }

        /// <summary>
        /// Streams through the XML and appends one typed property to item.ItemProperties for each
        /// InputProperty it recognises, adding to whatever the list already holds. The resolved
        /// type attribute picks the branch. Types other than string, Int32, Int64, DateTime and
        /// lists of those four, including names Type.GetType cannot resolve, add no property. A
        /// value that does not parse throws, leaving the properties read so far on the item.
        /// </summary>
        public static void DeserializeProperties(string xml, Item item)
        {
            using (StringReader stringReader = new StringReader(xml))
            using (XmlReader reader = XmlReader.Create(stringReader))
            {
                while (reader.Read())
                {
                    // IsStartElement is true only on an InputProperty start tag, so the Document
                    // and InputProperties wrappers and any Item elements met at this level are
                    // passed over.
                    if (reader.IsStartElement("InputProperty"))
                    {
                        var name = reader.GetAttribute("name");
                        var type = Type.GetType(reader.GetAttribute("type"));

                        // Checked before the type and case-insensitively, matching the RawData
                        // entry SerializeProperties appends. The decoded bytes go to item.RawData,
                        // not into ItemProperties.
                        if (name.ToLower() == "rawdata")
                        {
                            item.RawData = Convert.FromBase64String(reader.GetAttribute("value"));
                        }
                        else
                        {
                            if (name.ToLower() == "body")
                            {
                                Property<string> prop = new Property<string>();
                                prop.Name = name;
                                // Reads the CDATA text up to the end tag, and the reader moves
                                // past this InputProperty.
                                prop.Value = reader.ReadElementContentAsString();
                                item.ItemProperties.Add(prop);
                            }
                            else
                            {
                                var value = reader.GetAttribute("value");

                                // An empty string value is not stored, so a string property
                                // written as value="" does not come back.
                                if (type == typeof(string))
                                {
                                    if (string.IsNullOrEmpty(value) == false)
                                    {
                                        Property<string> prop = new Property<string>();
                                        prop.Name = name;
                                        prop.Value = value;
                                        item.ItemProperties.Add(prop);
                                    }
                                }
                                else if (type == typeof(int))
                                {
                                    if (string.IsNullOrEmpty(value) == false)
                                    {
                                        Int32 valueInt;

                                        // TryParse uses the current culture: "42" adds
                                        // Property<int> 42, while "4x2" throws with the name and
                                        // text in the message.
                                        if (Int32.TryParse(value, out valueInt) == true)
                                        {
                                            Property<int> prop = new Property<int>();
                                            prop.Name = name;
                                            prop.Value = valueInt;
                                            item.ItemProperties.Add(prop);
                                        }
                                        else
                                        {
                                            throw new Exception(String.Format("Invalid Format. Property: {0} Value: {1}", name, value));
                                        }
                                    }
                                }
                                else if (type == typeof(Int64))
                                {
                                    if (string.IsNullOrEmpty(value) == false)
                                    {
                                        Int64 valueLong;

                                        if (Int64.TryParse(value, out valueLong) == true)
                                        {
                                            Property<Int64> prop = new Property<Int64>();
                                            prop.Name = name;
                                            prop.Value = valueLong;
                                            item.ItemProperties.Add(prop);
                                        }
                                        else
                                        {
                                            throw new Exception(String.Format("Invalid Format. Property: {0} Value: {1}", name, value));
                                        }
                                    }
                                }
                                else if (type == typeof(DateTime))
                                {
                                    if (string.IsNullOrEmpty(value) == false)
                                    {
                                        DateTime valueDateTime;

                                        // Dates are written in the round-trip ("o") form, which keeps
                                        // fractions of a second and the Kind. Values stored earlier in
                                        // the current culture's form still parse as before.
                                        if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.RoundtripKind, out valueDateTime) == true)
                                        {
                                            Property<DateTime> prop = new Property<DateTime>();
                                            prop.Name = name;
                                            prop.Value = valueDateTime;
                                            item.ItemProperties.Add(prop);
                                        }
                                        else
                                        {
                                            throw new Exception(String.Format("Invalid Format. Property: {0} Value: {1}", name, value));
                                        }
                                    }
                                }
                                else if (type == typeof(List<string>))
                                {
                                    // Walks from the InputProperty start tag through its Item
                                    // children until the InputProperty end tag, collecting each
                                    // non-empty text node. Indentation is a Whitespace node rather
                                    // than Text, so it is not collected. For example,
                                    // <Item>a</Item><Item></Item><Item>b</Item> yields a and b.
                                    var valueList = new List<String>();

                                    while ((reader.Name != "InputProperty") || (reader.NodeType != XmlNodeType.EndElement))
                                    {
                                        // A self-closing InputProperty has no end tag, so the loop would
                                        // otherwise read past it. An empty Item element is passed over
                                        // and the loop goes on to later items.
                                        if ((reader.IsEmptyElement == true) && (reader.Name == "InputProperty"))
                                        {
                                            break;
                                        }

                                        if ((reader.NodeType == XmlNodeType.Text) && (String.IsNullOrEmpty(reader.Value) == false))
                                        {
                                            valueList.Add(reader.Value);
                                        }

                                        reader.Read();
                                    }

                                    // An empty list adds no property, just as empty scalar values
                                    // add none.
                                    if (valueList.Count > 0)
                                    {
                                        Property<List<String>> prop = new Property<List<String>>();
                                        prop.Name = name;
                                        prop.Value = valueList;
                                        item.ItemProperties.Add(prop);
                                    }
                                }
                                else if (type == typeof(List<Int32>))
                                {
                                    var valueList = new List<Int32>();

                                    // The reader begins on the InputProperty start tag, and that
                                    // node's Element type keeps the condition true. Here the loop
                                    // stops at any self-closing element, whether it is the
                                    // InputProperty itself or an empty Item.
                                    while ((reader.Name != "InputProperty") || (reader.NodeType != XmlNodeType.EndElement))
                                    {
                                        if (reader.IsEmptyElement == true)
                                        {
                                            break;
                                        }

                                        if ((reader.NodeType == XmlNodeType.Text) && (string.IsNullOrEmpty(reader.Value) == false))
                                        {
                                            Int32 valueInt;

                                            // Each Item's text must parse as Int32 under the
                                            // current culture, or the whole read throws.
                                            if (Int32.TryParse(reader.Value, out valueInt) == true)
                                            {
                                                valueList.Add(valueInt);
                                            }
                                            else
                                            {
                                                throw new Exception(String.Format("Invalid Format. Property: {0} Value: {1}", name, value));
                                            }
                                        }

                                        reader.Read();
                                    }

                                    if (valueList.Count > 0)
                                    {
                                        Property<List<Int32>> prop = new Property<List<Int32>>();
                                        prop.Name = name;
                                        prop.Value = valueList;
                                        item.ItemProperties.Add(prop);
                                    }
                                }
                                else if (type == typeof(List<Int64>))
                                {
                                    var valueList = new List<Int64>();

                                    // Same walk as the List<Int32> loop, with Int64 parsing.
                                    while ((reader.Name != "InputProperty") || (reader.NodeType != XmlNodeType.EndElement))
                                    {
                                        if (reader.IsEmptyElement == true)
                                        {
                                            break;
                                        }

                                        if ((reader.NodeType == XmlNodeType.Text) && (string.IsNullOrEmpty(reader.Value) == false))
                                        {
                                            Int64 valueLong;

                                            if (Int64.TryParse(reader.Value, out valueLong) == true)
                                            {
                                                valueList.Add(valueLong);
                                            }
                                            else
                                            {
                                                throw new Exception(String.Format("Invalid Format. Property: {0} Value: {1}", name, value));
                                            }
                                        }

                                        reader.Read();
                                    }

                                    if (valueList.Count > 0)
                                    {
                                        Property<List<Int64>> prop = new Property<List<Int64>>();
                                        prop.Name = name;
                                        prop.Value = valueList;
                                        item.ItemProperties.Add(prop);
                                    }
                                }
                                else if (type == typeof(List<DateTime>))
                                {
                                    var valueList = new List<DateTime>();

                                    while ((reader.Name != "InputProperty") || (reader.NodeType != XmlNodeType.EndElement))
                                    {
                                        if (reader.IsEmptyElement == true)
                                        {
                                            break;
                                        }

                                        if ((reader.NodeType == XmlNodeType.Text) && (string.IsNullOrEmpty(reader.Value) == false))
                                        {
                                            DateTime valueDateTime;

                                            // Items are parsed with the same culture and
                                            // RoundtripKind rules as single DateTime values, so
                                            // items written in "o" form keep their Kind.
                                            if (DateTime.TryParse(reader.Value, CultureInfo.CurrentCulture, DateTimeStyles.RoundtripKind, out valueDateTime) == true)
                                            {
                                                valueList.Add(valueDateTime);
                                            }
                                            else
                                            {
                                                throw new Exception(String.Format("Invalid Format. Property: {0} Value: {1}", name, value));
                                            }
                                        }

                                        reader.Read();
                                    }

                                    if (valueList.Count > 0)
                                    {
                                        Property<List<DateTime>> prop = new Property<List<DateTime>>();
                                        prop.Name = name;
                                        prop.Value = valueList;
                                        item.ItemProperties.Add(prop);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the ItemProperties array of a JSON item or child object. A missing or non-array
        /// token gives an empty list, and entries that are not objects are skipped. Each object's
        /// ValueType is lowercased before GetProperty, so "Int32" and "int32" reach the same case.
        /// </summary>
        public static List<AbstractProperty> DeserializeProperties(JObject jsonObject)
        {
            var properties = new List<AbstractProperty>();

            JToken itemPropertiesToken = jsonObject["ItemProperties"];

            if (itemPropertiesToken != null && itemPropertiesToken.Type == JTokenType.Array)
            {
                foreach (var token in itemPropertiesToken)
                {
                    var propObject = token as JObject;

                    if (propObject != null)
                    {
                        // Every property object must carry ValueType, Name and Value keys for
                        // GetProperty to build it.
                        AbstractProperty prop = GetProperty(propObject["ValueType"].Value<string>().ToLower(), propObject);

                        properties.Add(prop);
                    }
                }
            }

            return properties;
        }

        private static string RemoveInvalidXMLChars(string text)
        {
            // Null or empty text becomes the empty string, so SerializeProperties gets a non-null
            // string to write.
            if (string.IsNullOrEmpty(text)) return "";

            return _invalidXMLChars.Replace(text, "");
        }

        /// <summary>
        /// Builds one typed property from a JSON object and a type name. A JSON array Value selects
        /// the list types, keyed as list&lt;elementtype&gt;. Any other Value is read as a single
        /// string and parsed by scalar name. Unknown names throw NotSupportedException, and parse
        /// errors propagate to the caller.
        /// </summary>
        private static AbstractProperty GetProperty(string typeName, JObject propObject)
        {
            var name = propObject[NameProperty].Value<string>();

            if (propObject[ValueProperty] is JArray)
            {
                var values = propObject[ValueProperty] as JArray;

                // The list keys are matched after lowercasing here. The scalar switch below relies
                // on the caller having lowercased the name already.
                switch (typeName.ToLower())
                {
                    case "list<string>":
                        var stringValues = new List<string>();

                        // Null tokens and empty strings are skipped in every list case, so the
                        // array "a", null, "" gives a one-element list.
                        foreach (var tkn in values)
                        {
                            if (tkn != null && String.IsNullOrEmpty(tkn.Value<string>()) == false)
                            {
                                stringValues.Add(tkn.Value<string>());
                            }
                        }

                        return new Property<List<string>> { Name = name, Value = stringValues };

                    case "list<int32>":
                        var intValues = new List<int>();

                        foreach (var tkn in values)
                        {
                            if (tkn != null && String.IsNullOrEmpty(tkn.Value<string>()) == false)
                            {
                                // Number tokens are turned into their string form and parsed back,
                                // so both 5 and "5" give 5. Integer parsing uses the current
                                // culture.
                                intValues.Add(int.Parse(tkn.Value<string>()));
                            }
                        }

                        return new Property<List<int>> { Name = name, Value = intValues };

                    case "list<boolean>":
                        var boolValues = new List<bool>();

                        foreach (var tkn in values)
                        {
                            if (tkn != null && String.IsNullOrEmpty(tkn.Value<string>()) == false)
                            {
                                boolValues.Add(bool.Parse(tkn.Value<string>()));
                            }
                        }

                        return new Property<List<bool>> { Name = name, Value = boolValues };

                    case "list<double>":
                        var doubleValues = new List<double>();

                        foreach (var tkn in values)
                        {
                            if (tkn != null && String.IsNullOrEmpty(tkn.Value<string>()) == false)
                            {
                                // Invariant culture here, so "2.5" parses as 2.5 under a culture
                                // that uses a comma as the decimal separator.
                                doubleValues.Add(double.Parse(tkn.Value<string>(), CultureInfo.InvariantCulture));
                            }
                        }

                        return new Property<List<double>> { Name = name, ObjectValue = doubleValues };

                    case "list<long>":
                        var longValues = new List<long>();

                        foreach (var tkn in values)
                        {
                            if (tkn != null && String.IsNullOrEmpty(tkn.Value<string>()) == false)
                            {
                                longValues.Add(long.Parse(tkn.Value<string>()));
                            }
                        }

                        return new Property<List<long>> { Name = name, Value = longValues };

                    case "list<datetime>":
                        var dateValues = new List<DateTime>();

                        foreach (var tkn in values)
                        {
                            if (tkn != null && String.IsNullOrEmpty(tkn.Value<string>()) == false)
                            {
                                // DateTime.Parse takes the current culture and default styles,
                                // unlike the XML reader's RoundtripKind parsing.
                                dateValues.Add(DateTime.Parse(tkn.Value<string>()));
                            }
                        }

                        return new Property<List<DateTime>> { Name = name, Value = dateValues };

                    case "list<decimal>":
                        var decValues = new List<decimal>();

                        foreach (var tkn in values)
                        {
                            if (tkn != null && String.IsNullOrEmpty(tkn.Value<string>()) == false)
                            {
                                decValues.Add(decimal.Parse(tkn.Value<string>(), CultureInfo.InvariantCulture));
                            }
                        }

                        return new Property<List<decimal>> { Name = name, Value = decValues };

                    case "list<guid>":
                        var guidValues = new List<Guid>();

                        foreach (var tkn in values)
                        {
                            if (tkn != null && String.IsNullOrEmpty(tkn.Value<string>()) == false)
                            {
                                guidValues.Add(Guid.Parse(tkn.Value<string>()));
                            }
                        }

                        return new Property<List<Guid>> { Name = name, Value = guidValues };

                    case "list<byte[]>":
                        var byteValues = new List<byte[]>();

                        foreach (var tkn in values)
                        {
                            if (tkn != null && String.IsNullOrEmpty(tkn.Value<string>()) == false)
                            {
                                // Each element is its own base64 string, decoded to a separate
                                // byte array.
                                byteValues.Add(Convert.FromBase64String(tkn.Value<string>()));
                            }
                        }

                        return new Property<List<byte[]>> { Name = name, Value = byteValues };

                    default:
                        throw new NotSupportedException("Type '" + typeName + "' not supported.");
                }
            }

            // Must be single value property
            var value = propObject[ValueProperty].Value<string>();

            // A JSON null Value gives a null string here. The string case stores it as it is,
            // while the parsing cases throw on it.
            switch (typeName)
            {
                case "string":
                    return new Property<string> { Name = name, Value = value };

                case "int32":
                    return new Property<int> { Name = name, Value = int.Parse(value) };

                // Scalar names mix styles: int32 for Int32 but long for Int64, matching the
                // list<int32> and list<long> keys above.
                case "long":
                    return new Property<long> { Name = name, Value = long.Parse(value) };

                case "boolean":
                    return new Property<bool> { Name = name, Value = bool.Parse(value) };

                case "guid":
                    return new Property<Guid> { Name = name, Value = Guid.Parse(value) };

                case "byte[]":
                    // The value is base64 text, decoded in the same way as RawData.
                    return new Property<byte[]> { Name = name, Value = Convert.FromBase64String(value) };

                case "datetime":
                    // DateTime.Parse and the integer Parse calls use the current culture; double and
                    // decimal text is read as invariant, so "1.5" is 1.5 under any culture.
                    return new Property<DateTime> { Name = name, Value = DateTime.Parse(value) };

                case "double":
                    return new Property<double> { Name = name, Value = double.Parse(value, CultureInfo.InvariantCulture) };

                case "decimal":
                    return new Property<decimal> { Name = name, Value = decimal.Parse(value, CultureInfo.InvariantCulture) };

                default:
                    throw new NotSupportedException("Type '" + typeName + "' not supported.");
            }
        }
    }
}
