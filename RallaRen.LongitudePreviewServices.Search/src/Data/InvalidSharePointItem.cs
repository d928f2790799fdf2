namespace RallaRen.LongitudePreviewServices.Search.Data
{
    /* For objects that don't have a url in sharepoint
     * and therefore can't be resolved to a real document
     * */
    public class InvalidSharePointItem : NonEnhancedItem
    {
        public InvalidSharePointItem(QueryRow row) : base(new SharePointItemState(row))
        {

        }

        /// <summary>
        /// LongitudeIdentifier is always null for this type, so callers must check before using it.
        /// </summary>
        public InvalidSharePointItem(string xmlString) : base(xmlString)
        {

        }
        /// <summary>
        /// Overrides the identifier read from state so the item never resolves to a document.
        /// </summary>
        public override LongitudeIdentifier LongitudeIdentifier
        {
            get
            {
                return null;
            }
        }

    }
}
