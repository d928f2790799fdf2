using RallaRen.VML;

namespace RallaRen
{
	/// <summary>
	/// Whether the segment type is extension or not.
	/// </summary>
	internal enum ExtendedSegmentType
	{
		/// <summary>
		/// Extension value 0 means the segment carries no extended meaning; the others select an
		/// extended drawing operation.
		/// </summary>
		Extension = 0x00,
		AngleEllipseTo = 0x01,
		AngleEllipse = 0x02,
		ArcTo = 0x03,
		Arc = 0x04,
		ClockwiseArcTo = 0x05,
		ClockwiseArc = 0x06,
		EllipticalQuadrantX = 0x07,
		EllipticalQuadrantY = 0x08,
		QuadraticBezier = 0x09,
		NoFill = 0x0A,
		NoLine = 0x0B,
		AutoLine = 0x0C,
		AutoCurve = 0x0D,
		CornerLine = 0x0E,
		CornerCurve = 0x0F,
		SmoothLine = 0x10,
		SmoothCurve = 0x11,
		SymmetricLine = 0x12,
		SymmetricCurve = 0x13,
		Freeform = 0x14,
		FillColor = 0x15,
		LineColor = 0x16,
		// The MSOPATHESCAPE names of [MS-ODRAW] 2.2.50 that BinaryCustomShape uses.
		msopathEllipticalQuadrantX = EllipticalQuadrantX,
		msopathEllipticalQuadrantY = EllipticalQuadrantY
	}

	/// <summary>
	/// Defines the type of a segment.
	/// </summary>
	internal enum SegmentType
	{
		/// <summary>
		/// Values are fixed numeric codes read from the binary path, so they must not be
		/// renumbered.
		/// </summary>
		LineTo = 0x00,
		CurveTo = 0x01,
		MoveTo = 0x02,
		Close = 0x03,
		End = 0x04,
		Escape = 0x05,
		ClientEscape = 0x06,
		/// <summary>
		/// Invalid is the highest code; anything at or above it cannot be a valid segment.
		/// </summary>
		Invalid = 0x07
	}

	internal enum JoinStyle
	{
		/// <summary>
		/// Numeric values are stored codes; keep the order.
		/// </summary>
		Bevel = 0,
		Miter = 1,
		Round = 2
	}

	/// <summary>
	/// Monikers types
	/// </summary>
	public enum MonikerType
	{
		/// <summary>
		/// The object is it's own moniker.
		/// </summary>
		None = 0,

		/// <summary>
		/// A URL moniker.
		/// </summary>
		URLMoniker = 1,

		/// <summary>
		/// A file moniker.
		/// </summary>
		FileMoniker = 2,

		/// <summary>
		/// A composite moniker.
		/// </summary>
		CompositeMoniker = 3,

		/// <summary>
		/// An anti-moniker.
		/// </summary>
		AntiMoniker = 4,

		/// <summary>
		/// An item moniker.
		/// </summary>
        ItemMoniker = 5
	}

	internal interface IMoniker
	{
		string LinkTo { get;}
	}
}
