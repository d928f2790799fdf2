using System.Globalization;

namespace RallaRen
{
    /// <summary>
    ///   NumericObject structure (ISO 32000-1, 7.3.3): an integer or real number, held as a double.
    /// </summary>
    internal class NumericObject : PDFObject
    {
        public double Val;

        public NumericObject()
            : base( ObjectType.Numeric )
        {
        }

        public override string ToString()
        {
            return Val.ToString( CultureInfo.InvariantCulture );
        }
    }
}
