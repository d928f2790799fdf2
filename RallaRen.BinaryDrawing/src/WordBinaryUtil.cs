namespace RallaRen
{
	internal class WordBinaryUtil
	{
		/// <summary>
		/// Get the shape rectangular value of the shape.
		/// </summary>
		/// <param name="shapeContainer">Shape Container as to retrieve the shape anchor value</param>
		/// <param name="hostInfo">Host Information.</param>
		/// <returns>Shape Rectangular value</returns>
		public static ShapeAnchor GetShapeAnchor(ShapeContainer shapeContainer, IHostInfo hostInfo)
		{
			// Without host anchor information no anchor is produced, and callers must handle null.
			if (hostInfo != null && hostInfo.ShapeAnchor != null)
			{
				return new ShapeAnchor
						(
						hostInfo.ShapeAnchor.Left / 20f * (float)BinaryDrawingConverter.PtToPx,
						hostInfo.ShapeAnchor.Top / 20f * (float)BinaryDrawingConverter.PtToPx,
						hostInfo.ShapeAnchor.Right / 20f * (float)BinaryDrawingConverter.PtToPx,
						hostInfo.ShapeAnchor.Bottom / 20f * (float)BinaryDrawingConverter.PtToPx
						);
			}

			return null;
		}

		/// <summary>
		/// Get the Rgb Hexadecimal value of the shape
		/// </summary>
		/// <param name="colorValue">Color value of the shape</param>
		/// <param name="hostInfo">Host information</param>
		/// <returns>RGB Hexa decimal string</returns>
		public static string GetRgbColor(uint colorValue, IHostInfo hostInfo)
		{
			// hostInfo and its ShapeColor must be non-null; this method does not check them.
			return hostInfo.ShapeColor.GetShapeColor(colorValue);
		}
	}
}
