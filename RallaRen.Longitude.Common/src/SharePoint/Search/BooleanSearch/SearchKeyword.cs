using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace RallaRen.SharePoint.Search.BooleanSearch{
	/// <summary>
	/// One parsed unit of a search string: a single word, a quoted phrase with its words, or a
	/// property:value restriction.
	/// </summary>
	public class SearchKeyword {
		/// <summary>
		/// In a property:value match, group 2 holds the property and group 3 the value. The other
		/// two alternatives match a quoted phrase and a bare word, each with an optional leading +
		/// or -.
		/// </summary>
		private static string m_sTemplate = @"(([\-\+]?[\w\d]*):((?:[\-\+]?""[^""]+"")|[\S]+))|(?:[\-\+]?""[^""]+\S)|(?:[\-\+]?[\$\.\w\d\u00A3\'\&\*\-\/]+)";
		private string m_Phrase;
		private string[] m_aWords;
		private KeyValuePair<string, string> m_Restriction;
		private bool m_IsRestriction;
		public SearchKeyword(string[] aWords) : this(aWords, null){
		}
		public SearchKeyword(string[] aWords, string phrase){
			m_aWords = aWords;
			m_Phrase = phrase;
		}

		/// <summary>
		/// A restriction has an empty word array and no phrase, so Words is never null and IsPhrase
		/// is false for it.
		/// </summary>
		private SearchKeyword(string property, string value): this(new string[0], null){
			m_Restriction = new KeyValuePair<string, string>(property, value);
			m_IsRestriction = true;
		}

		public string[] Words{
			get{
				return m_aWords;
			}
		}

		public bool IsPhrase{
			get{
				return m_Phrase != null;
			}
		}

		public string Phrase{
			get{
				return m_Phrase;
			}
		}

		public bool IsRestriction{
			get{
				return m_IsRestriction;
			}
		}

		/// <summary>
		/// Throws for words and phrases, so check IsRestriction first.
		/// </summary>
		public string Property{
			get{
				if (IsRestriction){
					return m_Restriction.Key;
				}else{
					throw new InvalidOperationException("The keyword is not a restriction for a property");
				}
			}
		}

		public string PropertyValue{
			get{
				if (IsRestriction){
					return m_Restriction.Value;
				}else{
					throw new InvalidOperationException("The keyword is not a restriction for a property");
				}
			}
		}

		/// <summary>
		/// Takes a string from user input and breaks into seperate SearchKeyword objects for each word or phrase
		/// </summary>
		/// <param name="sKeywords">Search string taken from user input</param>
		/// <returns>An array of SearchKeyword objects</returns>
		public static SearchKeyword[] ParseKeywords(string sKeywords){

			/* Handles blank user inputs!*/
			if(string.IsNullOrEmpty(sKeywords))
				return new SearchKeyword[0];

			sKeywords = " " + sKeywords; // Need a space at beggining of string for match.Value to return truncated value correctly

			// Our regex - to pull (possibly) out the restrictions, 
			// the phrases, and finally each word in the search string

			ArrayList aKeywords = new ArrayList();
			Regex reTemplate = new Regex(m_sTemplate);

			// Retrieves all matches of our Regex
			MatchCollection oMatches = reTemplate.Matches(sKeywords);

			// for each match
			foreach(Match match in oMatches){
				ArrayList aWords = new ArrayList();
				string sMatch = match.Value.Trim();
				// Both groups must be non-empty. Anything else goes through the split below.
				if (match.Groups[2].Value != string.Empty && match.Groups[3].Value != string.Empty){
					string property = match.Groups[2].Value.Trim();
					string value = match.Groups[3].Value.Trim();
					// Drops a leading sign and the quote after it, e.g. -"a b" loses its first two
					// characters.
					if (value.StartsWith("-\"") || value.StartsWith("+\"")){
						value = value.Substring(2);
					}
					SearchKeyword sk = new SearchKeyword(property, value);
					aKeywords.Add(sk);
				}else{
					// A match without both groups may still hold colons, and each colon-separated
					// piece becomes its own keyword.
					string[] words = sMatch.Split(':');
					foreach(string word in words){
						// A phrase is recognized only by a quote at the start, optionally after
						// one sign.
						bool bIsPhrase = word.StartsWith("\"") || word.StartsWith("-\"") || word.StartsWith("+\"");
						string sWord = word;
						// If the match value is a phrase
						if(bIsPhrase){
							// store phrase with quotation marks removed
							string sPhrase = sWord.Replace("\"", string.Empty);

							// store any exclusion/inclusion operator
							string sPrefix = string.Empty;
							// Once the quotes are gone, a sign is the first character. It is kept
							// apart so it can go back in front of the rebuilt phrase, e.g. -"a b"
							// gives words a, b and phrase -"a b".
							if (sPhrase.StartsWith("-") || sPhrase.StartsWith("+")){
								sPrefix = sPhrase.Substring(0, 1);
								sPhrase = sPhrase.Substring(1);
							}
				
							// array of words within quotations
							MatchCollection wordMatches = reTemplate.Matches(sPhrase);
							foreach(Match m in wordMatches){
								aWords.Add(m.Value.Trim());
							}
							// create keyword object for phrase
							SearchKeyword sk = new SearchKeyword( 
								(string[])aWords.ToArray(typeof(string)),	// array of words within phrase
								sPrefix + "\"" + sPhrase + "\""				// string of phrase with extra speachmarks
								);
							aKeywords.Add(sk);
						}else{
							// if not a phrase create keyword object from single word
							SearchKeyword sk = new SearchKeyword(
								sWord.Split(' ')	// array of 1 element: the word
								);
							aKeywords.Add(sk);
						}
					}
				}
			}
			// return results
			return (SearchKeyword[])aKeywords.ToArray(typeof(SearchKeyword));
		}
		/// <summary>
		/// Phrase text wins over restriction text. Plain words are joined by single spaces.
		/// </summary>
		public override string ToString(){
			if (IsPhrase){
				return Phrase;
			}
			if (IsRestriction){
				return string.Format("{0}: {1}", m_Restriction.Key, m_Restriction.Value);
			}
			return string.Join(" ", m_aWords);
		}
	}
}
