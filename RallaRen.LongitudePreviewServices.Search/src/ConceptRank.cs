/*
 * Holds a concept string paired with a double rank as a plain mutable pair, with no checks on
 * either value.
 */
namespace RallaRen.LongitudePreviewServices.Search
{
    public class ConceptRank
    {
        private string m_Concept;
        private double m_Rank;

        public string Concept
        {
            get { return m_Concept; }
            set { m_Concept = value; }
        }

        public double Rank
        {
            get { return m_Rank; }
            set { m_Rank = value; }
        }
    }
}
