/*
 * Collects the words pushed by the stemmer in arrival order. PutWord and PutAltWord are handled
 * alike, each keeping the first cwc characters of the buffer, and Stemmer reads the list once
 * generation returns.
 */
using System.Collections.Generic;

namespace RallaRen.LongitudePreviewServices.Search.Stemming
{
    internal class WordFormSink : IWordFormSink
    {
        private readonly List<string> m_Words = new List<string>();

        #region Implementation of IWordFormSink

        public void PutAltWord(string pwcInBuf, int cwc)
        {
            m_Words.Add(pwcInBuf.Substring(0, cwc));
        }

        public void PutWord(string pwcInBuf, int cwc)
        {
            m_Words.Add(pwcInBuf.Substring(0, cwc));
        }

        public List<string> Words
        {
            get { return m_Words; }
        }

        #endregion
    }
}
