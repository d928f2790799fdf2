namespace RallaRen
{
	/// <summary>
	/// Class is used to represent the FKP elements in the WordDocument and the Table .
	/// </summary>
	internal class FormattedDiskPage
	{
		public FKPType m_type;
		public InternalFileStream m_wordStream;
		public byte m_crun;
		public int[] m_rgfc;

		/// <summary>
		/// Constructor for the FormattedDiskPage class
		/// </summary>
		public FormattedDiskPage()
		{
		}

		public enum FKPType
		{			
			Character,
			Paragraph
		}
	}
}
