/*
 * Holds the state of one drawing: an XmlReader of attributes, two bounding rectangles, its XML
 * text, a position kind, a validity flag, a z-order value and a placeholder type. Each property is
 * a plain get/set over its field, with no checks.
 */
using System.Drawing;
using System.Xml;

namespace RallaRen
{
	public class DrawingData
	{
		XmlReader m_drawingAttributes;

		RectangleF m_boundingBox;

		RectangleF m_extendedBoundingBox;

		/// <summary>
		/// The drawing starts valid and Inline, with empty Xml and PlaceHolderType; the rectangles
		/// and ZIndex start at zero values and DrawingAttributes at null.
		/// </summary>
		string m_xml=string.Empty;

		PositionType m_position = PositionType.Inline;

		bool m_isValid = true;

		public bool IsValid
		{
			get
			{
				return m_isValid;
			}
			set
			{
				m_isValid = value;
			}
		}

		public PositionType Position
		{
			get
			{
				return m_position;
			}
			set
			{
				m_position = value;
			}
		}

		public RectangleF ExtendedBoundingBox
		{
			get
			{
				return m_extendedBoundingBox;
			}
			set
			{
				m_extendedBoundingBox = value;
			}
		}

		public RectangleF BoundingBox
		{
			get
			{
				return m_boundingBox;
			}
			set
			{
				m_boundingBox = value;
			}
		}
	
		public string Xml
		{
			get
			{
				return m_xml;
			}
			set
			{
				m_xml = value;
			}
		}

		public XmlReader DrawingAttributes
		{
			get
			{
				return m_drawingAttributes;
			}
			set
			{
				m_drawingAttributes = value;
			}
		}

		long m_ZIndex;	
		public long ZIndex
		{
			get
			{
				return m_ZIndex;
			}
			set
			{
				m_ZIndex = value;
			}
		}

		string m_placeHolderType= string.Empty;

		public string PlaceHolderType
		{
			get
			{
				return m_placeHolderType;
			}
			set
			{
				m_placeHolderType = value;
			}
		}
	}
}
