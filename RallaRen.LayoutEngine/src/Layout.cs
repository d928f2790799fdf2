/*
 * FlowDocumentProcessingOptions is the value type of layout switches passed to Document.Process
 * and from there to FixedDocumentBuilder and LayoutInfo.GetPageDefinition. InlineMetrics pairs the
 * ascent and descent of an inline item for InlineLayoutPart. Most options are fixed at
 * construction; LoadTablesInMemory, DefaultZIndex and EnableTablePositioning also have setters.
 * Both types are structs, so every assignment copies them and a setter changes only the copy it is
 * called on.
 */
namespace RallaRen.LayoutEngine
{
    public struct FlowDocumentProcessingOptions
    {
        /// <summary>
        /// The chained this() zeroes every field first, which a struct constructor needs before it
        /// may call the property setters below. Table positioning starts enabled, the z-index
        /// starts at a fixed negative default, and the optional flags default to false.
        /// </summary>
        public FlowDocumentProcessingOptions(
            bool useMinWidth, bool useMinHeight,
            bool collapseAdjacentSpaces, bool loadTablesInMemory,
            TextMetrics overrideMetrics, bool anchorCenter, bool minimizeBoundingBox = false,
	        bool useExcelCellsBehaviour = false)
            : this()
        {
            m_UseMinWidth = useMinWidth;
            m_UseMinHeight = useMinHeight;
            m_CollapseAdjacentSpaces = collapseAdjacentSpaces;
            m_LoadTablesInMemory = loadTablesInMemory;
            m_OverrideMetrics = overrideMetrics;
            m_AnchorCenter = anchorCenter;
            EnableTablePositioning = true;
            DefaultZIndex = -2305843009213693952L;
            MinimizeBoundingBox = minimizeBoundingBox;
            m_useExcelCellsBehaviour = useExcelCellsBehaviour;
        }

        /// <summary>
        /// Copies the options field by field, including values changed through setters since
        /// construction.
        /// </summary>
        public FlowDocumentProcessingOptions(FlowDocumentProcessingOptions current)
            : this()
        {
            m_UseMinWidth = current.UseMinWidth;
            m_UseMinHeight = current.UseMinHeight;
            m_CollapseAdjacentSpaces = current.CollapseAdjacentSpaces;
            m_LoadTablesInMemory = current.LoadTablesInMemory;
            m_OverrideMetrics = current.OverrideMetrics;
            m_AnchorCenter = current.AnchorCenter;
            EnableTablePositioning = current.EnableTablePositioning;
            m_DefaultZIndex = current.DefaultZIndex;
            MinimizeBoundingBox = current.MinimizeBoundingBox;
	         m_useExcelCellsBehaviour = current.UseExcelCellsBehaviour;
        }

        public bool UseExcelCellsBehaviour
	    {
		get { return m_useExcelCellsBehaviour; }
	    }

        public bool UseMinWidth
        {
            get { return m_UseMinWidth; }
        }

        public bool UseMinHeight
        {
            get { return m_UseMinHeight; }
        }

        public bool CollapseAdjacentSpaces
        {
            get { return m_CollapseAdjacentSpaces; }
        }

        /// <summary>
        /// Settable after construction; on a copy of the struct the change does not reach the
        /// original.
        /// </summary>
        public bool LoadTablesInMemory
        {
            get { return m_LoadTablesInMemory; }
            set { m_LoadTablesInMemory = value; }
        }

        public TextMetrics OverrideMetrics
        {
            get { return m_OverrideMetrics; }
        }

        public bool AnchorCenter
        {
            get { return m_AnchorCenter; }
        }

        public long DefaultZIndex
        {
            get { return m_DefaultZIndex; }
            set { m_DefaultZIndex = value; }
        }

        public bool EnableTablePositioning
        {
            get { return m_enableTablePositioning; }
            set { m_enableTablePositioning = value; }
        }

        /// <summary>
        /// The private setter keeps this option fixed once a constructor has set it.
        /// </summary>
        public bool MinimizeBoundingBox
        {
            get { return m_minimizeBoundingBox; }
            private set { m_minimizeBoundingBox = value; }
        }

        private readonly bool m_useExcelCellsBehaviour;
        private bool m_enableTablePositioning;
        private bool m_minimizeBoundingBox;
        private bool m_UseMinWidth;
        private bool m_UseMinHeight;
        private bool m_CollapseAdjacentSpaces;
        private bool m_LoadTablesInMemory;
        private bool m_AnchorCenter;
        private TextMetrics m_OverrideMetrics;
        private long m_DefaultZIndex;
    }

    /// <summary>
    /// Extent of an inline item above and below its baseline, given to each InlineLayoutPart when
    /// it is created.
    /// </summary>
    struct InlineMetrics
    {
        public float Ascent;
        public float Descent;

        public InlineMetrics(float ascent, float descent)
        {
            this.Ascent = ascent;
            this.Descent = descent;
        }
    }


}
