using RallaRen.VML;
namespace RallaRen {
	/// <summary>
	/// Class that provides methods convert an <see cref="ShapeTypes"/> to
	/// the corresponding <see cref="PredefinedShapeType"/>
	/// </summary>
	internal static class BinaryShapeTypeToPredefinedShapeType {
		/// <summary>
		/// Returns the correct <see cref="PredefinedShapeType"/> for a 
		/// <see cref="ShapeTypes"/>
		/// </summary>
		/// <param name="shapeType"></param>
		/// <returns></returns>
		public static PredefinedShapeType GetPredefinedShapeType (
			ShapeTypes shapeType) {
			// Only the four basic shapes map to a predefined type; everything else is Unknown.
			switch (shapeType) {
				case ShapeTypes.Rectangle:
					return PredefinedShapeType.Rectangle;

				case ShapeTypes.RoundRectangle:
					return PredefinedShapeType.RoundRectangle;

				case ShapeTypes.Ellipse:
					return PredefinedShapeType.Oval;

				case ShapeTypes.Line:
					return PredefinedShapeType.Line;

				default:
					// unknown shape type
					return PredefinedShapeType.Other;
			}
		}
	}
}
