namespace RallaRen
{
	/// <summary>
	/// Implements the Fixed Point Number structure as defined
	/// by the Excel binary file specification.
	/// </summary>
	internal class FixedPointNumber
	{
		private short integral;
		private ushort fractional;

		public FixedPointNumber(short integral, ushort fractional)
		{
			this.integral = integral;
			this.fractional = fractional;
		}
		public FixedPointNumber(InternalFileReader reader)
		{
			// Fractional half precedes integral half in the stream; swapping these reads swaps the
			// halves.
			this.fractional = reader.ReadUInt16();
			this.integral = reader.ReadInt16();
		}
		/// <summary>
		/// Fraction always adds: integral -2, fractional 32768 gives -1.5.
		/// </summary>
		public double Value { get { return this.integral + this.fractional / 65536d; } }
	}
}
