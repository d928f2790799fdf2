namespace RallaRen.LongitudePreviewServices.Search.Data
{
    public class SharePointItemFactory
    {
        /* It identifies the type and returns the correct non-enhanced object
         * Right now the only identified abnormal type is an invalid item,
         * which is created when there's no URL in the item. 
         * */
        public static NonEnhancedItem CreateNonEnhancedItem(QueryRow row)
        {
            // Builds the item first to learn its URL; an empty URL means it cannot map to a
            // document.
            var item = new NonEnhancedItem(row);
            if(string.IsNullOrEmpty(item.Url))
                return new InvalidSharePointItem(row);

            return item;
        }
    }
}
