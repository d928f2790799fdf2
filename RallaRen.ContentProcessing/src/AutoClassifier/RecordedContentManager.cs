/*
 * Converts item properties to and from a small XML form and back. SerializeProperties writes a
 * Document element that holds one InputProperty per property, giving its name and CLR type name
 * plus either a value attribute, Item child elements for generic collections, or CDATA text for
 * the body. ReadItemFromString walks that XML with a forward-only reader, resolves each type name
 * and rebuilds typed Property objects into a new Item; ReadItemFromFile loads the file text first.
 * Both directions rely on the same element and attribute names, so a change to one side needs the
 * matching change on the other.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace RallaRen.ContentProcessing.AutoClassifier
{
    public static class RecordedContentManager
    {
        // Note. This currently only supports reading a single item in the file
	    public static Item ReadItemFromString(string xml)
        {
            // Every InputProperty start element at any depth of the input goes into this one Item;
            // an InputProperty whose type cannot be resolved, or is not one of the handled types,
            // is skipped without error, so the returned Item may hold no properties at all.
            Item myNewItem = new RallaRen.ContentProcessing.AutoClassifier.Item();

            myNewItem.ItemProperties = new List<AbstractProperty>();
            using (StringReader sr = new StringReader(xml))
            {
                using (XmlReader xmlReader = XmlReader.Create(sr))
                {
                    while (xmlReader.Read())
                    {

                        if (xmlReader.IsStartElement("InputProperty"))
                        {
                            // Both attributes must be present; an InputProperty that lacks either
                            // one is ignored entirely.
                            if (xmlReader.GetAttribute("name") != null && xmlReader.GetAttribute("type") != null)
                            {
                                string sInputName = xmlReader.GetAttribute("name");
                                // The type attribute is expected to be a full CLR type name, such
                                // as System.Int32 or the generic name SerializeProperties writes
                                // from GetType().FullName; Type.GetType returns null for a name it
                                // cannot resolve, and null matches no branch below.
                                Type typeInputType = Type.GetType(xmlReader.GetAttribute("type"));


                                // The body is matched case-insensitively and is read from the
                                // element's text content, where SerializeProperties puts it as
                                // CDATA, whatever type is declared; ReadElementContentAsString
                                // also moves the reader past the end of the element.
                                if (sInputName.ToLower() == "body")
                                {
                                    RallaRen.ContentProcessing.AutoClassifier.Property<string> newProp = new RallaRen.ContentProcessing.AutoClassifier.Property<string>();
                                    newProp.Name = sInputName;
                                    newProp.Value = xmlReader.ReadElementContentAsString();
                                    myNewItem.ItemProperties.Add(newProp);
                                }
                                else
                                {

                                    // Scalar values come from the value attribute; for list types
                                    // this attribute is normally absent, so value stays null.
                                    String value = xmlReader.GetAttribute("value");

                                    if (typeInputType == typeof(String))
                                    {
                                        // An empty or missing value produces no property at all
                                        // rather than an empty string property.
                                        if (!String.IsNullOrEmpty(value))
                                        {
                                            RallaRen.ContentProcessing.AutoClassifier.Property<string> newProp = new RallaRen.ContentProcessing.AutoClassifier.Property<string>();
                                            newProp.Name = sInputName;
                                            newProp.Value = value;
                                            myNewItem.ItemProperties.Add(newProp);
                                        }
                                    }
                                    else if (typeInputType == typeof(int))
                                    {
                                        if (!String.IsNullOrEmpty(value))
                                        {
                                            int intValue;
                                            // A value that does not parse as an int, for example
                                            // "12a", stops the whole read with an
                                            // ApplicationException instead of skipping the
                                            // property; the long and DateTime branches behave the
                                            // same way.
                                            if (int.TryParse(value, out intValue))
                                            {
                                                RallaRen.ContentProcessing.AutoClassifier.Property<int> newProp = new RallaRen.ContentProcessing.AutoClassifier.Property<int>();
                                                newProp.Name = sInputName;
                                                newProp.Value = intValue;
                                                myNewItem.ItemProperties.Add(newProp);
                                            }
                                            else
                                            {
                                                throw new ApplicationException(String.Format("Invalid Format. Property: {0} Value: {1}", sInputName, value));
                                            }
                                        }

                                    }

                                    else if (typeInputType == typeof(long))
                                    {
                                        if (!String.IsNullOrEmpty(value))
                                        {
                                            long longValue;
                                            if (long.TryParse(value, out longValue))
                                            {
                                                RallaRen.ContentProcessing.AutoClassifier.Property<long> newProp = new RallaRen.ContentProcessing.AutoClassifier.Property<long>();
                                                newProp.Name = sInputName;
                                                newProp.Value = longValue;
                                                myNewItem.ItemProperties.Add(newProp);
                                            }
                                            else
                                                throw new ApplicationException(String.Format("Invalid Format. Property: {0} Value: {1}", sInputName, value));
                                        }

                                    }

                                    else if (typeInputType == typeof(DateTime))
                                    {
                                        if (!String.IsNullOrEmpty(value))
                                        {
                                            DateTime dateValue;
                                            // DateTime.TryParse uses the current culture, as does
                                            // the ToString call SerializeProperties uses to write
                                            // the value, so the text reads back only when both
                                            // sides run under compatible cultures.
                                            if (DateTime.TryParse(value, out dateValue))
                                            {
                                                RallaRen.ContentProcessing.AutoClassifier.Property<DateTime> newProp = new RallaRen.ContentProcessing.AutoClassifier.Property<DateTime>();
                                                newProp.Name = sInputName;
                                                newProp.Value = dateValue;
                                                myNewItem.ItemProperties.Add(newProp);
                                            }
                                            else
                                                throw new ApplicationException(String.Format("Invalid Format. Property: {0} Value: {1}", sInputName, value));
                                        }

                                    }
                                    else if (typeInputType == typeof(List<string>))
                                    {
                                        List<string> list = new List<string>();

                                        // Steps forward from the InputProperty start tag through
                                        // its Item children and collects each non-empty text node
                                        // until the matching end tag; whitespace from indentation
                                        // is a Whitespace node, not Text, so it is passed over. A
                                        // self-closing InputProperty has no end tag, so the
                                        // empty-element check ends the loop there. For an element
                                        // holding Item a and Item b, the list becomes [a, b].
                                        while ((xmlReader.Name != "InputProperty" || xmlReader.NodeType != XmlNodeType.EndElement))
                                        {
                                            if (xmlReader.IsEmptyElement && xmlReader.Name == "InputProperty")
                                                break;
                                            if (xmlReader.NodeType == XmlNodeType.Text)
                                                if (!String.IsNullOrEmpty(xmlReader.Value))
                                                    list.Add(xmlReader.Value);
                                            xmlReader.Read();
                                        }

                                        // An element with no item text yields no property, so an
                                        // empty list written by SerializeProperties comes back as
                                        // no property.
                                        if (list.Count > 0)
                                        {
                                            Property<List<string>> newProp = new Property<List<string>>();
                                            newProp.Name = sInputName;
                                            newProp.Value = list;
                                            myNewItem.ItemProperties.Add(newProp);
                                        }
                                    }
                                    else if (typeInputType == typeof(List<int>))
                                    {
                                        List<int> list = new List<int>();

                                        while ((xmlReader.Name != "InputProperty" || xmlReader.NodeType != XmlNodeType.EndElement))
                                        {
                                            // Unlike the string-list loop, this one stops at any
                                            // empty element, so a self-closing Item child ends the
                                            // scan as well as a self-closing InputProperty.
                                            if (xmlReader.IsEmptyElement)
                                                break;
                                            if (xmlReader.NodeType == XmlNodeType.Text)
                                                if (!String.IsNullOrEmpty(xmlReader.Value))
                                                {
                                                    int intValue;
                                                    // Each entry must parse as an int; one entry that
                                                    // does not parse throws, and no Item is returned.
                                                    if (int.TryParse(xmlReader.Value, out intValue))
                                                        list.Add(intValue);
                                                    else
                                                        throw new ApplicationException(String.Format("Invalid Format. Property: {0} Value: {1}", sInputName, value));
                                                }
                                            xmlReader.Read();
                                        }

                                        if (list.Count > 0)
                                        {
                                            Property<List<int>> newProp = new Property<List<int>>();
                                            newProp.Name = sInputName;
                                            newProp.Value = list;
                                            myNewItem.ItemProperties.Add(newProp);
                                        }
                                    }

                                    else if (typeInputType == typeof(List<long>))
                                    {
                                        List<long> list = new List<long>();

                                        // Same forward scan as the int list, with each text node
                                        // parsed as a long.
                                        while ((xmlReader.Name != "InputProperty" || xmlReader.NodeType != XmlNodeType.EndElement))
                                        {
                                            if (xmlReader.IsEmptyElement)
                                                break;
                                            if (xmlReader.NodeType == XmlNodeType.Text)
                                                if (!String.IsNullOrEmpty(xmlReader.Value))
                                                {
                                                    long longValue;
                                                    if (long.TryParse(xmlReader.Value, out longValue))
                                                        list.Add(longValue);
                                                    else
                                                        throw new ApplicationException(String.Format("Invalid Format. Property: {0} Value: {1}", sInputName, value));
                                                }
                                            xmlReader.Read();
                                        }

                                        if (list.Count > 0)
                                        {
                                            Property<List<long>> newProp = new Property<List<long>>();
                                            newProp.Name = sInputName;
                                            newProp.Value = list;
                                            myNewItem.ItemProperties.Add(newProp);
                                        }
                                    }

                                    else if (typeInputType == typeof(List<DateTime>))
                                    {
                                        List<DateTime> list = new List<DateTime>();

                                        while ((xmlReader.Name != "InputProperty" || xmlReader.NodeType != XmlNodeType.EndElement))
                                        {
                                            if (xmlReader.IsEmptyElement)
                                                break;
                                            if (xmlReader.NodeType == XmlNodeType.Text)
                                                if (!String.IsNullOrEmpty(xmlReader.Value))
                                                {
                                                    DateTime dateValue;
                                                    // Each entry is parsed with the current culture,
                                                    // like the single DateTime value above.
                                                    if (DateTime.TryParse(xmlReader.Value, out dateValue))
                                                        list.Add(dateValue);
                                                    else
                                                        throw new ApplicationException(String.Format("Invalid Format. Property: {0} Value: {1}", sInputName, value));
                                                }
                                            xmlReader.Read();
                                        }

                                        if (list.Count > 0)
                                        {
                                            Property<List<DateTime>> newProp = new Property<List<DateTime>>();
                                            newProp.Name = sInputName;
                                            newProp.Value = list;
                                            myNewItem.ItemProperties.Add(newProp);
                                        }
                                    }

                                }
                            }

                        }

                    }
                }
            }
            return myNewItem;

        }
        /// <summary>
        /// File.ReadAllText detects the encoding from a byte order mark and otherwise reads UTF-8;
        /// any I/O exception passes to the caller.
        /// </summary>
        public static Item ReadItemFromFile(string fileName)
        {
            string xml = File.ReadAllText(fileName);
            return ReadItemFromString(xml);
        }

        /// <summary>
        /// For callers that do not need the file name and extension gathered during serialization;
        /// both locals start as null and their results are thrown away.
        /// </summary>
        public static string SerializeProperties(List<AbstractProperty> properties)
        {
            string outFilename = null;
            string outExtension = null;
            return SerializeProperties(properties, ref outFilename, ref outExtension);
        }

        /// <summary>
        /// fileName and extension are in-out values: each property named filename adds a prefix to
        /// fileName, and the last property named filetype sets extension, with both names matched
        /// case-insensitively while the XML is built.
        /// </summary>
        public static string SerializeProperties(List<AbstractProperty> properties, ref string fileName, ref string extension)
        {
            StringBuilder stringBuilder = new StringBuilder();
            XmlWriterSettings xmlwritersettings = new XmlWriterSettings();
            // Indentation adds whitespace nodes between elements, which ReadItemFromString steps
            // over because it only acts on InputProperty start elements and, inside lists, on text
            // nodes.
            xmlwritersettings.Indent = true;
            xmlwritersettings.IndentChars = " ";
            xmlwritersettings.Encoding = Encoding.UTF8;
            xmlwritersettings.OmitXmlDeclaration = true;

            using (XmlWriter xmlWriter = XmlWriter.Create(stringBuilder, xmlwritersettings))
            {
              
                xmlWriter.WriteStartElement("Document");
                xmlWriter.WriteStartElement("InputProperties");
                foreach (AbstractProperty itemProperty in properties)
                {
                    // For a filename value of report.docx and an incoming fileName of "old",
                    // fileName becomes "[report.docx] - old"; a null incoming value gives
                    // "[report.docx] - ".
                    if (itemProperty.Name.ToLower() == "filename")
                        fileName = String.Format("[{0}] - {1}", (string)itemProperty.ObjectValue, fileName);
                    else if (itemProperty.Name.ToLower() == "filetype")
                        extension = (string)itemProperty.ObjectValue;
                    xmlWriter.WriteStartElement("InputProperty");

                    // A null value cannot be typed or written, so it fails the whole call; the
                    // exception leaves the using block, which disposes the writer, and no string
                    // is returned.
                    if (itemProperty.ObjectValue == null)
                    {
                        throw new ApplicationException(String.Format("Invalid Property: {0} Submitted. Object Value Null", itemProperty.Name));
                    }

                    xmlWriter.WriteAttributeString("name", itemProperty.Name);
                    // ReadItemFromString passes this FullName to Type.GetType, and it rebuilds
                    // only the types it has a branch for.
                    xmlWriter.WriteAttributeString("type", itemProperty.ObjectValue.GetType().FullName);

                    // An empty ToString result is written as value=""; the reader turns it into an
                    // empty body for a property named body, and it skips any other string property
                    // whose value is empty.
                    if (string.IsNullOrEmpty(itemProperty.ObjectValue.ToString()))
                        xmlWriter.WriteAttributeString("value", "");
                    else
                    {
                        // Any generic type is treated as a sequence and written as one Item child
                        // per element, each from that element's ToString after filtering.
                        if (itemProperty.ObjectValue.GetType().IsGenericType)
                        {
                            foreach (object itemElement in (IEnumerable)itemProperty.ObjectValue)
                            {
                                string tmpValue = itemElement.ToString();
                                if (tmpValue == null)
                                    tmpValue = "";

                                tmpValue = RemoveInvalidXMLChars(tmpValue);

                                xmlWriter.WriteElementString("Item", tmpValue);

                            }

                        }
                        else
                        {
                            // The body goes into CDATA element content instead of an attribute,
                            // and ReadItemFromString reads it back with
                            // ReadElementContentAsString.
                            if (itemProperty.Name.ToLower() == "body")
                            {
                                xmlWriter.WriteCData(RemoveInvalidXMLChars(itemProperty.ObjectValue.ToString()));
                            }
                            else
                            {
                                xmlWriter.WriteAttributeString("value", RemoveInvalidXMLChars(itemProperty.ObjectValue.ToString()));
                            }
                        }
                    }
                    xmlWriter.WriteEndElement();
                }
                // Closes InputProperties, then Document.
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
            }
            // The builder is read after the using block, so the writer has been disposed and has
            // flushed all buffered output into it.
            return stringBuilder.ToString();

        }

        /// <summary>
        /// Null and empty input both give an empty string, so the result is never null; other text
        /// has each matched character deleted, so "a", then U+0001, then "b" becomes "ab".
        /// </summary>
        public static string RemoveInvalidXMLChars(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return _invalidXMLChars.Replace(text, "");
        }

        /// <summary>
        /// Matches three cases: a low surrogate with no high surrogate before it; a high surrogate
        /// with no low surrogate after it; single characters from the C0 controls except tab, line
        /// feed and carriage return, plus DEL, the C1 range, U+FEFF, U+FFFE and U+FFFF. A correctly
        /// paired surrogate survives, and one compiled instance serves all calls.
        /// </summary>
        private static Regex _invalidXMLChars = new Regex(
            @"(?<![\uD800-\uDBFF])[\uDC00-\uDFFF]" +
            @"|[\uD800-\uDBFF](?![\uDC00-\uDFFF])" +
            @"|[\x00-\x08\x0B\x0C\x0E-\x1F\x7F-\x9F\uFEFF\uFFFE\uFFFF]",
            RegexOptions.Compiled);
    }
}
