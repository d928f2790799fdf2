namespace RallaRen
{
    /// <summary>
    /// Description of ContainerAlgortithm.
    /// </summary>
    class ContainerAlgortithm
    {
        public ContainerAlgortithm()
        {
        }
        
        #region Attributes
		/// <summary>
		/// Starts true, so the first Html part is treated as opening a new div container.
		/// </summary>
		private bool m_isNewDivContainer = true;
		/// <summary>
		/// A flag that indicates if there is a new <c>div</c> tag in current Html part.
		/// </summary>
		public bool IsNewDivContainer {
			get { return m_isNewDivContainer; }
			set { m_isNewDivContainer = value; }
		}
        #endregion
    }
}
