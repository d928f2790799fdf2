/*
 * Builds an OR query from keywords parsed by Keyword.ParseKeywords. Phrases and words ending in an
 * asterisk become quoted terms. The remaining words are either listed plainly or, with stemming
 * on, placed together in one FORMSOF(INFLECTIONAL, ...) term that follows the quoted ones.
 */
using System;
using System.Collections.Generic;
using RallaRen.Library.HitHighlighting;

namespace RallaRen.LongitudePreviewServices.Search.QueryFormatter
{
    public class KeywordQueryFormatter : SQLQueryFormatter
    {
        private readonly Keyword[] m_Keywords;

        public KeywordQueryFormatter(String keywords, bool useSQLStemming)
            : base(useSQLStemming)
        {
            m_Keywords = Keyword.ParseKeywords(keywords);
        }

        #region Overrides of SQLQueryFormatter

        public override string Format()
        {
            var phrases = new List<string>();
            var words = new List<string>();

            foreach (var keyword in m_Keywords)
            {
                if (keyword.IsPhrase)
                {
                    phrases.Add('"' + keyword.Phrase + '"');
                }
                else
                {
                    foreach (var word in keyword.Words)
                    {
                        // A trailing-asterisk word joins the quoted list, so its asterisk stays
                        // inside the quotes.
                        if (word.EndsWith("*"))
                        {
                            phrases.Add('"' + word + '"');
                        }
                        else
                        {
                            words.Add(word);
                        }
                    }
                }
            }

            var phrasesString = String.Join(" OR ", phrases.ToArray());

            // The joining OR is added only when both lists are non-empty, so neither side is left
            // with a dangling operator.
            if (!String.IsNullOrEmpty(phrasesString) && words.Count > 0)
            {
                phrasesString += " OR ";
            }

            if (words.Count > 0)
            {
                if (m_UseSQLStemming)
                {
                    // All plain words share one FORMSOF term: phrase a b plus words x and y give
                    // "a b" OR FORMSOF( INFLECTIONAL, "x", "y").
                    return String.Format("{1}FORMSOF( INFLECTIONAL, \"{0}\")", String.Join("\", \"", words.ToArray()), phrasesString);
                }
                return String.Format("{1}{0}", String.Join(" OR ", words.ToArray()), phrasesString);
            }

            // With no plain words, the result is the quoted list alone, or an empty string when
            // nothing was parsed.
            return phrasesString;
        }

        #endregion
    }
}
