using System;

namespace RallaRen.LongitudePreviewServices.Search
{
    /// <summary>
	/// This class is used to return the rank information for a document after querying the index. 
	/// </summary>
	public class IdentifierRank
	{
		private Guid m_longitudeIdentifier;
		private double m_Rank;
        /// <summary>
        /// This constructor constructs a new identifier Rank object from the passed parameters
        /// </summary>
        /// <param name="id">The id for the document</param>
        /// <param name="rank">The search rank</param>
        public IdentifierRank(Guid id,double rank)
		{
            this.m_longitudeIdentifier = id;
			this.m_Rank = rank;
		}

		#region Properties

		/// <summary>
		/// The unique RallaRen identifier for the document.
		/// </summary>
		public Guid LongitudeIdentifier
		{
            get { return m_longitudeIdentifier; }
            set { m_longitudeIdentifier = value; }
		}

		/// <summary>
		/// The document rank.
		/// </summary>
		public double Rank
		{
			get{return m_Rank;}
			set{m_Rank=value;}
		}

		#endregion
	}
}
