/*
 * Defines layout-tree nodes that hand themselves to a FixedDocumentBuilder when processed, and the
 * Document root that drives that processing. Each Document.Process call creates one builder with a
 * fresh ListNumberingAlgorithm. It walks the top-level children through an XmlObjectIterator, sets
 * each child's Parent to the document and calls the child's Process. It then either ends the
 * streamed output or gathers the builder's resources into an in-memory document. Bullet prepares
 * its marker text before layout through HandleBullet, ConvertBulletText or SetNumber; during
 * Process it reserves its width or adds a tab after its children.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Windows.Forms;
using RallaRen.DocumentConversion;
using InMemoryOutput = RallaRen.DocumentConversion.InMemoryOutput;
using System.Linq;

namespace RallaRen.LayoutEngine
{
    /// <summary>
    /// <para>Contains the bookmark information in an xml structure.</para>
    /// </summary>
    class Bookmark : XmlObject
    {
        public Bookmark(Dictionary<string, string> attributes)
        {
            m_properties = new Properties(attributes);
        }

        public override void Process(XmlObjectIterator xmlObjectIterator, FixedDocumentBuilder builder)
        {
            builder.AddBookmark(this);
        }

    }

    /// <summary>
    /// Break carries only its BreakType; what the break does to the layout is left to the builder's
    /// AddBreak.
    /// </summary>
    class Break : XmlObject
    {
        private BreakType m_type;

        public Break(BreakType type)
        {
            m_type = type;
        }

        public override void Process(XmlObjectIterator iter, FixedDocumentBuilder builder)
        {
            builder.AddBreak(this);
        }

        /// <summary>
        /// Break is an inline leaf and also reports inline content, whereas Bullet returns false
        /// for the second check.
        /// </summary>
        public override bool IsInlineLeafType()
        {
            return true;
        }

        public override bool HasInlineContent()
        {
            return true;
        }

        public BreakType Type
        {
            get { return m_type; }
        }
    }

    class Bullet : XmlObject
    {
        public const int DefaultTabStop = 48;

        /// <summary>
        /// Width reserved for the marker, in the same units as the builder's CurrentX; it stays 0
        /// until HandleBullet or the Width setter changes it.
        /// </summary>
        private double m_width = 0;

        /// <summary>
        /// Children come from m_children rather than from the iterator, which is why null is passed
        /// down, so their Process must not use the iterator.
        /// </summary>
        public override void Process(XmlObjectIterator iter, FixedDocumentBuilder builder)
        {
            float startX = builder.CurrentX;
            foreach (XmlObject obj in m_children)
                obj.Process(null, builder);
            double processedWidth = builder.CurrentX - startX;

            // Example: Width 36 and children that advance CurrentX by 20 give ConsumeWidth(16), so
            // the following text starts 36 after startX. When the children fill or overflow the
            // width, a Tab is added instead if tab stops are in use; otherwise nothing follows the
            // marker.
            if (this.Width > processedWidth)
            {
                builder.ConsumeWidth(this.Width - processedWidth);
            }
            else
            {
                if (builder.UseTabStops)
                {
                    // The tab has no attributes and gets this bullet as parent before it reaches
                    // the builder, as Document does for its children before processing them.
                    Tab tab = new Tab(new Dictionary<string, string>());
                    tab.Parent = this;
                    builder.AddTab(tab);
                }
            }
        }

        public double Width
        {
            get { return m_width; }
            set { m_width = value; }
        }

        /// <summary>
        /// Loads bullet settings from parent list-item
        /// m_width is the bullet setting
        /// </summary>
        public void HandleBullet()
        {
            //if parent has negative text-indent => the text in list-item is an image, use text-indent for bullet
            string textIndent = m_parent.Properties.GetProperty("first-line-indent");
            // A missing or unparsable first-line-indent leaves 0, and double.TryParse reads the
            // value with the current culture; an indent of 0 gives the bullet no width.
            double textIndentValue = 0;
            double.TryParse(textIndent, out textIndentValue);
            // A positive indent moves into the bullet: an indent of 18 gives width 18, and the
            // parent's indent becomes "0".
            if (textIndentValue > 0)
            {
                //reset text-indent to 0
                m_parent.Properties.AddNewProperty("first-line-indent", "0");
                m_width = textIndentValue;
            }
            else
            {
                // A zero or negative indent is used by magnitude and left on the parent: -18 gives
                // width 18.
                m_width = (-textIndentValue);
            }
        }

        /// <summary>
        /// Maps the bullet text to a unicode character e. g. "o" is mapped to "u+25e6"
        /// </summary>
        public void ConvertBulletText()
        {
            // Only Text children change, and each ends up holding exactly one character. Empty or
            // null text yields the default character, and a longer string keeps only its first
            // character. Text whose font is empty or contains one of the two plain family names
            // keeps its character. Any other font maps the character through the table below and
            // switches the Text to LayoutInfo.DefaultFontName.
            foreach (XmlObject obj in m_children)
            {
                if (obj is Text)
                {
                    Text t = (Text)obj;
                    string str = t.GetTextContent();
                    int ch = 0x2022;   //default "bullet" character

                    if (!string.IsNullOrEmpty(str))
                    {
                        char c;
                        if (str.Length > 1)
                            c = str[0];
                        else
                            c = char.Parse(str);

                        int value = (int)c;

                        string font = t.Properties.GetProperty("font");

                        // The font test is a case-sensitive substring match, so any font name
                        // containing one of the two words keeps the original character.
                        if (string.IsNullOrEmpty(font) || font.Contains("Arial") || font.Contains("Times"))
                        {
                            ch = value;
                        }
                        else
                        {
                            // Special fonts found in bullet lists
                            // "Wingdings", "Symbol"
                            switch (value)
                            {
                                case 0x006F:    ch = 0x25E6;  break;  //lower case "o"
                                case 0x0071:    ch = 0x25A1;  break;  //lower case "q"
                                case 0x0075:    ch = 0x2666;  break;  //lower case "u"
                                case 0x0076:    ch = 0x2666;  break;  //lower case "v"
                                case 0x00A7:    ch = 0x25A0;  break;  //Section Sign "§"
                                case 0x00BB:    ch = 0x00BB;  break;  //Double greater-than sign "»"
                                case 0x00D8:    ch = 0x003E;  break;  //Latin capital letter O with stroke "Ø"
                                case 0x00FC:    ch = 0x221A;  break;  //Latin small letter U with diaeresis "ü"
                                case 0xF0A7:    ch = 0x25AA;  break;  //Wingdings - small solid square
                                case 0x2013:    ch = 0x00AD;  break;  //En dash "–"
                                case 0xF076:    ch = 0x2666;  break;  //Wingdings 'v' - solid diamond
                                case 0xF0D8:    ch = 0x203A;  break;  //Latin small letter O with stroke
                                case 0xF0FC:    ch = 0x221A;  break;  //Latin small letter U with diaeresis "ü"

                                default:        ch = 0x2022;  break;  //bullet character 
                            }

                            //assign the correct Unicode font
                            t.Properties.ModifyPropertyValue("font",
                                    LayoutInfo.DefaultFontName);
                        }
                    }
                    // The content is replaced for every Text child, including those whose text was
                    // empty.
                    t.SetTextContent(((char)ch).ToString());
                }
            }
        }

        /// <summary>
        /// Sets the number and removes the number placeholder text from the Text child.
        /// </summary>
        public void SetNumber(ListInfo listInfo, Dictionary<int, Dictionary<int, int>> listDictionary)
        {
            // levelText holds placeholders %1 to %n, with %1 for level 0, and the counters live in
            // listDictionary[NumId][level]. Example: after two level-0 items the counters are
            // {0:2}, and a level-1 item adds {1:1}. With "%1.%2." and decimal formats the text
            // becomes "2.1.". A following level-0 item raises level 0 to 3 and removes level 1, so
            // the next level-1 item starts again at 1.
            string levelText = listInfo.LevelText;

            //levelText is "%1." , Format is "decimal" , Level = 0 (0-8)  and	OriginalFormat is "%1."		

            //Rules for numbering:

            //If list is not yet in dictionary add it
            if (!listDictionary.ContainsKey(listInfo.NumId))
                listDictionary.Add(listInfo.NumId, new Dictionary<int, int>());

            //If any of the level lower than the current one is not yet added, add it with value 1
            for (int i = 0; i < listInfo.Level; i++)
            {
                // Missing lower levels start at 1, so an item that jumps straight to level 2 is
                // numbered as if levels 0 and 1 each had one item.
                if (!listDictionary[listInfo.NumId].ContainsKey(i))
                    listDictionary[listInfo.NumId].Add(i, 1);
            }

            //If current level does not exist add it with value 1 else increment it by one
            if (!listDictionary[listInfo.NumId].ContainsKey(listInfo.Level))
                listDictionary[listInfo.NumId].Add(listInfo.Level, 1);
            else listDictionary[listInfo.NumId][listInfo.Level]++;

            //Check if any levels greater than the current one exist in dictionary, if yes remove them
            int[] levels = listDictionary[listInfo.NumId].Keys.ToArray();
            // Keys are copied to an array first because a Dictionary cannot be modified while its
            // Keys collection is being enumerated.
            for (int i = 0; i < levels.Length; i++)
            {
                int level = levels[i];
                if (level > listInfo.Level)
                    listDictionary[listInfo.NumId].Remove(level);
            }

            string[] lowerLevelsFormat = new string[listInfo.Level + 1];

            //Get lower levels format
            if (string.IsNullOrEmpty(listInfo.LowerLevelFormat))
            {
                // Without per-level formats every level reuses OriginalFormat as given, not
                // lower-cased, so it must contain "decimal", "roman" or "letter" for a lower level
                // to be filled in.
                string originalFormat = string.IsNullOrEmpty(listInfo.OriginalFormat) ? "" : listInfo.OriginalFormat;
                //Populate the lower levels array with the same format
                for (int i = 0; i < lowerLevelsFormat.Length; i++)
                    lowerLevelsFormat[i] = originalFormat;
            }
            else
            {
                // LowerLevelFormat is a ':'-separated list lower-cased for the keyword checks
                // below; index i is the format for placeholder %(i+1), so it needs an entry for
                // every level below the current one.
                lowerLevelsFormat = listInfo.LowerLevelFormat.ToLower().Split(':');
            }

            //For all lower levels replace level placeholders with actual values
            for (int i = 0; i < listInfo.Level; i++)
            {
                int j = i + 1;

                // A lower-level placeholder whose format is none of decimal, roman or letter, or a
                // roman or letter format naming neither upper nor lower, stays in the text
                // unchanged.
                if (levelText.Contains("%" + j.ToString()))
                {
                    //decimal
                    if (lowerLevelsFormat[i].Contains("decimal"))
                    {
                        levelText = levelText.Replace("%" + j.ToString(), listDictionary[listInfo.NumId][i].ToString());
                    }
                    //roman
                    else if (lowerLevelsFormat[i].Contains("roman"))
                    {
                        if (lowerLevelsFormat[i].Contains("upper"))
                            levelText = levelText.Replace("%" + j.ToString(), AutoNumberFormatter.ConvertDecimalToRoman(listDictionary[listInfo.NumId][i], false));
                        else if (lowerLevelsFormat[i].Contains("lower"))
                            levelText = levelText.Replace("%" + j.ToString(), AutoNumberFormatter.ConvertDecimalToRoman(listDictionary[listInfo.NumId][i], true));
                    }
                    //letter
                    else if ((lowerLevelsFormat[i].Contains("letter")))
                    {
                        if (lowerLevelsFormat[i].Contains("upper"))
                            levelText = levelText.Replace("%" + j.ToString(), AutoNumberFormatter.ConvertDecimalToAlpha(listDictionary[listInfo.NumId][i], false));
                        else if (lowerLevelsFormat[i].Contains("lower"))
                            levelText = levelText.Replace("%" + j.ToString(), AutoNumberFormatter.ConvertDecimalToAlpha(listDictionary[listInfo.NumId][i], true));
                    }

                }
            }

            //Replace current level placeholder
            if (levelText.Contains("%" + (listInfo.Level + 1)))
                levelText = levelText.Replace("%" + (listInfo.Level + 1), AutoNumberFormatter.Format(listDictionary[listInfo.NumId][listInfo.Level], listInfo.Format)
                    .Replace("(", "").Replace(")", "").Replace(".", ""));

            // Only the first child receives the number, because the loop returns after one pass.
            // The current level's placeholder was filled by AutoNumberFormatter.Format with
            // parentheses and periods stripped, so any punctuation comes only from levelText.
            foreach (XmlObject obj in m_children)
            {
                //we treat bullet child as text
                (obj as Text).SetTextContent(levelText);
                return;
            }
        }
        private float GetNextTabStop(float crtX)
        {
            float currentTabStop = DefaultTabStop;

            while (currentTabStop < crtX)
                currentTabStop += DefaultTabStop;

            return currentTabStop;
        }

        /// <summary>
        /// This type of XmlObject contains only inline content.
        /// </summary>
        public override bool IsInlineLeafType()
        {
            return true;
        }

        /// <summary>
        /// Bullets do not contain any inline content themselves.
        /// </summary>
        public override bool HasInlineContent()
        {
            return false;
        }
    }

    class Document : XmlObject
    {
        private SettingsScope m_settingsScope;
        /// <summary>
        /// Index of the next spreadsheet info to give a Section. It is a field that no member
        /// resets, so a second spreadsheet-aware Process call on the same instance continues from
        /// where the first stopped.
        /// </summary>
        private int m_countSections;
        private bool m_suppressPageBreaks;

        [Obsolete]
        public Document(bool suppressPageBreaks) : this(suppressPageBreaks, SettingsScope.Manager.GlobalSettings)
        {
        }

        public Document(bool suppressPageBreaks, SettingsScope ss)
        {
            m_suppressPageBreaks = suppressPageBreaks;
            // The settings scope is cloned, so later changes to the caller's scope do not affect
            // this document. The obsolete constructor passes the global settings.
            m_settingsScope = ss.ShallowClone();
        }

        /// <summary>
        /// Streamed output: every top-level child is processed whatever its type, between
        /// BeginDocument and EndDocument. Example: with two infos and three sections, the sections
        /// get infos 0 and 1, then null. Children that are not sections do not advance the counter.
        /// With no children the output still gets BeginDocument and EndDocument with nothing
        /// between them.
        /// </summary>
        public void Process(Stream outStm, FlowDocumentProcessingOptions processingOptions, XmlObjectIterator iter, List<SpreadSheetInfo> spreadSheetInfoList = null)
        {
            var listNumberingAlgorithm = new ListNumberingAlgorithm();

            var builder = new FixedDocumentBuilder(outStm,
                                                   LayoutInfo.GetPageDefinition(processingOptions),
                                                   m_suppressPageBreaks, processingOptions,
                                                   listNumberingAlgorithm, OutputType.Stream, m_settingsScope);
            builder.Resources = new Resources();

            builder.BeginDocument();

            if (iter.MoveToFirstChild())
            {
                //Section cannot contain other sections, no need to call MoveInside
                XmlObject obj = iter.GetCurrent(false);
                obj.Parent = this;
                // With a spreadsheet info list, sections take their infos by order, as in the
                // in-memory output.
                if (spreadSheetInfoList != null && obj.GetType() == typeof(Section))
                    obj.Process(iter, builder, spreadSheetInfoList.Count > m_countSections ? spreadSheetInfoList[m_countSections++] : null);
                else
                    obj.Process(iter, builder);

                while (iter.MoveToNextElement())
                {
                    obj = iter.GetCurrent(false);
                    obj.Parent = this;
                    if (spreadSheetInfoList != null && obj.GetType() == typeof(Section))
                        obj.Process(iter, builder, spreadSheetInfoList.Count > m_countSections ? spreadSheetInfoList[m_countSections++] : null);
                    else
                        obj.Process(iter, builder);
                }
            }

            builder.EndDocument();
        }

        /// <summary>
        /// In-memory output: only Section and Resources children are processed, and sections get no
        /// spreadsheet info. BeginDocument and EndDocument are not called. Instead the builder's
        /// Document is taken after the walk, the builder's resources are serialized into it, and
        /// FinishDocumentBuilder completes it with this document's settings.
        /// </summary>
        public InMemoryOutput.Document Process(FlowDocumentProcessingOptions processingOptions,XmlObjectIterator iter)
        {
            var listNumberingAlgorithm = new ListNumberingAlgorithm();
            // Fragment conformance lets the writer emit several top-level elements without a
            // single root.
            System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            // The result is taken from builder.Document after the walk, not read back from this
            // MemoryStream.
            var builder = new FixedDocumentBuilder(new MemoryStream(),
                                                   LayoutInfo.GetPageDefinition(processingOptions),
                                                   m_suppressPageBreaks, processingOptions,
                                                   settings,false,
                                                   listNumberingAlgorithm, OutputType.Document, m_settingsScope);
            builder.Resources = new Resources();
            InMemoryOutput.Document document = new InMemoryOutput.Document();
            if (iter.MoveToFirstChild())
            {
                //Section cannot contain other sections, no need to call MoveInside
                XmlObject obj = iter.GetCurrent(false);
                obj.Parent = this;
                if (obj.GetType() == typeof(Section) || obj.GetType() == typeof(Resources ))
                {
                    obj.Process(iter, builder);
                }

                while (iter.MoveToNextElement())
                {
                    obj = iter.GetCurrent(false);
                    obj.Parent = this;
                    if (obj.GetType() == typeof(Section) || obj.GetType() == typeof(Resources))
                    {
                        obj.Process(iter, builder);
                    }
                }
            }

            DocumentBuilder docBuilder = builder.DocumentBuilder;
            document = builder.Document;
            var memStm = new MemoryStream();
            builder.WriteResources(memStm);
            // Writing leaves the position at the end, so the stream is rewound for AddResources to
            // read the resource XML from the start.
            memStm.Seek(0, SeekOrigin.Begin);
            docBuilder.AddResources(document, memStm);
            document.FinishDocumentBuilder(m_settingsScope);
            return document;
        }

        /// <summary>
        /// Works like the overload above, except that each Section gets the next spreadsheet info
        /// in order. It gets null once the list is null or used up, and m_countSections grows by
        /// one per section either way. Example: one info and two sections give that info, then
        /// null, and leave the counter at 2.
        /// </summary>
        public InMemoryOutput.Document Process(FlowDocumentProcessingOptions processingOptions, XmlObjectIterator iter,List<SpreadSheetInfo > spreadSheetInfoList)
        {
            var listNumberingAlgorithm = new ListNumberingAlgorithm();
            System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            var builder = new FixedDocumentBuilder(new MemoryStream(),
                                                   LayoutInfo.GetPageDefinition(processingOptions),
                                                   m_suppressPageBreaks, processingOptions,
                                                   settings, false,
                                                   listNumberingAlgorithm, OutputType.Document, m_settingsScope);
            builder.Resources = new Resources();
            InMemoryOutput.Document document = new InMemoryOutput.Document();
            if (iter.MoveToFirstChild())
            {
                //Section cannot contain other sections, no need to call MoveInside
                XmlObject obj = iter.GetCurrent(false);
                obj.Parent = this;
                if (obj.GetType() == typeof(Section))
                {
                    SpreadSheetInfo firstSpreadSheetInfo = null;
                    if (spreadSheetInfoList != null && spreadSheetInfoList.Count > m_countSections)
                    {
                        firstSpreadSheetInfo = spreadSheetInfoList[m_countSections];
                    }
                    obj.Process(iter, builder,firstSpreadSheetInfo);
                    m_countSections++;
                }
                if (obj.GetType() == typeof(Resources))
                {
                    obj.Process(iter, builder);
                }

                while (iter.MoveToNextElement())
                {
                    obj = iter.GetCurrent(false);
                    obj.Parent = this;
                    if (obj.GetType() == typeof(Section))
                    {
                        SpreadSheetInfo spreadSheetInfo = null;
                        if (spreadSheetInfoList != null && spreadSheetInfoList.Count > m_countSections)
                        {
                            spreadSheetInfo = spreadSheetInfoList[m_countSections];
                        }
                        obj.Process(iter, builder,spreadSheetInfo);
                        m_countSections++;
                    }
                    if (obj.GetType() == typeof(Resources))
                    {
                        obj.Process(iter, builder);
                    }
                }
            }

            DocumentBuilder docBuilder = builder.DocumentBuilder;
            document = builder.Document;
            var memStm = new MemoryStream();
            builder.WriteResources(memStm);
            memStm.Seek(0, SeekOrigin.Begin);
            docBuilder.AddResources(document, memStm);
            document.FinishDocumentBuilder(m_settingsScope);
            return document;
        }
    }

    class Empty : XmlObject
    {
        private string m_data = String.Empty;

        public Empty()
        {
        }

        public string Data
        {
            get { return m_data; }
            set { m_data = value; }
        }
    }
}
