namespace RallaRen.DocumentPreview.Common
{
    /// <summary>Names of the document properties the viewer service adds itself.</summary>
    public static class PropertyNames
    {
        public const string PublicUrl = "PublicUrl";
        public const string DocumentRating = "DocumentRating";
        public const string NumberOfReviews = "NumberOfReviews";
    }
}
