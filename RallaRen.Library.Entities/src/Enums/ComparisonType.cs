namespace RallaRen.Library.Entities
{
    /// <summary>
    /// How a rule's expression is compared with a document URL.
    /// </summary>
    public enum ComparisonType
    {
        StartsWith = 0,
        RegularExpression = 1
    }
}
