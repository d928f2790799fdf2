namespace RallaRen.DocumentConversion.InMemoryOutput
{
    /// <summary>
    /// One metadata record of a fixed document, stored in MetadataMap under its id.
    /// </summary>
    public class Metadata
    {
        public Metadata(string value)
        {
            Value = value;
        }

        public string Value { get; set; }
    }
}
