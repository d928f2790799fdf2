namespace RallaRen
{
    /// <summary>
    ///   IndirectRef structure (ISO 32000-1, 7.3.10): "objNo genNo R", a reference to an indirect
    ///   object. Two references are equal when they name the same object and generation.
    /// </summary>
    internal class IndirectRef : PDFObject
    {
        public int ObjNo;
        public int GenerationNo;

        public IndirectRef()
            : base( ObjectType.IndirectReference )
        {
        }

        public IndirectRef( int objNo, int generationNo )
            : this()
        {
            ObjNo = objNo;
            GenerationNo = generationNo;
        }

        public override bool Equals( object obj )
        {
            return obj is IndirectRef other && other.ObjNo == ObjNo && other.GenerationNo == GenerationNo;
        }

        public override int GetHashCode()
        {
            return ( ObjNo * 397 ) ^ GenerationNo;
        }

        public override string ToString()
        {
            return string.Format( "{0} {1} R", ObjNo, GenerationNo );
        }
    }
}
