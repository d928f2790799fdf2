using DocumentFormat.OpenXml;

namespace RallaRen {
	/// <summary>
	/// Represents a OpenXmlElement build that is able to build an Open Xml element 
	/// from a binary shape representation.
	/// </summary>
	internal class OpenXmlElementBuilder {
		/// <summary>
		/// Builds and returns the Open Xml representation of a binary shape.
		/// </summary>
		/// <param name="binaryShape">The clas of type BinaryShape</param>
		/// <returns>Represents a given binary shape in Open Xml.</returns>
		public static OpenXmlElement GetOpenXmlElement(BinaryShape binaryShape) {
			// A null shape gives a null element rather than an exception.
			if (binaryShape == null) { return null; }
			return binaryShape.BuildOpenXmlElement();
		}
	}
}
