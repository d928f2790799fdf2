namespace RallaRen.Longitude.Import
{
    using System.Collections.Generic;

    /// <summary>
    /// Represents a document having been converted
    /// </summary>
    public class ConvertedDocument : Document
    {
    #region Constants & Fields
        /// <summary>
        /// The page list starts empty and is exposed directly, so callers fill it in place.
        /// </summary>
        private List<DocumentPage> m_Pages = new List<DocumentPage>();
    #endregion
        
        /// <summary>
        /// Constructor.  Creates a converted document from a Document
        /// </summary>
        /// <param name="doc"></param>
        public ConvertedDocument(Document doc) : base(doc) 
        {
            // base(doc) runs before this check, so a null doc may fail in the base constructor
            // first.
            if (doc == null)
                throw new System.ArgumentNullException("doc");
        }


        /// <summary>
        /// Gets the pages in the document.
        /// </summary>
        public List<DocumentPage> Pages
        {
            get { return m_Pages; }
        }

    }
}
