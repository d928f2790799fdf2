/*
 * Expands search keywords with synonyms from a thesaurus DataSet supplied by ThesaurusHelper. Both
 * public methods parse the input with Keyword.ParseKeywords. They look up each phrase whole and
 * each word on its own through ExtractSynonymsFromThesaurusFile, which returns the matched entry's
 * sibling terms or the keyword itself. GetSynonymsForKeyword joins the results into one string,
 * while GetSynonymsCollectionForKeyword returns one slot per parsed keyword. On failure each
 * method logs once per run of failures, tracked by static flags, and returns what it has.
 */
using System;
using RallaRen.LongitudePreviewServices.Search;
using System.Xml.Serialization;
using RallaRen.Library.HitHighlighting;
using System.Data;
using RallaRen.Longitude.Logging;
using RallaRen.Longitude.Logging.SharePoint;

namespace RallaRen.LongitudePreviewServices.Search
{
    public class ThesaurusManager
    {
        private static readonly ILongitudeLog Logger = (new ASLogManager() as LogManager).GetLogger(typeof(ThesaurusManager));
        /// <summary>
        /// Shared by all instances. Each flag is set after its method's first logged failure so
        /// that repeats stay silent, and cleared by that method's next successful call.
        /// </summary>
        private static bool m_loggedErrorAlreadySynonymsForKeyword = false;
        private static bool m_loggedErrorAlreadySynonymsCollectionForKeyword = false;

        public ThesaurusManager()
        {
        }

        /// <summary>
        /// Without a thesaurus the input comes back untouched. Otherwise restriction keywords,
        /// which have no phrase and no words, add nothing, and noise words are already dropped by
        /// parsing. For example, cats AND dogs gives the expansions of cats and dogs joined by
        /// single spaces, with the trailing space trimmed.
        /// </summary>
        public string GetSynonymsForKeyword(string keywords)
        {
            string returnString = string.Empty;

            try
            {
                if (!ThesaurusHelper.IsThesaurusFile)
                    return keywords;

                Keyword[] keywordsArray = Keyword.ParseKeywords(keywords);
                foreach (Keyword keywordString in keywordsArray)
                {
                    if (keywordString.IsPhrase)
                    {
                        string strWord = ExtractSynonymsFromThesaurusFile(keywordString.Phrase, true);
                        if (string.IsNullOrEmpty(strWord))
                        {
                            returnString += "\"" + keywordString.Phrase + "\" ";
                        }
                        else
                        {
                            returnString += strWord + " ";
                        }
                    }
                    else
                    {
                        for (int i = 0; i < keywordString.Words.Length; i++)
                        {
                            string strWord = ExtractSynonymsFromThesaurusFile(keywordString.Words[i].ToString(), false);
                            if (string.IsNullOrEmpty(strWord))
                            {
                                returnString += keywordString.Words[i].ToString() + " ";
                            }
                            else
                            {
                                returnString += strWord + " ";
                            }
                        }

                    }
                }

                returnString = returnString.TrimEnd(" ".ToCharArray());

                m_loggedErrorAlreadySynonymsForKeyword = false;
            }
            catch (System.Exception e)
            {
                if (!m_loggedErrorAlreadySynonymsForKeyword)
                {
                    Logger.Error("GetSynonymsForKeyword", "Keywords: " + keywords, e);
                    m_loggedErrorAlreadySynonymsForKeyword = true;
                }

                // Any failure returns the original input unchanged.
                returnString = keywords;
            }

            return returnString;
        }

        /// <summary>
        /// ParseKeywords runs outside the try, so its exceptions reach the caller. The first loop
        /// seeds each slot: a phrase gets its quoted text and any other keyword gets its word. A
        /// multi-word keyword is overwritten word by word and keeps the last one, and a restriction
        /// leaves its slot null.
        /// </summary>
        public string[] GetSynonymsCollectionForKeyword(string keywords)
        {
            string returnString = string.Empty;

            Keyword[] keywordIdentifier = Keyword.ParseKeywords(keywords);
            string[] keywordsArray = new string[keywordIdentifier.Length];
            for (int j = 0; j < keywordIdentifier.Length; j++)
            {
                if (keywordIdentifier[j].IsPhrase)
                    keywordsArray[j] = "\"" + keywordIdentifier[j].Phrase + "\"";
                else
                    for (int i = 0; i < keywordIdentifier[j].Words.Length; i++)
                        keywordsArray[j] = keywordIdentifier[j].Words[i].ToString();
            }

            // Without a thesaurus, single words are also wrapped in quotes here; with one, each
            // slot gets the trimmed synonym string. If a lookup throws, the slots not yet reached
            // keep their seeded values.
            try
            {
                for (int j = 0; j < keywordIdentifier.Length; j++)
                {
                    if (keywordIdentifier[j].IsPhrase)
                    {
                        if (!ThesaurusHelper.IsThesaurusFile)
                            returnString = "\"" + keywordIdentifier[j].Phrase + "\"";
                        else
                        {
                            returnString = ExtractSynonymsFromThesaurusFile(keywordIdentifier[j].Phrase, true);
                            returnString = returnString.TrimEnd(" ".ToCharArray());
                        }
                        keywordsArray[j] = returnString;
                    }
                    else
                    {
                        for (int i = 0; i < keywordIdentifier[j].Words.Length; i++)
                        {
                            if (!ThesaurusHelper.IsThesaurusFile)
                                returnString = "\"" + keywordIdentifier[j].Words[i].ToString() + "\"";
                            else
                            {
                                returnString = ExtractSynonymsFromThesaurusFile(keywordIdentifier[j].Words[i].ToString(), false);
                                returnString = returnString.TrimEnd(" ".ToCharArray());
                            }
                            keywordsArray[j] = returnString;
                        }
                    }
                }

                m_loggedErrorAlreadySynonymsCollectionForKeyword = false;
            }
            catch (System.Exception e)
            {
                if (!m_loggedErrorAlreadySynonymsCollectionForKeyword)
                {
                    Logger.Error("GetSynonymsCollectionForKeyword", "Keywords: " + keywords, e);
                    m_loggedErrorAlreadySynonymsCollectionForKeyword = true;
                }
            }

            return keywordsArray;
        }

        /// <summary>
        /// The lookup runs only when the DataSet has a table named sub and the keyword has no
        /// trailing *. It filters the fourth table on its first column with single quotes doubled,
        /// so it's becomes the literal 'it''s'. With no match the keyword comes back, quoted if it
        /// is a phrase. Otherwise each matching row's parent, reached through the first relation,
        /// supplies all of its child rows, the match included. Their first-column values are
        /// appended with a trailing space, and multi-word values are quoted, e.g. car automobile
        /// "motor vehicle".
        /// </summary>
        public string ExtractSynonymsFromThesaurusFile(string keyword, bool isPhrase)
        {
            string returnString = string.Empty;

            string strExp = string.Empty;
            DataRow[] drFindRow = null;
            DataSet thesaurusDB = null;

            thesaurusDB = ThesaurusHelper.GetThesaurusDataSet();
            if (thesaurusDB.Tables.Contains("sub") && !(keyword.EndsWith("*")))
            {
                strExp = thesaurusDB.Tables[3].Columns[0].ColumnName + " = '" + keyword.Replace("'", "''") + "'";
                drFindRow = thesaurusDB.Tables[3].Select(strExp);
            }

            if ((drFindRow == null) || (drFindRow.Length == 0))
            {
                if (isPhrase)
                    keyword = "\"" + keyword + "\"";

                returnString += keyword;
            }
            else
                for (int i = 0; i < drFindRow.Length; i++)
                {
                    // A keyword found in several groups appends every group's terms, so terms can
                    // repeat.
                    DataRow[] rows = drFindRow[i].GetParentRow(thesaurusDB.Relations[0]).GetChildRows(thesaurusDB.Relations[0]);
                    foreach (DataRow row in rows)
                    {
                        string newKeyword = row[0].ToString();
                        if (newKeyword.Contains(" ")) newKeyword = '"' + newKeyword + '"';
                        returnString += newKeyword + " ";
                    }
                }

            return returnString;
        }
    }
}
