/*
 * Immutable description of one database lookup strategy: the SQL template, the match type it
 * reports, a log label, and a converter applied to the requested URI.
 */
using System;
using RallaRen.Longitude.PreviewChecker.BLL.Entities;

namespace RallaRen.Longitude.PreviewChecker.BLL.ReferenceFinders.DatabaseReferenceFinders
{
    public class FindPerformer
    {
        private readonly string m_Query;
        private readonly UriMatchType m_MatchType;
        private readonly string m_Info;
        private readonly Func<string, string> m_Converter;

        public FindPerformer(string query, UriMatchType matchType, string info)
        {
            m_Query = query;
            m_MatchType = matchType;
            m_Info = info;
            // The three-argument form uses the identity converter, so the URI is searched
            // unchanged.
            m_Converter = s => s;
        }

        public FindPerformer(string query, UriMatchType matchType, string info, Func<string, string> converter) : this(query, matchType, info)
        {
            // Runs after the chained constructor and replaces the identity converter with the
            // given one, even when the given one is null.
            m_Converter = converter;
        }

        public string Query { get { return m_Query; } }
        public UriMatchType MatchType { get { return m_MatchType; } }
        public string Info { get { return m_Info; } }

        public Func<string, string> Converter
        {
            get { return m_Converter; }
        }
    }
}
