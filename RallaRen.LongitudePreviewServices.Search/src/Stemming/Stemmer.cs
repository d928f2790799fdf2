/*
 * Wraps a stemmer object. Each GenerateWordForms call initializes it, passes the keyword with its
 * length, and returns the forms collected by a fresh WordFormSink, so no words carry over between
 * calls.
 */
using System.Linq;

namespace RallaRen.LongitudePreviewServices.Search.Stemming
{
    internal class Stemmer : IStemmer
    {
        private readonly ICOMStemmer m_COMStemmer;

        internal Stemmer(ICOMStemmer comStemmer)
        {
            m_COMStemmer = comStemmer;
        }

        #region Implementation of IStemmer

        public string[] GenerateWordForms(string keyword)
        {
            var sink = new WordFormSink();
            bool unused;
            m_COMStemmer.Init(1000, out unused);
            m_COMStemmer.GenerateWordForms(keyword, keyword.Length, sink);
            return sink.Words.ToArray();
        }

        #endregion
    }
}
