/*
 * Pairs the DocShapeAnchor given at construction with a DocShapeColor that each instance creates,
 * and exposes both through IHostInfo.
 */
namespace RallaRen
{
	internal class DocHostInfo : IHostInfo
	{
		private IShapeAnchor m_shapeAnchor;
		private IShapeColor m_shapeColor = new DocShapeColor(); // Always constructed immediately.

		public DocHostInfo(DocShapeAnchor shapeAnchor)
		{
			m_shapeAnchor = shapeAnchor;
		}

		public IShapeAnchor ShapeAnchor
		{
			get { return m_shapeAnchor; }
		}

		public IShapeColor ShapeColor
		{
			get { return m_shapeColor; }
		}
	}
}
