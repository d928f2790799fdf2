using System.Drawing;

namespace RallaRen
{
	/// <summary>
	/// This is a reference box given by its size (ext) and its top-left offset (off).
	/// </summary>
	internal struct ShapeAdjust
	{
		/// <summary>
		/// Size of the reference bounding box.
		/// </summary>
		public PointF ext;

		/// <summary>
		/// Top left position of the reference bounding box.
		/// </summary>
		public PointF off;

		/// <summary>
		/// Constructor that assigns the reference bounding box values to this shape adjustment.
		/// </summary>
		public ShapeAdjust(PointF _ext, PointF _off)
		{
			ext = _ext;
			off = _off;
		}
	}
}
