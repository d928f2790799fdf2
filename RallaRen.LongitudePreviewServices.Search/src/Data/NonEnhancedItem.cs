namespace RallaRen.LongitudePreviewServices.Search.Data
{
    /* Represents items that we can't manipulate, such as list items
     * or events, as well as creators that might create items that 
     * don't include documents. 
     * */
    public class NonEnhancedItem : SharePointItem
    {
        /// <summary>
        /// Wraps a query row without enhancement data; the state is shared when an EnhancedItem is
        /// built from it.
        /// </summary>
        public NonEnhancedItem(QueryRow row) : base(new SharePointItemState(row))
        {
            
        }
        public NonEnhancedItem(string xmlString) : base(xmlString)
        {
        }
        /// <summary>
        /// Lets subclasses supply an already built state.
        /// </summary>
        protected NonEnhancedItem(SharePointItemState state) : base(state)
        {
            
        }
    }
}
