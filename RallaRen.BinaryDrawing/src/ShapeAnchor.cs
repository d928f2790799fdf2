namespace RallaRen {
	/// <summary>
	/// Represents the rectangle that anchors a shape.
	/// </summary>
	internal class ShapeAnchor : IShapeAnchor {
		/// <summary>
		/// Bounds are kept as edges rather than size, so width and height are Right-Left and
		/// Bottom-Top.
		/// </summary>
		private float m_left;
		private float m_top;
		private float m_right;
		private float m_bottom;

		/// <summary>
		/// Initializes an empty shape anchor.
		/// </summary>
		public ShapeAnchor() {
		}

		/// <summary>
		/// Initializes a shape anchor with the given bounds.
		/// </summary>
		/// <param name="left">The left bound.</param>
		/// <param name="top">The top bound.</param>
		/// <param name="right">The right bound.</param>
		/// <param name="bottom">The bottom bound.</param>
		public ShapeAnchor(float left, float top, float right, float bottom) {
			this.m_left = left;
			this.m_top = top;
			this.m_right = right;
			this.m_bottom = bottom;
		}

		/// <summary>
		/// The left bound of the anchor.
		/// </summary>
		public float Left {
			get { return this.m_left; }
			set { this.m_left = value; }
		}

		/// <summary>
		/// The top bound of the anchor.
		/// </summary>
		public float Top {
			get { return this.m_top; }
			set { this.m_top = value; }
		}

		/// <summary>
		/// The right bound of the anchor.
		/// </summary>
		public float Right {
			get { return this.m_right; }
			set { this.m_right = value; }
		}

		/// <summary>
		/// The bottom bound of the anchor.
		/// </summary>
		public float Bottom {
			get { return this.m_bottom; }
			set { this.m_bottom = value; }
		}
	}
}
