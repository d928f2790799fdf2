namespace RallaRen
{
	using System.Linq;
	using DocumentFormat.OpenXml;
	using System.Drawing;
	using System.Xml;

	/// <summary>
	/// Abstract base for the Free-Form elements, this simply provides the Draw method that needs to be implemented by whatever
	/// Free-Form element use in order to print their contents afterward.
	/// </summary>
	public abstract class FreeFormElement
	{
		#region Protected data members
		/// <summary>
		/// The end point of this path element
		/// </summary>
		protected PointF m_endPoint;

		/// <summary>
		/// The end point for the shape within the canvas
		/// </summary>
		public PointF EndPoint { get { return m_endPoint; } }

		/// <summary>
		/// An optional parameter for the drawing attributes scale on X axis
		/// </summary>
		protected float m_scaleX;

		/// <summary>
		/// An optional parameter for the drawing attributes scale on Y axis
		/// </summary>
		protected float m_scaleY;
		#endregion

		#region Public constructors

		/// <summary>
		/// Constructs this element from its DrawingML description and the coordinates of the previous point.
		/// </summary>
		/// <param name="pathElement">The DrawingML path element this element is created from</param>
		/// <param name="lastPoint">The last point in absolute coordinates</param>
		public FreeFormElement(OpenXmlElement pathElement, PointF lastPoint)
		{
			// The scales are set before InitializeParameters runs. That call is virtual and
			// reaches the derived override before the derived constructor body runs.
			m_scaleX = 1;
			m_scaleY = 1;
			InitializeParameters(pathElement, lastPoint);
		}

		/// <summary>
		/// Constructs the element without any kind of initialization, this is used in cases such as
		/// the close path that receives the entire path and establishes its own properties.
		/// </summary>
		public FreeFormElement()
		{
			// Scale 1 leaves coordinates unchanged until SetScale is called.
			m_scaleX = 1;
			m_scaleY = 1;
		}
		#endregion

		#region Public methods

		/// <summary>
		/// Scales this path element be the specified factors.
		/// </summary>
		public void SetScale(float _scaleX, float _scaleY)
		{
			// These factors multiply the pixel coordinates that Draw writes. They do not affect
			// EndPoint, which stays unscaled.
			m_scaleX = _scaleX;
			m_scaleY = _scaleY;
		}
		#endregion

		#region Public abstract methods
		/// <summary>
		/// Writes the data of this element into a XmlWriter, that is, creates the xml translation of the DrawingMLElement
		/// that this element was created from.
		/// </summary>
		/// <param name="pen">The XmlWriter on which to write the results onto</param>
		public abstract void Draw(XmlWriter pen);

		/// <summary>
		/// This method will attempt to initialize this FreeFormElement by using the input parameters, in order to generate the lines correctly
		/// it is required that the end point for this element be known so when a new element will be created (or one invoked) it can use those
		/// </summary>
		/// <param name="pathElement">The DrawingML path element this element is created from</param>
		/// <param name="lastPoint">The last point in absolute coordinates</param>
		public abstract void InitializeParameters(OpenXmlElement pathElement, PointF lastPoint);
		#endregion
	}
}
