/*
 * Turns search text into keywords and groups them for hit highlighting, with an XML round trip.
 * ParseKeywords splits text with a static regex template into property:value restrictions, quoted
 * phrases with their words, and single words with noise words dropped. KeywordGroup holds keywords
 * under a color index. HitHighlightingData is a list of groups that XmlSerializer writes through
 * WriteXml and rebuilds through ReadXml, which parses each written keyword again with
 * ParseKeywords. The template and the noise word list are static, so every caller shares them.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;

namespace RallaRen.Library.HitHighlighting
{
    [System.Xml.Serialization.XmlRoot("HitHighlightingData")]
    public class HitHighlightingData : List<KeywordGroup>, System.Xml.Serialization.IXmlSerializable
    {
        public HitHighlightingData()
            : base()
        {
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Walks every remaining node from the current one. A KeywordGroup start opens a group
        /// numbered by order of appearance (first 0, second 1). Each text node after it is parsed
        /// by ParseKeywords and appended, and the KeywordGroup end adds the group to this list.
        /// Element names between them are not checked, so the Keyword children that WriteXml emits
        /// are read through their text alone.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            KeywordGroup group = default(KeywordGroup);
            int colorCount = 0;

            do
            {
                if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.LocalName == "KeywordGroup")
                {
                    group = new KeywordGroup();
                    group.ColorIndex = colorCount;
                    colorCount += 1;
                }

                if ((reader.NodeType == System.Xml.XmlNodeType.Text) && (group != null))
                {
                    string text = reader.Value;
                    group.Keywords.AddRange(Keyword.ParseKeywords(text));
                }

                if (reader.NodeType == System.Xml.XmlNodeType.EndElement && reader.LocalName == "KeywordGroup" && group != null)
                {
                    this.Add(group);
                }
            } while (reader.Read());
        }

        /// <summary>
        /// Phrases are wrapped in quotes so that ParseKeywords reads them back as phrases: the
        /// phrase annual report is written as "annual report".
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            foreach (KeywordGroup group in this)
            {
                writer.WriteStartElement("KeywordGroup");
				foreach (Keyword keyword in group.Keywords)
				{
					if (keyword.IsPhrase)
					{
						writer.WriteElementString("Keyword", "\"" + keyword.Phrase + "\"");
					}
					else if (keyword.IsRestriction)
					{
						// Restriction keywords have no words, so they are written as
						// property:value so that ReadXml parses them back as restrictions.
						writer.WriteElementString("Keyword", keyword.Property + ":" + keyword.PropertyValue);
					}
					else
					{
						// Only the first word of a non-phrase keyword is written.
						writer.WriteElementString("Keyword", keyword.Words[0]);
					}
				}
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// XmlSerializer writes the HitHighlightingData root element and then calls WriteXml; the
        /// XML declaration is left out of the returned string.
        /// </summary>
        public string GetXml()
        {
            string returnXml = String.Empty;
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(this.GetType());
            System.IO.StringWriter sw = new System.IO.StringWriter();
            System.Xml.XmlWriterSettings ws = new System.Xml.XmlWriterSettings();
            ws.OmitXmlDeclaration = true;

            using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(sw, ws))
            {
                serializer.Serialize(writer, this);
                returnXml = sw.ToString();
            }
            return returnXml;
        }

        /// <summary>
        /// Document conformance requires a single root element; XmlSerializer positions on it and
        /// hands the reader to ReadXml.
        /// </summary>
        public static HitHighlightingData FromXml(string xml)
        {
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(HitHighlightingData));
            System.IO.StringReader reader = new System.IO.StringReader(xml);
            System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
            settings.ConformanceLevel = System.Xml.ConformanceLevel.Document;
            System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(reader, settings);

            HitHighlightingData data = (HitHighlightingData)serializer.Deserialize(xmlReader);
            xmlReader.Close();
            return data;
        }
    }

    /// <summary>
    /// This class is used for keyword for search and provides utilities for extracting
    /// the keywords from the search phrase, etc.
    /// </summary>
    public class Keyword
    {
        public static Regex m_RegEx;
        private string m_Phrase;
        private string[] m_aWords;

        private KeyValuePair<string, string> m_Restriction;
        private bool m_IsRestriction = false;

        /// <summary>
        /// Default template for ParseKeywords. Group 2 captures a property name after whitespace,
        /// with an optional sign, and group 3 captures its value, either a quoted string or a run
        /// of non-space characters. The other alternatives match a quoted phrase with an optional
        /// minus, a run of $, dot, word characters, the £ sign and *, or a minus word led by
        /// whitespace.
        /// </summary>
        private static string m_sTemplate = @"((\s[\-\+]?[\w\d]*):((?:[\-]?""[^""]+"")|[\S]+))|(?:[\-]?""[^""]+\S)|(?:[\$\.\w\u00A3\*]+)|(?:\s[\-][\$\.\w\u00A3\*]+)";

        /// <summary>
        /// Builds one shared, case-insensitive compiled regex on first use. It matches runs of $,
        /// dot, word characters and £; ParseKeywords uses its own template regex instead.
        /// </summary>
        public static Regex WordBreaker
        {
            get
            {
                if (m_RegEx == null)
                {
                    m_RegEx = new Regex(@"(?:[\$\.\w\£]+)|(?:[\w\d]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                }
                return m_RegEx;
            }
        }

        public Keyword(string[] aWords)
            : this(aWords, null)
        {
        }

		public Keyword(string[] aWords, string phrase)
		{
			m_aWords = aWords;
			m_Phrase = phrase;
		}

		/// <summary>
		/// A restriction has an empty word array and a null phrase, so IsPhrase is false and
		/// Words.Length is 0.
		/// </summary>
		private Keyword(string property, string value)
			:this(new string[]{}, null)
		{
			m_Restriction = new KeyValuePair<string, string>(property, value);
			m_IsRestriction = true;
		}

        public string[] Words
        {
            get
            {
                return m_aWords;
            }
        }

        public bool IsPhrase
        {
            get
            {
                return m_Phrase != null;
            }
        }

        public string Phrase
        {
            get
            {
                return m_Phrase;
            }
        }

		public bool IsRestriction
		{
			get{return m_IsRestriction;}
		}

		/// <summary>
		/// Property and PropertyValue throw for any keyword not built as a restriction, so check
		/// IsRestriction first.
		/// </summary>
		public string Property
		{
			get
			{
				if (IsRestriction)
				{
					return m_Restriction.Key;
				}
				else
				{
					throw new InvalidOperationException("The keyword is not a restriction for a property");
				}
			}
		}

		public string PropertyValue
		{
			get
			{
				if (IsRestriction)
				{
					return m_Restriction.Value;
				}
				else
				{
					throw new InvalidOperationException("The keyword is not a restriction for a property");
				}

			}
		}

        /// <summary>
        /// Replaces the static template for every later call, including calls through the
        /// one-argument overload.
        /// </summary>
        public static Keyword[] ParseKeywords(string sKeywords, string template)
        {
            m_sTemplate = template;
            return ParseKeywords(sKeywords);
        }

        /// <summary>
        /// Null or empty input yields an empty array. Otherwise each template match becomes one
        /// keyword, in input order. For example, title:report AND cats gives the restriction
        /// (title, report), drops AND as a noise word and gives the word keyword cats. The leading
        /// space lets the whitespace-led alternatives match at the very start.
        /// </summary>
        public static Keyword[] ParseKeywords(string sKeywords)
        {
            if (string.IsNullOrEmpty(sKeywords))
            {
                return new Keyword[0];
            }

            ArrayList arTerms = new ArrayList();

            // Note:- Adding a spacce before sKeywords so that the regex can get the entire value
            sKeywords = " " + sKeywords;

            Regex wordBreaker = new Regex(m_sTemplate);
            foreach (Match match in wordBreaker.Matches(sKeywords))
            {
                ArrayList arWords = new ArrayList();
                string matchValue = match.Value.Trim();

				// A match with both a property and a value is a restriction. The value keeps any
				// quotes, so title:"annual report" gives a value that still has its quotes.
				if (match.Groups[2].Value != string.Empty && match.Groups[3].Value != string.Empty)
				{
					string property = match.Groups[2].Value.Trim();
					string value = match.Groups[3].Value.Trim();

					Keyword keywordRestriction = new Keyword(property, value);

					arTerms.Add(keywordRestriction);
				}
                //if the phrase contains a search term or word match pattern start and end with quotes
                else if (matchValue.StartsWith("\"") || matchValue.StartsWith("-\"") || matchValue.StartsWith("+\""))
                {
                    //Remove the quotes for words stored in the array
                    string removedQuoteValue = matchValue.Replace("\"", string.Empty);

                    //Set the array words members
                    foreach (Match matchWord in wordBreaker.Matches(removedQuoteValue))
                    {
                        string matchWordValue = matchWord.Value.Trim();
                        arWords.Add(matchWordValue);
                    }

                    // The phrase is stored without quotes but keeps a leading sign: -"annual
                    // report" gives the phrase -annual report with the words annual and report.
                    Keyword keyword = new Keyword((string[])arWords.ToArray(typeof(string)), removedQuoteValue);

                    arTerms.Add(keyword);
                }
                else
                {
                    // Ensure the word is not a noise word
                    if (!NoiseWords.Contains(matchValue.ToUpper()))
                    {
                        // With the default template the trimmed match has no spaces, so Split
                        // yields one word; a minus word such as -cats keeps its sign.
                        Keyword keyword = new Keyword(matchValue.Split(' '));

                        arTerms.Add(keyword);
                    }
                }
            }

            return (Keyword[])arTerms.ToArray(typeof(Keyword));
        }

        private static StringCollection noiseWords = null;
        /// <summary>
        /// Created on first use with four entries. ParseKeywords compares the upper-cased match
        /// against it, so any entry added here must be upper case to take effect.
        /// </summary>
        public static StringCollection NoiseWords
        {
            get
            {
                if (noiseWords == null)
                {
                    noiseWords = new StringCollection();

                    noiseWords.AddRange(new string[] { "AND", "OR", "NEAR", "NOT" });
                }

                return noiseWords;
            }
        }

        /// <summary>
        /// Compares only Words, in order and ignoring case. Phrase text and restriction data are
        /// ignored, so all restrictions, which have no words, compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            Keyword keyword = obj as Keyword;

            if (keyword == null)
            {
                return false;
            }

            if (keyword.Words.Length != this.Words.Length)
            {
                return false;
            }

            for (int i = 0; i < keyword.Words.Length; i++)
            {
                if (keyword.Words[i].ToLower() != this.Words[i].ToLower())
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// XORs case-insensitive hashes of the words, so word order does not change the hash and a
        /// word that appears twice cancels itself out.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 0;

            foreach (string s in this.Words)
            {
                hashCode ^= StringComparer.OrdinalIgnoreCase.GetHashCode(s);
            }

            return hashCode;
        }

        /// <summary>
        /// wordIndex must lie within Words. A trailing * on the last word makes it a
        /// case-insensitive prefix match: with the words annual and rep*, IsMatch(1, "Reports") is
        /// true. Every other position must match the whole word, ignoring case.
        /// </summary>
        public bool IsMatch(int wordIndex, string word)
        {
            string testWord = this.Words[wordIndex];

            // Last word
            if (wordIndex == this.Words.Length - 1 && testWord.EndsWith("*"))
            {
                return word.ToLower().StartsWith(testWord.TrimEnd('*').ToLower());
            }
            else
            {
                return string.Compare(word, testWord, true) == 0;
            }
        }

        /// <summary>
        /// A restriction prints as key: value with a space, unlike the property:value form that
        /// WriteXml emits.
        /// </summary>
        public override string ToString()
        {
            if (IsPhrase)
            {
                return Phrase;
            }
            else if (IsRestriction)
            {
                return string.Format("{0}: {1}", m_Restriction.Key, m_Restriction.Value);
            }
            else
            {
                return string.Join(" ", m_aWords);
            }
        }

    }

    /// <summary>
    /// Keywords that share one color index. The array constructor copies the keywords into a new
    /// list, while Keywords returns the live list for callers to add to.
    /// </summary>
    public class KeywordGroup
    {
        private int m_ColorIndex;
        private List<Keyword> m_Keywords = new List<Keyword>();

        public KeywordGroup()
        {
        }

        public KeywordGroup(Keyword[] keywords, int colorIndex)
        {
            m_Keywords = new List<Keyword>(keywords);
            m_ColorIndex = colorIndex;
        }

        public int ColorIndex
        {
            get { return m_ColorIndex; }
            set { m_ColorIndex = value; }
        }

        public List<Keyword> Keywords
        {
            get { return m_Keywords; }
        }
    }
}
