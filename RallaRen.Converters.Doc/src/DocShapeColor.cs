/*
 * Turns a color value into a string through ColorParser.GetColor.
 */
namespace RallaRen
{
	internal class DocShapeColor : IShapeColor
	{
		public DocShapeColor()
		{
		}

		public string GetShapeColor(uint colorValue)
		{
			// The unchecked cast wraps values above int.MaxValue to negative numbers.
			return ColorParser.GetColor((int)colorValue, true);
		}
	}
}
