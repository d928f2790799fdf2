namespace RallaRen
{
	using System;
	using DocumentFormat.OpenXml;
	using System.Drawing;

	/// <summary>
	/// Creates FreeFormElement objects out of a DrawingML path.
	/// </summary>
	internal class FreeFormElementFactory
	{
		/// <summary>
		/// Builds a new FreeFormElement out of the input parameters
		/// </summary>
		/// <param name="element">The DrawingML path element that will be converted into this FreeFormElement</param>
		/// <param name="lastPoint">Previous point in absolute coordinates (in pixels)</param>
		public static FreeFormElement CreateFreeFormElement(OpenXmlElement element, PointF lastPoint)
		{

			// The switch uses LocalName, so it matches the command whatever namespace prefix the
			// element carries.
			switch (element.LocalName)
			{
				case "moveTo":
					return new FreeFormMoveTo(element, lastPoint);
				case "lnTo":
					return new FreeFormLineTo(element, lastPoint);
				case "cubicBezTo":
				case "quadBezTo":
					return new FreeFormCurveTo(element, lastPoint);
				case "arcTo":
					return new FreeFormArcTo(element, lastPoint);
				// Close is built without the element or the last point, so its EndPoint is (0,0).
				case "close":
					return new FreeFormClosePath();
				default:
					// Any other command stops the whole shape instead of skipping the command.
					throw new UnexpectedErrorException("Free-form shape processor",
								   new NotSupportedException("Path command '" + element.LocalName + "' is not supported."));
			}
		}
	}

}
