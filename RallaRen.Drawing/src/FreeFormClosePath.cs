namespace RallaRen
{
	using System.Xml;
	using DocumentFormat.OpenXml;
	using System.Drawing;

	internal class FreeFormClosePath : FreeFormElement
	{
		/// <summary>
		/// Passes the element to the base constructor, which calls InitializeParameters; that does
		/// nothing here, so EndPoint stays at (0,0).
		/// </summary>
		public FreeFormClosePath(OpenXmlElement dummy, PointF lastPoint) : base(dummy, lastPoint) { }

		/// <summary>
		/// Constructor for the close-path element associated to a DrawingML path
		/// </summary>
		/// <param name="parent">A FreeFormPath representing the DrawingML path</param>		
		public FreeFormClosePath(FreeFormPath parent)
		{
			// Only marks the parent's current last subpath as closed. This element stores no point
			// of its own.
			parent.SetClosedSubPath();
		}

		public FreeFormClosePath() { }
		/// <summary>
		/// Does nothing
		/// </summary>
		public override void Draw(XmlWriter pen)
		{
			//do nothing
		}

		/// <summary>
		/// A close command carries no point, so there is nothing to read.
		/// </summary>
		public override void InitializeParameters(OpenXmlElement pathElement, PointF lastPoint) { }
	}
}
