/*
 * Keeps font substitution entries in memory and tracks pending changes to them. mappedFonts holds
 * the committed entries, temporaryFonts holds pending additions and edits, and deletedFonts holds
 * entries removed since the last undo. The static constructor loads FontMapping.config through
 * GetFonts, so if that load fails, the first use of the class throws a type initialization error.
 * UndoChanges discards pending work. PublishChanges backs up the file, merges the pending entries
 * and rewrites it, while GetStreamFontMapping renders the same XML to memory without committing
 * anything. ParseResourceFromXap reads font references out of a separate XML document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using RallaRen.PreviewGen.Logging;

namespace FontMappingEditor
{
    /// <summary>
    /// Holds the font mappings read from the FontMapping.config file and the pending changes to them
    /// </summary>
    internal static class MappingImpl
    {

        /// <summary>
        /// Committed entries. AddFontEntry strips spaces from keys, but AddFont uses the name as
        /// read; the two agree because every writer here stores Name without spaces.
        /// </summary>
        public static SortedDictionary<string, FontProperties> mappedFonts;
        /// <summary>
        /// Keyed by the name exactly as passed to UnmapFont, spaces kept; UndoChanges strips them
        /// again when restoring.
        /// </summary>
        public static SortedDictionary<string, FontProperties> deletedFonts;
        /// <summary>
        /// Candidate replacement families; isSupported returns a position in this array.
        /// </summary>
        public static string[] SupportedFonts;
        public static string inputFilePath;
        public static string outputFilePath;
        /// <summary>
        /// Pending entries keyed by OriginalFontName as given, spaces kept; they reach mappedFonts
        /// only through PublishChanges.
        /// </summary>
        public static SortedDictionary<string, FontProperties> temporaryFonts;
        public static bool Submit;

        static MappingImpl()
        {
            inputFilePath = string.Empty;
            outputFilePath = string.Empty;
            Submit = false;
            try
            {
                // Reading user settings can throw, so any failure leaves Submit false and is only
                // logged.
                Submit = Properties.Settings.Default.checkBox;
            }
            catch (Exception ex)
            {
                Submit = false;
                Log.Error("Error retrieving checkBox value, default values apply.");
                Log.Error(ex.Message);
            }
            temporaryFonts = new SortedDictionary<string, FontProperties>();
            deletedFonts = new SortedDictionary<string, FontProperties>();
            SupportedFonts = new string[]
            {
                "Arial",
                "Arial Black",
                "Comic Sans MS",
                "Courier New",
                "Georgia",
                "Lucida Grande",
                "Lucida Grande Unicode",
                "Times New Roman",
                "Trebuchet MS",
                "Verdana"
            };
            try
            {
                // The relative name resolves against the working directory, so the tool must start
                // in the folder that holds the config.
                GetFonts("FontMapping.config");
            }
            catch (Exception loadException)
            {
                // Rethrowing from a static constructor means every later access to MappingImpl
                // fails too, not only the first.
                throw loadException;
            }
        }

        /// <summary>
        /// Linear, case-sensitive exact match that returns the array position, e.g. "Georgia" gives
        /// 4 while "georgia" or "Georgia " gives -1.
        /// </summary>
        public static int isSupported(string fontName)
        {
            for (int i = 0; i < SupportedFonts.Length; i++)
            {
                if (SupportedFonts[i] == fontName)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Only the argument has its spaces stripped, so "Times New Roman" matches the key
        /// "TimesNewRoman"; a null name throws inside the try, is logged and returns false.
        /// </summary>
        public static bool isMapped(string font)
        {
            try
            {
                if (mappedFonts.ContainsKey(font.Replace(" ", "")))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error("mappedFonts error " + ex.ToString());
                return false;
            }
            return false;
        }

        /// <summary>
        /// Like isMapped, spaces are stripped before the names are compared. A null name returns
        /// false.
        /// </summary>
        public static bool isTemporary(string font)
        {
            try
            {
                // Keys here may still contain spaces, so every key is scanned and stripped instead
                // of using ContainsKey.
                if (temporaryFonts.Keys.Any(key => key.Replace(" ", "") == font.Replace(" ", "")))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error("TemporaryFonts error " + ex.ToString());
                return false;
            }
            return false;
        }

        public static void UnmapFont(string originalName)
        {
            // Throws KeyNotFoundException when the stripped name is not mapped, before anything is
            // removed.
            FontProperties value = mappedFonts[originalName.Replace(" ", "")];
            mappedFonts.Remove(originalName.Replace(" ", ""));
            // If the same name is unmapped twice, the first saved value is kept for undo.
            if (!deletedFonts.ContainsKey(originalName))
            {
                deletedFonts.Add(originalName, value);
            }
        }

        public static void UndoChanges()
        {
            // Pending edits are simply dropped, while removed entries are put back under their
            // space-stripped key.
            temporaryFonts.Clear();
            foreach (string key in deletedFonts.Keys)
            {
                // An entry re-added since it was deleted is kept, not overwritten with the deleted
                // value.
                if (!mappedFonts.ContainsKey(key.Replace(" ", "")))
                {
                    mappedFonts.Add(key.Replace(" ", ""), deletedFonts[key]);
                }
            }
            deletedFonts.Clear();
        }

        /// <summary>
        /// The name is used as the key unchanged, and an existing key wins, so a repeated Font in
        /// the file keeps its first occurrence.
        /// </summary>
        public static void AddFont(string name, string replacement, string weight, string style, float sizeAdjust, float scalex)
        {
            FontProperties value = default(FontProperties);
            value.OriginalFontName = name;
            value.Replacement = replacement;
            value.SizeAdjust = sizeAdjust;
            value.XScale = scalex;
            value.Style = style;
            value.Weight = weight;
            if (!mappedFonts.ContainsKey(name))
            {
                mappedFonts.Add(name, value);
            }
        }

        /// <summary>
        /// Builds the union of the Font entries of both files, and the first file wins when the
        /// same OriginalFontName appears in both. The result goes to outputFilePath, not to either
        /// input, so outputFilePath must be set before calling.
        /// </summary>
        public static void MergeFontMapping(string filename1, string filename2)
        {
            Dictionary<string, FontProperties> dictionary = new Dictionary<string, FontProperties>();
            using (StreamReader streamReader = new StreamReader(filename1))
            {
                XDocument xDocument = XDocument.Parse(streamReader.ReadToEnd());
                // Only a root named FontMapping is accepted, and any other root is rejected before
                // entries are read.
                if (xDocument == null || xDocument.Root == null || xDocument.Root.Name == null || xDocument.Root.Name.ToString() != "FontMapping")
                {
                    throw new Exception("Invalid settings file: Root element 'FontMapping' not found.");
                }
                // Descendants also reaches nested elements; a Font element is taken only with
                // exactly six attributes, so one with five or seven is skipped without notice.
                foreach (XElement item in xDocument.Root.Descendants())
                {
                    if (!(item.Name != "Font") && item.Attributes().Count() == 6)
                    {
                        FontProperties value = default(FontProperties);
                        value.OriginalFontName = item.Attribute(XName.Get("Name")).Value;
                        value.Replacement = item.Attribute(XName.Get("Replacement")).Value;
                        // Parsed with the current culture, the same culture-sensitive formatting
                        // that ToString uses when the files are written.
                        value.SizeAdjust = float.Parse(item.Attribute(XName.Get("SizeAdjust")).Value);
                        value.XScale = float.Parse(item.Attribute(XName.Get("ScaleX")).Value);
                        value.Style = item.Attribute(XName.Get("Style")).Value;
                        value.Weight = item.Attribute(XName.Get("Weight")).Value;
                        if (!dictionary.ContainsKey(value.OriginalFontName))
                        {
                            dictionary.Add(value.OriginalFontName, value);
                        }
                    }
                }
            }
            // Entries from the second file only fill in names the first file lacked.
            using (StreamReader secondReader = new StreamReader(filename2))
            {
                XDocument secondDocument = XDocument.Parse(secondReader.ReadToEnd());
                if (secondDocument == null || secondDocument.Root == null || secondDocument.Root.Name == null || secondDocument.Root.Name.ToString() != "FontMapping")
                {
                    throw new Exception("Invalid settings file: Root element 'FontMapping' not found.");
                }
                foreach (XElement secondItem in secondDocument.Root.Descendants())
                {
                    if (!(secondItem.Name != "Font") && secondItem.Attributes().Count() == 6)
                    {
                        FontProperties secondValue = default(FontProperties);
                        secondValue.OriginalFontName = secondItem.Attribute(XName.Get("Name")).Value;
                        secondValue.Replacement = secondItem.Attribute(XName.Get("Replacement")).Value;
                        secondValue.SizeAdjust = float.Parse(secondItem.Attribute(XName.Get("SizeAdjust")).Value);
                        secondValue.XScale = float.Parse(secondItem.Attribute(XName.Get("ScaleX")).Value);
                        secondValue.Style = secondItem.Attribute(XName.Get("Style")).Value;
                        secondValue.Weight = secondItem.Attribute(XName.Get("Weight")).Value;
                        if (!dictionary.ContainsKey(secondValue.OriginalFontName))
                        {
                            dictionary.Add(secondValue.OriginalFontName, secondValue);
                        }
                    }
                }
            }
            // A null encoding makes the writer emit UTF-8, and no XML declaration is written
            // because WriteStartDocument is never called.
            XmlTextWriter xmlTextWriter = new XmlTextWriter(outputFilePath, null);
            xmlTextWriter.WriteStartElement("FontMapping");
            foreach (FontProperties mergedFont in dictionary.Values)
            {
                xmlTextWriter.WriteStartElement("Font");
                // Spaces are stripped only on output, so "Arial Black" from a file is written as
                // "ArialBlack".
                xmlTextWriter.WriteAttributeString("Name", mergedFont.OriginalFontName.Replace(" ", ""));
                xmlTextWriter.WriteAttributeString("Replacement", mergedFont.Replacement);
                xmlTextWriter.WriteAttributeString("Weight", mergedFont.Weight);
                xmlTextWriter.WriteAttributeString("Style", mergedFont.Style);
                xmlTextWriter.WriteAttributeString("SizeAdjust", mergedFont.SizeAdjust.ToString());
                xmlTextWriter.WriteAttributeString("ScaleX", mergedFont.XScale.ToString());
                xmlTextWriter.WriteEndElement();
                // The writer has no indentation set, so this raw line break puts each Font on its
                // own line.
                xmlTextWriter.WriteRaw("\r\n");
            }
            xmlTextWriter.WriteEndElement();
            xmlTextWriter.Flush();
            xmlTextWriter.Close();
        }

        /// <summary>
        /// Fails with an IOException naming the full path when the file is absent. Any later
        /// problem, including a wrong root or an unparsable number, is rethrown wrapped as an
        /// invalid XML error.
        /// </summary>
        public static void GetFonts(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new IOException(Path.Combine(Environment.CurrentDirectory, fileName) + " missing.");
            }
            // The dictionary is replaced before parsing starts, so a failed parse leaves
            // mappedFonts empty or partly filled.
            mappedFonts = new SortedDictionary<string, FontProperties>();
            try
            {
                using (StreamReader streamReader = new StreamReader(fileName))
                {
                    XDocument xDocument = XDocument.Parse(streamReader.ReadToEnd());
                    if (xDocument == null || xDocument.Root == null || xDocument.Root.Name == null || xDocument.Root.Name.ToString() != "FontMapping")
                    {
                        throw new Exception("Invalid settings file: Root element 'FontMapping' not found.");
                    }
                    foreach (XElement item in xDocument.Root.Descendants())
                    {
                        if (!(item.Name != "Font") && item.Attributes().Count() == 6)
                        {
                            // AddFont takes weight before style, and the attribute names map
                            // directly onto its parameters.
                            AddFont(item.Attribute(XName.Get("Name")).Value, item.Attribute(XName.Get("Replacement")).Value, item.Attribute(XName.Get("Weight")).Value, item.Attribute(XName.Get("Style")).Value, float.Parse(item.Attribute(XName.Get("SizeAdjust")).Value), float.Parse(item.Attribute(XName.Get("ScaleX")).Value));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Invalid xml syntax in " + Path.Combine(Environment.CurrentDirectory, fileName), ex);
            }
        }

        /// <summary>
        /// Upserts by OriginalFontName as given, so "Arial Black" and "ArialBlack" are separate
        /// pending entries here even though both publish to the same key.
        /// </summary>
        public static void AddTemporaryFont(FontProperties fp)
        {
            if (temporaryFonts.ContainsKey(fp.OriginalFontName))
            {
                temporaryFonts[fp.OriginalFontName] = fp;
            }
            else
            {
                temporaryFonts.Add(fp.OriginalFontName, fp);
            }
        }

        /// <summary>
        /// Upserts under the space-stripped key, overwriting any committed entry for that font.
        /// </summary>
        internal static void AddFontEntry(FontProperties fp)
        {
            if (mappedFonts.ContainsKey(fp.OriginalFontName.Replace(" ", "")))
            {
                mappedFonts[fp.OriginalFontName.Replace(" ", "")] = fp;
            }
            else
            {
                mappedFonts.Add(fp.OriginalFontName.Replace(" ", ""), fp);
            }
        }

        private static void CreateBackup(string backupPath)
        {
        }

        /// <summary>
        /// The order matters: read the current file, write a backup, merge pending entries, then
        /// rewrite the file. If the rewrite fails, the text read at the start is written back.
        /// </summary>
        public static void PublishChanges(string configFilePath)
        {
            // The text is read once and serves both as the backup and as the rollback copy.
            string contents = File.ReadAllText(configFilePath);
            try
            {
                // The timestamp parts are unpadded and stop at seconds, so two publishes in the
                // same second share one backup name.
                string text = DateTime.Now.Month + "-" + DateTime.Now.Day + "-" + DateTime.Now.Year + "_" + DateTime.Now.Hour + "-" + DateTime.Now.Minute + "-" + DateTime.Now.Second;
                Log.Debug("Creating backup " + configFilePath + "." + text + ".backup");
                File.WriteAllText(configFilePath + "." + text + ".backup", contents);
                Log.Debug("Backup Created");
            }
            catch (Exception ex)
            {
                Log.Error("Error creating backup " + ex.ToString());
                // A failed backup aborts before mappedFonts, temporaryFonts or the config file
                // change.
                throw new Exception("Error creating backup");
            }
            // Pending entries are folded in before writing and then cleared; deletedFonts is left
            // as it is.
            foreach (string key in temporaryFonts.Keys)
            {
                AddFontEntry(temporaryFonts[key]);
            }
            temporaryFonts.Clear();
            XmlTextWriter xmlTextWriter = null;
            try
            {
                // The file is overwritten, and entries come out in mappedFonts key order.
                xmlTextWriter = new XmlTextWriter(configFilePath, null);
                xmlTextWriter.WriteStartElement("FontMapping");
                foreach (FontProperties value in mappedFonts.Values)
                {
                    xmlTextWriter.WriteStartElement("Font");
                    xmlTextWriter.WriteAttributeString("Name", value.OriginalFontName.Replace(" ", ""));
                    xmlTextWriter.WriteAttributeString("Replacement", value.Replacement);
                    xmlTextWriter.WriteAttributeString("Weight", value.Weight);
                    xmlTextWriter.WriteAttributeString("Style", value.Style);
                    xmlTextWriter.WriteAttributeString("SizeAdjust", value.SizeAdjust.ToString());
                    xmlTextWriter.WriteAttributeString("ScaleX", value.XScale.ToString());
                    xmlTextWriter.WriteEndElement();
                    xmlTextWriter.WriteRaw("\r\n");
                }
                xmlTextWriter.WriteEndElement();
                xmlTextWriter.Flush();
                xmlTextWriter.Close();
            }
            catch (Exception saveException)
            {
                Log.Error("Error saving file " + saveException.ToString());
                if (xmlTextWriter != null)
                {
                    // Closing the writer first releases its hold on the file so the original text
                    // can be written back.
                    xmlTextWriter.Close();
                }
                File.WriteAllText(configFilePath, contents);
                throw new Exception("Error saving file");
            }
        }

        /// <summary>
        /// Mapped entries whose OriginalFontName matches a pending one, spaces removed, are skipped, and the
        /// pending ones are appended, so pending values take precedence. The writer is left open
        /// because closing it would close the returned stream. The caller owns the stream, which is
        /// rewound to 0.
        /// </summary>
        public static MemoryStream GetStreamFontMapping()
        {
            Log.Debug("Creating stream...");
            MemoryStream memoryStream = new MemoryStream();
            XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, null);
            xmlTextWriter.WriteStartElement("FontMapping");
            foreach (FontProperties fp in mappedFonts.Values)
            {
                // Matching ignores spaces on both sides, e.g. a mapped "TimesNewRoman" is skipped
                // when "Times New Roman" is pending, and the pending one is written later as
                // "TimesNewRoman".
                IEnumerable<FontProperties> source = temporaryFonts.Values.Where((FontProperties p) => p.OriginalFontName.Replace(" ", "") == fp.OriginalFontName.Replace(" ", ""));
                if (source != null && source.Any())
                {
                    continue;
                }
                xmlTextWriter.WriteStartElement("Font");
                xmlTextWriter.WriteAttributeString("Name", fp.OriginalFontName.Replace(" ", ""));
                xmlTextWriter.WriteAttributeString("Replacement", fp.Replacement);
                xmlTextWriter.WriteAttributeString("Weight", fp.Weight);
                xmlTextWriter.WriteAttributeString("Style", fp.Style);
                xmlTextWriter.WriteAttributeString("SizeAdjust", fp.SizeAdjust.ToString());
                xmlTextWriter.WriteAttributeString("ScaleX", fp.XScale.ToString());
                xmlTextWriter.WriteEndElement();
                xmlTextWriter.WriteRaw("\r\n");
            }
            Log.Debug("Mapped values found: " + mappedFonts.Values.Count);
            foreach (FontProperties value in temporaryFonts.Values)
            {
                xmlTextWriter.WriteStartElement("Font");
                xmlTextWriter.WriteAttributeString("Name", value.OriginalFontName.Replace(" ", ""));
                xmlTextWriter.WriteAttributeString("Replacement", value.Replacement);
                xmlTextWriter.WriteAttributeString("Weight", value.Weight);
                xmlTextWriter.WriteAttributeString("Style", value.Style);
                xmlTextWriter.WriteAttributeString("SizeAdjust", value.SizeAdjust.ToString());
                xmlTextWriter.WriteAttributeString("ScaleX", value.XScale.ToString());
                xmlTextWriter.WriteEndElement();
                xmlTextWriter.WriteRaw("\r\n");
            }
            Log.Debug("Temporary values found: " + temporaryFonts.Values.Count);
            xmlTextWriter.WriteEndElement();
            xmlTextWriter.Flush();
            memoryStream.Seek(0L, SeekOrigin.Begin);
            return memoryStream;
        }

        /// <summary>
        /// Loads an XML document, finds every resource element in the bound namespace, and handles
        /// those whose type is FontReference. Each one's data attribute is base64 text holding a
        /// font-resource element, from which a FontProperties is built. SizeAdjust is left at 0,
        /// and Id is set only when key parses as an integer. A failure in one resource is logged
        /// and skipped, but a failure loading the outer file propagates.
        /// </summary>
        public static List<FontProperties> ParseResourceFromXap(string filePath)
        {
            List<FontProperties> list = new List<FontProperties>();
            XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(new NameTable());
            // The prefix lets the XPath query below reach the namespaced resource elements.
            xmlNamespaceManager.AddNamespace("fixed", "http://schemas.rallaren.com/Longitude/Unstructured/FixedDocument/v1.0");
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(filePath);
            XPathNodeIterator xPathNodeIterator = xmlDocument.CreateNavigator().Select("//fixed:resource", xmlNamespaceManager);
            while (xPathNodeIterator.MoveNext())
            {
                XPathNavigator current = xPathNodeIterator.Current;
                current.GetAttribute("id", string.Empty);
                string resourceType = current.GetAttribute("type", string.Empty);
                string resourceData = current.GetAttribute("data", string.Empty);
                if (!(resourceType == "FontReference"))
                {
                    continue;
                }
                try
                {
                    byte[] buffer = Convert.FromBase64String(resourceData);
                    XmlDocument fontDocument = new XmlDocument();
                    fontDocument.Load(new MemoryStream(buffer));
                    // Selects a child of the document node, so the decoded XML must have
                    // font-resource as its root element, with no namespace.
                    XPathNodeIterator fontIterator = fontDocument.CreateNavigator().Select("font-resource", xmlNamespaceManager);
                    fontIterator.MoveNext();
                    XPathNavigator fontNode = fontIterator.Current;
                    FontProperties value = default(FontProperties);
                    value.OriginalFontName = fontNode.GetAttribute("original-name", string.Empty);
                    value.Replacement = fontNode.GetAttribute("font-family", string.Empty);
                    // A missing or non-numeric scaleX throws here, so that resource is only logged
                    // and skipped.
                    value.XScale = float.Parse(fontNode.GetAttribute("scaleX", string.Empty));
                    value.Style = fontNode.GetAttribute("font-style", string.Empty);
                    value.Weight = fontNode.GetAttribute("font-weight", string.Empty);
                    if (int.TryParse(fontNode.GetAttribute("key", string.Empty), out var result))
                    {
                        value.Id = result;
                    }
                    // The first resource for a given original name wins, and later duplicates are
                    // dropped.
                    if (!HasFont(list, value.OriginalFontName))
                    {
                        list.Add(value);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Error when parsing resource from XAP " + ex.ToString());
                }
            }
            Log.Debug("Found " + list.Count + " values.");
            return list;
        }

        /// <summary>
        /// Exact, case-sensitive match with spaces kept, unlike the space-insensitive isMapped and
        /// isTemporary.
        /// </summary>
        private static bool HasFont(List<FontProperties> FontList, string name)
        {
            foreach (FontProperties Font in FontList)
            {
                if (name == Font.OriginalFontName)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
