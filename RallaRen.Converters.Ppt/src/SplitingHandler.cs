/*
 * Turns one text box's flat text, plus its paragraph and character run records, into
 * PptParagraphObject instances holding PptRunObject children. SetParagraphRunList must be called
 * before Handle, while SetCharacterRunList and SetText supply the other inputs. Handle slices the
 * text by paragraph lengths and spreads the character runs over those paragraphs, splitting any
 * run that crosses a paragraph end. Each paragraph's text is then sliced by its runs through
 * GetFinalPairs, and each run is broken at carriage returns so that every '\r' ends an output
 * paragraph. The two pair classes only carry these intermediate slices.
 */
using System;
using System.Collections.Generic;

namespace RallaRen
{
    /// <summary>
    /// pair(CharacterRun, Text)
    /// </summary>
    internal class CharacterRun_Text_Pair
    {
        /// <summary>
        /// character Run
        /// </summary>
        private CharacterRun m_characterRun;

        /// <summary>
        /// text
        /// </summary>
        private string m_text;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="characterRun">character Run</param>
        /// <param name="text">text</param>
        public CharacterRun_Text_Pair(CharacterRun characterRun, string text)
        {
            m_characterRun = characterRun;
            m_text = text;
        }

        /// <summary>
        /// text
        /// </summary>
        public string Text
        {
            get
            {
                return m_text;
            }
        }

        /// <summary>
        /// character Run
        /// </summary>
        public CharacterRun CharacterRun
        {
            get
            {
                return m_characterRun;
            }
        }
    }

    /// <summary>
    /// pair(ParagraphRun, {(CharacterRuns, Text)})
    /// </summary>
    internal class ParagraphRun_CharacterRunList_Text_Pair
    {
        /// <summary>
        /// ParagraphRun
        /// </summary>
        private ParagraphRun m_paragraphRun;

        /// <summary>
        /// CharacterRuns
        /// </summary>
        private List<CharacterRun> m_characterRunList;

        /// <summary>
        /// text
        /// </summary>
        private string m_text;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="paragraphRun">paragraphRun</param>
        /// <param name="text">text</param>
        public ParagraphRun_CharacterRunList_Text_Pair(ParagraphRun paragraphRun, string text)
        {
            m_paragraphRun = paragraphRun;
            m_text = text;
            m_characterRunList = new List<CharacterRun>();
        }

        /// <summary>
        /// text
        /// </summary>
        public string Text
        {
            get
            {
                return m_text;
            }
        }

        /// <summary>
        /// ParagraphRun
        /// </summary>
        public ParagraphRun ParagraphRun
        {
            get
            {
                return m_paragraphRun;
            }
        }

        /// <summary>
        /// CharacterRunList
        /// </summary>
        public List<CharacterRun> CharacterRunList
        {
            get
            {
                return m_characterRunList;
            }
        }

        /// <summary>
        /// add character run
        /// </summary>
        /// <param name="characterRun">character Run</param>
        public void AddCharacterRun(CharacterRun characterRun)
        {
            m_characterRunList.Add(characterRun);
        }

        /// <summary>
        /// get characterRunTextList
        /// </summary>
        public List<CharacterRun_Text_Pair> GetFinalPairs()
        {
            List<CharacterRun_Text_Pair> characterRunTextList = new List<CharacterRun_Text_Pair>();
            string text = m_text;

            // Runs consume the text front to back by their Length; for example, "Hello world" with
            // run lengths 5 and 6 yields "Hello" and " world". Once the text is used up, the
            // current run gets what is left and later runs get empty strings.
            if (m_characterRunList.Count > 0)
            {
                foreach (CharacterRun characterRun in m_characterRunList)
                {
                    String runText = text.Length < characterRun.Length ? text : text.Substring(0, (int)characterRun.Length);
                    text = text.Length < characterRun.Length ? string.Empty : text.Remove(0, (int)characterRun.Length);

                    CharacterRun_Text_Pair characterRunText = new CharacterRun_Text_Pair(characterRun, runText);

                    characterRunTextList.Add(characterRunText);
                }
            }
            else
            {
                // Without runs the whole text forms one pair with a null run, and PptRunObject
                // later receives that null as its CharacterRun.
                CharacterRun_Text_Pair characterRunText = new CharacterRun_Text_Pair(null, m_text);

                characterRunTextList.Add(characterRunText);
            }

            return characterRunTextList;
        }
    }

    /// <summary>
    /// spliting handler for textbox
    /// </summary>
    internal class SplitingHandler
    {
        /// <summary>
        /// paragraph Run list
        /// </summary>
        private List<ParagraphRun> m_paragraphRuns;

        /// <summary>
        /// character Run list
        /// </summary>
        private List<CharacterRun> m_characterRuns = new List<CharacterRun>();

        /// <summary>
        /// Text string
        /// </summary>
        private string m_text = String.Empty;

        /// <summary>
        /// Ppt textbox object
        /// </summary>
        private PptTextBoxObject m_textBox;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="pptTextBoxObject">pptTextBoxObject</param>
        public SplitingHandler(PptTextBoxObject pptTextBoxObject)
        {
            m_textBox = pptTextBoxObject;
        }

        /// <summary>
        /// set text RunList
        /// </summary>
        /// <param name="paragraphRuns">paragraphRuns</param>
        public void SetParagraphRunList(List<ParagraphRun> paragraphRuns)
        {
            m_paragraphRuns = paragraphRuns;
        }

        /// <summary>
        /// set text RunList
        /// </summary>
        /// <param name="characterRuns">characterRuns</param>
        public void SetCharacterRunList(List<CharacterRun> characterRuns)
        {
            // Handle shortens the Length of these same CharacterRun objects when it splits a run,
            // so the caller's records are changed.
            m_characterRuns = characterRuns;
        }

        /// <summary>
        /// set text
        /// </summary>
        /// <param name="text">text string</param>
        public void SetText(string text)
        {
            m_text = text;
        }

        /// <summary>
        /// handle to convert text information to finer object
        /// </summary>
        public List<PptParagraphObject> Handle()
        {
            List<PptParagraphObject> textParas = new List<PptParagraphObject>();
            List<ParagraphRun_CharacterRunList_Text_Pair> paragraphRunCharacterRunListandTextList = new List<ParagraphRun_CharacterRunList_Text_Pair>();

            //split text into paragraphs
            String text = m_text;
            // Paragraph slicing uses the same front-to-back rule as GetFinalPairs, applied with
            // ParagraphRun lengths.
            if (m_paragraphRuns.Count > 0)
            {
                foreach (ParagraphRun paragraphRun in m_paragraphRuns)
                {
                    String paraText = text.Length < paragraphRun.Length ? text : text.Substring(0, (int)paragraphRun.Length);
                    text = text.Length < paragraphRun.Length ? string.Empty : text.Remove(0, (int)paragraphRun.Length);

                    ParagraphRun_CharacterRunList_Text_Pair paragraphRunCharacterRunListandText = new ParagraphRun_CharacterRunList_Text_Pair(paragraphRun, paraText);

                    paragraphRunCharacterRunListandTextList.Add(paragraphRunCharacterRunListandText);
                }



                // Character runs are assigned to paragraphs by counting down the characters left
                // in the current paragraph.
                int paragraph_index = 0;
                uint paraRemainTextCharsLen = (uint)paragraphRunCharacterRunListandTextList[0].Text.Length;
                for (int j = 0; j < m_characterRuns.Count; j++)
                {
                    // The count is unsigned, so this tests for zero; once the last paragraph is
                    // full, any further runs are not assigned.
                    if (paraRemainTextCharsLen <= 0)
                    {
                        if (paragraph_index == paragraphRunCharacterRunListandTextList.Count - 1)
                        {
                            break;
                        }
                        paragraph_index = paragraph_index + 1;
                        paraRemainTextCharsLen = (uint)paragraphRunCharacterRunListandTextList[paragraph_index].Text.Length;
                    }

                    if (m_characterRuns[j].Length <= paraRemainTextCharsLen)
                    {
                        paragraphRunCharacterRunListandTextList[paragraph_index].AddCharacterRun(m_characterRuns[j]);
                        paraRemainTextCharsLen = paraRemainTextCharsLen - m_characterRuns[j].Length;
                    }
                    else//need split
                    {
                        // A run longer than what remains is split: a clone carries the remaining
                        // count into this paragraph, the original is shortened by that much, and
                        // j-- reprocesses it against the next paragraph. For paragraphs of 6 and 5
                        // characters and runs of 4 and 7, the second run becomes a clone of 2 in
                        // the first paragraph and the original, now 5, in the second.
                        CharacterRun Charactor = m_characterRuns[j].Clone();
                        Charactor.Length = paraRemainTextCharsLen;
                        m_characterRuns[j].Length = m_characterRuns[j].Length - paraRemainTextCharsLen;
                        j--;
                        paragraphRunCharacterRunListandTextList[paragraph_index].AddCharacterRun(Charactor);
                        paraRemainTextCharsLen = 0;
                    }
                }
            }
            else
            {
                // With no paragraph runs, the whole text becomes one paragraph with a null
                // ParagraphRun and no character runs, so GetFinalPairs returns a single null-run
                // pair.
                ParagraphRun_CharacterRunList_Text_Pair paragraphRunCharacterRunListandText = new ParagraphRun_CharacterRunList_Text_Pair(null, m_text);

                paragraphRunCharacterRunListandTextList.Add(paragraphRunCharacterRunListandText);
            }

            foreach (ParagraphRun_CharacterRunList_Text_Pair paragraphRunCharacterRunListandText in paragraphRunCharacterRunListandTextList)
            {
                List<CharacterRun_Text_Pair> characterRunTextList = paragraphRunCharacterRunListandText.GetFinalPairs();
                PptParagraphObject paragraph = new PptParagraphObject();

                foreach (CharacterRun_Text_Pair characterRunText in characterRunTextList)
                {
                    PptRunObject run = new PptRunObject();

                    //split text into lines, firstly, split text into paragraphs by '\r', than for every paragraphs

                    //handle of soft return is added, since tags for each lines are different, split lines is necessary
                    string[] texts = characterRunText.Text.Split('\r');
                    // Every segment before the last ended at a '\r', so each one closes the
                    // paragraph being built, and a fresh paragraph and run are started. For
                    // example, text "ab", a carriage return, then "cd" emits a paragraph holding
                    // "ab" and opens a new one for "cd"; consecutive carriage returns produce
                    // paragraphs whose run text is empty.
                    for (int line_index = 0; line_index < texts.Length - 1; line_index++) //don't take last text
                    {
                        run.Text = texts[line_index];
                        run.CharacterRun = characterRunText.CharacterRun;
                        run.Parent = paragraph;
                        paragraph.ParagraphRun = paragraphRunCharacterRunListandText.ParagraphRun;
                        paragraph.Parent = m_textBox;
                        paragraph.AddPptRunObject(run);

                        textParas.Add(paragraph);
                        paragraph = new PptParagraphObject();
                        run = new PptRunObject();
                    }


                    // The last segment carries over into the open paragraph, where later runs may
                    // append to it; it is empty when the text ends in '\r', and then no run is
                    // added.
                    if (texts[texts.Length - 1] != String.Empty)
                    {
                        run.Text = texts[texts.Length - 1];
                        run.CharacterRun = characterRunText.CharacterRun;
                        run.Parent = paragraph;
                        paragraph.AddPptRunObject(run);
                    }
                }
                // A paragraph is emitted only if it has runs, so text ending in '\r' does not
                // create an extra empty paragraph; paragraphs closed inside the loop already got
                // their ParagraphRun and parent there.
                if (paragraph.RunChildren.Count > 0)
                {
                    paragraph.ParagraphRun = paragraphRunCharacterRunListandText.ParagraphRun;
                    paragraph.Parent = m_textBox;
                    textParas.Add(paragraph);
                }
            }

            return textParas;
        }
    }
}
