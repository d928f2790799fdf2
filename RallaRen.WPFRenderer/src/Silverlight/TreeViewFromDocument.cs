/*
 * Declares the enums, structs and interfaces shared across the renderer: element and shape kinds,
 * file formats, resource and chart kinds, selection states, alignment and rotation modes, and
 * small value holders for borders and XML positions. ISelectable describes what a selectable item
 * exposes, and IFixedDocumentPage describes a page that is loaded from an XmlReader together with
 * a ResourceMap.
 */
namespace RallaRen.Silverlight
{
	/*
	 * Enums
	 */

	/// <summary>
	/// Inlcudes all the different types of elements.
	/// </summary>
	internal enum UIElementObjectType
	{
		Paragraph,
		Canvas,
		Text,
		Table,
		Page,
		Drawing,
		None
	}
	
	internal enum ShapeType
	{
		Drawing,
		Image,
		Path,
		Rect, RoundRect, Oval, Line,
		None
	}

	internal enum FileType
	{
		PdfFile,
		DocFile,
		XlsFile,
		XlsxFile,
		PptFile,
		PptxFile,
		Html,
		Other
	}

	/// <summary>
	/// The position within the table box when clicked.
	/// </summary>
	internal enum AlignHeight
	{
		Center,
		Top,
		Bottom
	}
    internal enum AnnotationType { Unknown, LineBreak }
	/// <summary>
	/// Defines the position of the textbox relative to the cell it represents.
	/// </summary>
	internal enum TextBoxRelativePosition
	{
		Left,
		Right,
		Bottom,
		Top
	}

	/*
	 * Structs
	 */

	/// <summary>
	/// Just stores two public fields
	/// </summary>
	internal struct BorderInfo
	{
		/// <summary>
		/// Pairs a border's numeric width with the brush used to paint it.
		/// </summary>
		public double Width;
		public System.Windows.Media.Brush Color;
	}

	public interface ISelectable
	{
		string InnerText { get; }
		System.Windows.FrameworkElement VisualElement { get; }
		UIElementObject ContainingParagraph { get; }
		int Id { get; set; }
		
	}

    public enum ResourceType
    {
        /// <summary>
        /// Numbering starts at 1, so a default-initialized ResourceType has the value 0, which
        /// matches none of these names.
        /// </summary>
        Image = 1,
        FontData = 2,
        FontReference = 3,
        Chart = 4,
        Hyperlink = 5,
        Unknown = 6
    }
    public enum ChartType
    {
        PieChart,
        ColumnChart,
        BarChart,
        LineChart,
        BubbleChart,
        ScatterChart,
        AreaChart
    }
    public enum SelectionState
    {
        Click,
        Selecting,
        Done,
        Null
    };
    public enum ImageType { Native, JBIG2, Raster }
    public enum Position { Inline, Absolute }
    public enum SilverlightHAlignment { Left, Center, Right, Absolute }
    public enum SilverlightVAlignment { Top, Centered, Bottom, Inside, Outside, Absolute }
    public struct XmlPosition
    {
        public long LineNumber;
        /// <summary>
        /// Both fields are long and hold the line and column of a position in an XML source.
        /// </summary>
        public long LinePosition;
    }

    /// <summary>
    /// R0 and NoRotation are aliases of None, so all three compare equal, and which of the names
    /// ToString returns is not fixed.
    /// </summary>
    public enum RotateMode { None, Clockwise, CounterClockwise, UpsideDown, R0 = None, NoRotation = None }
    public interface IFixedDocumentPage
    {
        /// <summary>
        /// A page is filled from the reader, with the resource map supplied alongside it.
        /// </summary>
        void Load(System.Xml.XmlReader reader, ResourceMap resources);
        event System.Windows.RoutedEventHandler OnPageLoad;
        RotateMode RotateMode { get; }
        string PageText { get; }
    }
}
