/*
 * Holds a shape's four edges as floats, given directly or copied from a FileShapeAddress, and
 * exposes them read-only through IShapeAnchor.
 */
namespace RallaRen
{
	internal class DocShapeAnchor : IShapeAnchor
	{
		float m_left;
		float m_top;
		float m_right;
		float m_bottom;

		public DocShapeAnchor(float left, float top, float right, float bottom)
		{
			m_left = left;
			m_top = top;
			m_right = right;
			m_bottom = bottom;
		}

		/// <summary>
		/// Copies m_xaLeft, m_yaTop, m_xaRight and m_yaBottom unchanged, with no unit conversion.
		/// </summary>
		public DocShapeAnchor(FileShapeAddress fspa)
		{
			m_left = fspa.m_xaLeft;
			m_top = fspa.m_yaTop;
			m_right = fspa.m_xaRight;
			m_bottom = fspa.m_yaBottom;
		}

		public float Left
		{
			get { return m_left; }
		}

		public float Right
		{
			get { return m_right; }
		}

		public float Top
		{
			get { return m_top; }
		}

		public float Bottom
		{
			get { return m_bottom; }
		}
	}
}
