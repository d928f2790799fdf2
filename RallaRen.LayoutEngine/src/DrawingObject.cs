/*
 * Turns a drawing element into a layout item: Process takes the drawing's data and children from
 * an Empty child node. It then turns the string attribute dictionary into the HRelativeTo,
 * VRelativeTo, Wrap and HAlign values and hands the drawing to the builder, either as a floating
 * drawing or inline. Attributes must be assigned before Process, ParseAttributes, AllowOverlap or
 * RemoveAnchor runs. The extended size properties fall back to the plain width and height when
 * unset.
 */
using System;
using System.Collections.Generic;

namespace RallaRen.LayoutEngine
{
	/// <summary>
	/// Horizontal reference frame for a drawing's position, read from the h-relative-to attribute.
	/// The constructor is public and ParseAttributes passes the raw string through, so values other
	/// than the listed ones can be held.
	/// </summary>
	public sealed class HRelativeTo : EnumValue
	{
		public static readonly HRelativeTo Page = new HRelativeTo("page");
		public static readonly HRelativeTo Margin = new HRelativeTo("margin");
		public static readonly HRelativeTo LeftMargin = new HRelativeTo("leftmargin");
		public static readonly HRelativeTo Column = new HRelativeTo("column");
		public static readonly HRelativeTo Character = new HRelativeTo("char");
		public static readonly HRelativeTo None = new HRelativeTo("none");

		public HRelativeTo(string value) : base(value)
		{ }
	}

	/// <summary>
	/// Vertical reference frame, read from the v-relative-to attribute, with None used when the key
	/// is missing.
	/// </summary>
	public sealed class VRelativeTo : EnumValue
	{
		public static readonly VRelativeTo Page = new VRelativeTo("page");
		public static readonly VRelativeTo Margin = new VRelativeTo("margin");
		public static readonly VRelativeTo TopMargin = new VRelativeTo("topmargin");
		public static readonly VRelativeTo Paragraph = new VRelativeTo("paragraph");
		public static readonly VRelativeTo Text = new VRelativeTo("text");
		public static readonly VRelativeTo Line = new VRelativeTo("line");
		public static readonly VRelativeTo None = new VRelativeTo("none");

		public VRelativeTo(string value) : base(value)
		{ }

	}

	/// <summary>
	/// Text wrap mode from the wrap attribute, with None used when the key is missing.
	/// </summary>
	public sealed class Wrap : EnumValue
	{
		public static readonly Wrap TopAndBottom = new Wrap("top-and-bottom");
		public static readonly Wrap Square = new Wrap("square");
		public static readonly Wrap None = new Wrap("none");

		public Wrap(string value) : base(value)
		{ }
	}

	/// <summary>
	/// Horizontal alignment from the h-align attribute, with Left used when the key is missing.
	/// </summary>
	public sealed class HAlign : EnumValue
	{
		public static readonly HAlign Left = new HAlign("left");
		public static readonly HAlign Right = new HAlign("right");
		public static readonly HAlign Center = new HAlign("center");
		public HAlign(string value) : base(value)
		{ }
	}

	class DrawingObject : XmlObject
	{
		private float m_x;
		private float m_y;
		private float m_width;
		private float m_height;
		private float m_extendedWidth;
		private float m_extendedHeight;
		private string m_src;
		private string m_data;
		private bool m_absolutePosition;
		/// <summary>
		/// Null until the Attributes setter runs, and every reader here indexes it without a null
		/// check.
		/// </summary>
		private Dictionary<string, string> m_attributes;

		public HRelativeTo HRelativeTo { get; internal set; }
		public VRelativeTo VRelativeTo { get; internal set; }
		public Wrap Wrap { get; internal set; }

		/// <summary>
		/// A missing or unparsable value counts as allowing overlap.
		/// </summary>
		public bool AllowOverlap
		{
			get
			{
				string attributeValue = null;
				if (m_attributes.ContainsKey("allowOverlap"))
					attributeValue = m_attributes["allowOverlap"];

				// Boolean.TryParse ignores case, so "False" gives false, while "no" or a missing
				// key fails to parse and gives true.
				if (Boolean.TryParse(attributeValue, out bool result))
					return result;
				return true;
			}
		}

		public HAlign HAlign { get; internal set; }

		public DrawingObject()
		{}

		public Dictionary<string, string> Attributes
		{
			get { return m_attributes; }
			set { m_attributes = value; }
		}

		public override void Process(XmlObjectIterator iter, FixedDocumentBuilder builder)
		{
			if (iter != null)
			{
				// Assumes the iterator's children are always an Empty node. Any other type throws
				// InvalidCastException.
				Empty empty = (Empty)iter.GetChildren();
				this.Data = empty.Data;
				// A new list is built, so later changes to m_children do not alter the Empty
				// node's own collection.
				m_children = new List<XmlObject>(empty.Children);
			}

			// Must run before the builder sees the drawing, because it fills in the positioning
			// and wrap values.
			ParseAttributes();

			// Floating drawings go to their own list and are never also added inline.
			if (this.IsAbsolutePositioned)
			{
				// ParseAttributes does not change this flag, so its value comes only from the
				// IsAbsolutePositioned setter. Left false, the drawing goes inline.
				builder.AddFloatingDrawing(this);
				return;
			}

			builder.AddDrawing(this);
		}
				
		/// <summary>
		/// Throws if Attributes was never set. Missing keys default to None, and alignment defaults
		/// to Left.
		/// </summary>
		public void ParseAttributes()
		{
			if (m_attributes.ContainsKey("h-relative-to"))
				this.HRelativeTo = new HRelativeTo(m_attributes["h-relative-to"]);
			else
				this.HRelativeTo = HRelativeTo.None;
			if (m_attributes.ContainsKey("v-relative-to"))
				this.VRelativeTo = new VRelativeTo(m_attributes["v-relative-to"]);
			else
				this.VRelativeTo = VRelativeTo.None;
			if (m_attributes.ContainsKey("wrap"))
				this.Wrap = new Wrap(m_attributes["wrap"]);
			else
				this.Wrap = Wrap.None;

			if (m_attributes.ContainsKey("h-align"))
				this.HAlign = new HAlign(m_attributes["h-align"]);
			else
				this.HAlign = HAlign.Left;
		}
				
		/// <summary>
		/// Drops the x and y anchor attributes. The X and Y properties keep their values.
		/// </summary>
		public void RemoveAnchor()
		{
			// Only the dictionary entries go, so code that reads x and y from Attributes later no
			// longer sees an anchor.
			if (Attributes.ContainsKey("x"))
				Attributes.Remove("x");
			if (Attributes.ContainsKey("y"))
				Attributes.Remove("y");
		}

		public bool IsAbsolutePositioned
		{
			get { return m_absolutePosition; }
			set { m_absolutePosition = value; }
		}

		public float X
		{
			get { return m_x; }
			set { m_x = value; }
		}

		public float Y
		{
			get { return m_y; }
			set { m_y = value; }
		}

		public float Width
		{
			get { return m_width; }
			set { m_width = value; }
		}

		public float Height
		{
			get { return m_height; }
			set { m_height = value; }
		}

		public string Src
		{
			get { return m_src; }
			set { m_src = value; }
		}

		public string Data
		{
			get { return m_data; }
			set { m_data = value; }
		}

		public float ExtendedHeight
		{
			// Zero means no extended size was set, so the plain size is used instead.
			get { return (m_extendedHeight == 0) ? m_height : m_extendedHeight; }
			set { m_extendedHeight = value; }
		}

		public float ExtendedWidth
		{
			// Example: width 100 with extended width unset reads as 100, and extended width 120
			// reads as 120. Setting it back to 0 restores the fallback.
			get { return (m_extendedWidth == 0) ? m_width : m_extendedWidth; }
			set { m_extendedWidth = value; }
		}

		/// <summary>
		/// Returns true whether or not the drawing is absolutely positioned, so a floating drawing
		/// still reports itself as an inline leaf.
		/// </summary>
		public override Boolean IsInlineLeafType()
		{
			return true;
		}

		public override Boolean HasInlineContent()
		{
			return true;
		}
	}

}
