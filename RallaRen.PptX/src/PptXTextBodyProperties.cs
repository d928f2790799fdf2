using System.Linq;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Presentation;
using DrawingML = DocumentFormat.OpenXml.Drawing; // OpenXmlDrawing names the namespace RallaRen.OpenXmlDrawing (RallaRen.Drawing)

namespace RallaRen
{
    /// <summary>
    /// Class to contain PowerPoint text body properties
    /// </summary>
    class PptXTextBodyProperties : PptXProperties
    {
        DrawingML.TextVerticalValues m_vertical;
        DrawingML.TextAnchoringTypeValues m_anchor;
        bool m_anchorCenter = false;
        /// <summary>
        /// Insets are in EMUs; 45720 EMU is 0.05 inch (914400 EMU per inch), used when neither a
        /// table cell nor any bodyPr sets an inset.
        /// </summary>
        int m_leftInset = 45720; // Defaults
        int m_rightInset = 45720; // Defaults
        int m_topInset = 45720; // Defaults
        int m_bottomInset = 45720; // Defaults
        bool m_tableCellInsetsApplied = false;
        bool m_wrap = true;
        /// <summary>
        /// Autofit values are in thousandths of a percent, so 100000 means 100% (no scaling) and
        /// 62500 would mean 62.5%.
        /// </summary>
        int m_fontScale = 100000;
        int m_lnSpcReduction = 0;
        int m_rotation = 0;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parent">The parent object and/or container.</param>
        public PptXTextBodyProperties(PptXObjectConverter parent) : base(parent)
        {
            ColumnCount = 1;
        }

        /// <summary>
        /// Called once per inheritance level, master first, then layout, then the shape itself, so
        /// each call only overwrites what that level sets and later calls win.
        /// </summary>
        public void UpdateProperties(DrawingML.BodyProperties properties)
        {
            // If the parent is a table cell, then use the table's cell margins
            if (!m_tableCellInsetsApplied && Parent.GetParent<TableCellConverter>() is TableCellConverter tableCellConverter)
            {
                m_tableCellInsetsApplied = true;
                // Table cell margins are applied before the bodyPr attributes below, so an
                // explicit inset on the body properties still overrides the cell margin.
                var tableCell = (DrawingML.TableCell)tableCellConverter.OpenXmlElement;
                if (tableCell.TableCellProperties?.LeftMargin != null)
                {
                    m_leftInset = tableCell.TableCellProperties.LeftMargin;
                }
                if (tableCell.TableCellProperties?.RightMargin != null)
                {
                    m_rightInset = tableCell.TableCellProperties.RightMargin;
                }
                if (tableCell.TableCellProperties?.TopMargin != null)
                {
                    m_topInset = tableCell.TableCellProperties.TopMargin;
                }
                if (tableCell.TableCellProperties?.BottomMargin != null)
                {
                    m_bottomInset = tableCell.TableCellProperties.BottomMargin;
                }

                // removing border width from insets
                // Card23956 inset calculation from center of border
                m_topInset = m_topInset - (tableCellConverter.CellProperties.TopBorderWidth / 2);
                m_rightInset = m_rightInset - (tableCellConverter.CellProperties.RightBorderWidth / 2);
                m_bottomInset = m_bottomInset - (tableCellConverter.CellProperties.BottomBorderWidth / 2);
                m_leftInset = m_leftInset - (tableCellConverter.CellProperties.LeftBorderWidth / 2);
            }

            if (properties.Vertical != null && properties.Vertical.HasValue)
            {
                m_vertical = properties.Vertical.Value;
            }
            if (properties.Anchor != null && properties.Anchor.HasValue)
            {
                m_anchor = properties.Anchor.Value;
            }
            if (properties.AnchorCenter != null && properties.AnchorCenter.HasValue)
            {
                m_anchorCenter = properties.AnchorCenter;
            }
            if (properties.LeftInset != null && properties.LeftInset.HasValue)
            {
                m_leftInset = properties.LeftInset;
            }
            if (properties.TopInset != null && properties.TopInset.HasValue)
            {
                m_topInset = properties.TopInset;
            }
            if (properties.RightInset != null && properties.RightInset.HasValue)
            {
                m_rightInset = properties.RightInset;
            }
            if (properties.BottomInset != null && properties.BottomInset.HasValue)
            {
                m_bottomInset = properties.BottomInset;
            }
            // Only an explicit "none" turns wrapping off; a "square" value from a later level does
            // not turn it back on after an earlier level disabled it.
            if (properties.Wrap != null && properties.Wrap.HasValue)
            {
                if (properties.Wrap.Value == DrawingML.TextWrappingValues.None)
                {
                    m_wrap = false;
                }
            }
            if (properties.Rotation != null && properties.Rotation.HasValue)
            {
                m_rotation = properties.Rotation;
            }
            if (properties.ColumnCount != null && properties.ColumnCount.HasValue)
            {
                ColumnCount = properties.ColumnCount;
            }
            // Assigned unconditionally, so a level without a warp clears any warp set by an
            // earlier call.
            PresetTextWarp = properties.PresetTextWrap;
            if (HasTextWarp)
            {
                // Warped text is treated as single column, overriding any column count read above.
                ColumnCount = 1;
            }

            // Only the first normAutofit child is read; shapes with no autofit or another autofit
            // type keep the values from earlier levels or the defaults.
            foreach (var childElement in properties.ChildElements)
            {
                if (childElement is DrawingML.NormalAutoFit)
                {
                    var normalAutofit = childElement as DrawingML.NormalAutoFit;
                    if (normalAutofit.FontScale != null)
                    {
                        m_fontScale = (int)normalAutofit.FontScale;
                    }
                    if (normalAutofit.LineSpaceReduction != null)
                    {
                        m_lnSpcReduction = (int)normalAutofit.LineSpaceReduction;
                    }
                    break;
                }
            }

            // Every child, including the autofit element, is also handed to the base class.
            foreach (var childElement in properties.ChildElements)
            {
                AddChild(childElement);
            }
        }

        /// <summary>
        /// Get the anchor for the text inside of the text body.
        /// </summary>
        public DrawingML.TextAnchoringTypeValues Anchor
        {
            get { return m_anchor; }
        }

        /// <summary>
        /// Get whether or not the text should be the center
        /// </summary>
        public bool AnchorCenter
        {
            get { return m_anchorCenter; }
        }

        /// <summary>
        /// Left inset
        /// </summary>
        public int LeftInset
        {
            get { return m_leftInset; }
            set { m_leftInset = value; }
        }

        /// <summary>
        /// Top inset
        /// </summary>
        public int TopInset
        {
            get { return m_topInset; }
            set { m_topInset = value; }
        }

        /// <summary>
        /// Right inset
        /// </summary>
        public int RightInset
        {
            get { return m_rightInset; }
            set { m_rightInset = value; }
        }

        /// <summary>
        /// Bottom inset
        /// </summary>
        public int BottomInset
        {
            get { return m_bottomInset; }
            set { m_bottomInset = value; }
        }

        /// <summary>
        /// Whether to wrap text or not
        /// </summary>
        public bool Wrap
        {
            get { return m_wrap; }
        }

        public DrawingML.TextVerticalValues Vertical
        {
            get { return m_vertical; }
        }

        /// <summary>
        /// The percentage to scale up the text in the shape when autofit is applied.
        /// </summary>
        public int FontScale
        {
            get { return m_fontScale; }
        }

        /// <summary>
        /// The amount of space less than 100% to resize the text when autofit is applied.
        /// </summary>
        public int LineSpacingReduction
        {
            get { return m_lnSpcReduction; }
        }

        /// <summary>
        /// The rotation to use on the textbody
        /// </summary>
        public int Rotation
        {
            get { return m_rotation; }
        }

        /// <summary>
        /// The number of columns that appear in textbody
        /// </summary>
        public int ColumnCount { get; private set; }

        /// <summary>
        /// The preset text warp from the shape properties.
        /// </summary>
        public DrawingML.PresetTextWrap PresetTextWarp { get; private set; }

        /// <summary>
        /// Returns true if there is a preset text warp on the shape.
        /// </summary>
        public bool HasTextWarp { get { return (PresetTextWarp != null) && (PresetTextWarp.Preset != null) && PresetTextWarp.Preset.HasValue;} }

    }
}
