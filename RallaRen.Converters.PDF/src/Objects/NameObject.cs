namespace RallaRen
{
    /// <summary>
    ///   NameObject structure (ISO 32000-1, 7.3.5): an atomic symbol written as /Name.
    ///   Two names are equal when their values are, so a name can key a dictionary.
    /// </summary>
    internal class NameObject : PDFObject
    {
        /// <summary>
        ///   The name without its leading solidus, with #xx escapes already resolved.
        /// </summary>
        public string Val;

        public NameObject()
            : base( ObjectType.Name )
        {
        }

        public override bool Equals( object obj )
        {
            return obj is NameObject name && name.Val == Val;
        }

        public override int GetHashCode()
        {
            return Val == null ? 0 : Val.GetHashCode();
        }

        public override string ToString()
        {
            return "/" + Val;
        }
    }
}
