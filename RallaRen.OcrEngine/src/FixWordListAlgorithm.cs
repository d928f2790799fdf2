/*
 * Splits OCR words whose characters drift apart into separate words, each with a bounding box that
 * encloses only its own characters. FixBrokenWordsBBox walks the list in order and hands each word
 * to FixBrokenSingleWordBBox, which appends either the word itself or its pieces to one shared
 * output list, so word order is kept. A new piece starts when a character lies wholly below the
 * previous one, or sits farther to its right than the taller of the two heights. The two
 * bounding-box helpers then reset or grow the current piece's box.
 */
using System;
using System.Collections.Generic;

namespace RallaRen.OcrEngine
{
    internal class FixWordListAlgorithm
    {
        //Convert an OCR Word list parsed from the output of the wrapper
        public List<Tessnet2Word> FixBrokenWordsBBox(List<Tessnet2Word> wordList)
        {

            // A null or empty input yields a new empty list, never null, so callers can write
            // output without a null check.
            if (wordList == null || wordList.Count == 0)
            {
                return new List<Tessnet2Word>();
            }

            List<Tessnet2Word> fixedWords = new List<Tessnet2Word>();
            try
            {
                foreach (var word in wordList)
                {
                    FixBrokenSingleWordBBox(word, ref fixedWords);
                }
            }
            catch (Exception e)
            {
                Logger.Warn("OCR word list analyzer throwed exception: " + e.Message);
                // Any exception while splitting discards the partial result and returns the input
                // list unchanged. This includes a null word or a word with null Text.
                fixedWords = wordList;
            }

            return fixedWords;
        }

        // Fixes one Tesseract word to multiple words if needed
        private void FixBrokenSingleWordBBox(Tessnet2Word word, ref List<Tessnet2Word> appendHere)
        {
            int wordCount = 0;
            if (word.CharList != null)
            {
                wordCount = word.CharList.Count;
            }

            // No fix needed
            // or
            // Something wrong with the word construction (might be a invisible OCR word, 
            // we can't conclude these words are space, space messes word justification),
            // be safe and do the non fix
            if (word.Text.Length > wordCount || wordCount == 0)
            {
                appendHere.Add(word);
            }
            else
            {
                Tessnet2Word singleWord = new Tessnet2Word();
                singleWord.Text = string.Empty;
                singleWord.CharList = new List<Tessnet2Character>();

                Tessnet2Character prevChar = null;
                bool first = true;

                foreach (Tessnet2Character ch in word.CharList)
                {
                    bool breakWord = false;

                    if (first)
                    {
                        singleWord.Text += ch.Value.ToString();
                        singleWord.CharList.Add(ch);
                        SetWordBBoxToCharBBox(ref singleWord, ch);
                        first = false;

                        prevChar = ch;
                        continue;
                    }

                    // Not on top of each other
                    if (prevChar.Bottom < ch.Top)
                    {
                        breakWord = true;
                    }

                    {
                        // Gap rule traced: the previous box spans 10–20 across and 0–12 down, and
                        // this one is 10 high, so bbHeight is 12. A Left above 32 breaks the word,
                        // while 30 keeps it.
                        int bbHeight = Math.Max(prevChar.Bottom - prevChar.Top, ch.Bottom - ch.Top);
                        if (ch.Left > prevChar.Right + bbHeight)
                        {
                            breakWord = true;
                        }
                    }

                    if (breakWord)
                    {
                        // The finished piece is emitted before this character starts the next one,
                        // which keeps the output in reading order.
                        appendHere.Add(singleWord);

                        singleWord = new Tessnet2Word();
                        singleWord.Text = string.Empty;
                        singleWord.CharList = new List<Tessnet2Character>();

                        singleWord.Text += ch.Value.ToString();
                        singleWord.CharList.Add(ch);
                        SetWordBBoxToCharBBox(ref singleWord, ch);
                    }
                    else
                    {
                        singleWord.Text += ch.Value.ToString();
                        singleWord.CharList.Add(ch);
                        ExpandWordBBoxToCharBBox(ref singleWord, ch);
                    }

                    prevChar = ch;
                }

                // The last piece is never emitted inside the loop, so it is added here. It always
                // holds at least the first character.
                if (singleWord.Text.Length > 0)
                {
                    appendHere.Add(singleWord);
                }

            }
        }

        /// <summary>
        /// Replaces the word's box with this character's box when a new piece starts.
        /// </summary>
        private void SetWordBBoxToCharBBox(ref Tessnet2Word word, Tessnet2Character ch)
        {
            word.Left = ch.Left;
            word.Top = ch.Top;
            word.Right = ch.Right;
            word.Bottom = ch.Bottom;
        }

        /// <summary>
        /// Grows the box to the union of itself and the character's box.
        /// </summary>
        private void ExpandWordBBoxToCharBBox(ref Tessnet2Word word, Tessnet2Character ch)
        {
            word.Left = Math.Min(word.Left, ch.Left);
            word.Top = Math.Min(word.Top, ch.Top);
            word.Right = Math.Max(word.Right, ch.Right);
            word.Bottom = Math.Max(word.Bottom, ch.Bottom);
        }

     }
}
