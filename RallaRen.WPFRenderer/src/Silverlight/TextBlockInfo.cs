namespace RallaRen.Silverlight
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// Text properties attached to an UIElementObject with its Tag property.
    /// </summary>
    public class TextBlockInfo : UIElementObject
    {
        /// <summary>
        /// Initializes a TextBlockInfo instance.
        /// </summary>
        /// <param name="matrixTransform">The text's transformation matrix (if any).</param>
        /// <param name="scaleTransform">The text's scale transformation (if any).</param>
        /// <param name="fontFamily">The name of the text's font family.</param>
        /// <param name="fontSize">The size of the text's font.</param>
        /// <param name="isBold">Indicates if the test should be bold.</param>
        /// <param name="isItalic">Indicates if the text should be italic.</param>
        /// <param name="isUnderline">Indicates if the text should be underlined.</param>
        /// <param name="color">The text's font color.</param>
        /// <param name="backgroundColor">The text's background color.</param>
        public TextBlockInfo(MatrixTransform matrixTransform, ScaleTransform scaleTransform, string fontFamily, double fontSize, bool isBold, bool isItalic, bool isUnderline, SolidColorBrush color, SolidColorBrush backgroundColor)
        {
            this.m_matrixTransform = matrixTransform;
            this.m_textTransform = matrixTransform;
            this.m_scaleTransform = scaleTransform;
            this.m_fontFamily = fontFamily;
            this.m_fontSize = fontSize;
            this.m_isBold = isBold;
            this.m_isItalic = isItalic;
            this.m_isUnderline = isUnderline;
            this.m_color = color;
            this.m_backgroundColor = backgroundColor;
        }

        /// <summary>
        /// Gets the transformation matrix of the text block.
        /// </summary>
        public MatrixTransform MatrixTransform { get { return this.m_matrixTransform; } }

        /// <summary>
        /// Gets the scale of the text block.
        /// </summary>
        public double ScaleX { get { return this.m_scaleTransform != null ? this.m_scaleTransform.ScaleX : 1.0; } }

        /// <summary>
        /// Gets the font family of the text block.
        /// </summary>
        public string FontFamily { get { return this.m_fontFamily; } }

        /// <summary>
        /// Gets the font size of the text block.
        /// </summary>
        public double FontSize { get { return this.m_fontSize; } }

        /// <summary>
        /// Indicates if the text block is bold.
        /// </summary>
        public bool IsBold { get { return this.m_isBold; } }

        /// <summary>
        /// Indicates if the text is italic.
        /// </summary>
        public bool IsItalic { get { return this.m_isItalic; } }

        /// <summary>
        /// Indicates if the text is underline.
        /// </summary>
        public bool IsUnderline { get { return this.m_isUnderline; } }

        /// <summary>
        /// Gets the font color of the text.
        /// </summary>
        public SolidColorBrush Color { get { return this.m_color; } }

        /// <summary>
        /// Gets the text's background color.
        /// </summary>
        public SolidColorBrush BackgroundColor { get { return this.m_backgroundColor; } }

        /// <summary>
        /// Gets or sets the text's content.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Indicates if there should be a break line after the text.
        /// </summary>
        public bool LineBreakAfter { get; set; }

        /// <summary>
        /// Re-computes the cumulative transformation matrix of this element.
        /// </summary>
        public void RecomputeTransform()
        {
            // The page ancestor and Parent must exist and be rendered for TransformToVisual to
            // work.
            FixedDocumentPage page = GetAncestor<PageObject>().VisualElement as FixedDocumentPage;
            // First joins the parent's transform to the page with the text's own matrix, then adds
            // the scale, if any; each call starts again from the text's own matrix.
            m_matrixTransform = Utils.CombineTransforms(Parent.VisualElement.TransformToVisual(page) as Transform, m_textTransform);
            m_matrixTransform = Utils.CombineTransforms(m_scaleTransform ?? Transform.Identity, m_matrixTransform);
        }

        /// <summary>
        /// Does nothing; text block information has no visual children.
        /// </summary>
        public override void LoadVisualChildren()
        {
            // No visual children to load, so this does nothing.
            return;
        }

        /// <summary>
        /// Does nothing; text block information has no visual children.
        /// </summary>
        /// <param name="front">The canvas located near the front.</param>
        /// <param name="back">The canvas located near the back.</param>
        public override void LoadVisualChildren(Canvas front, Canvas back)
        {
            return;
        }

        /// <summary>
        /// Text block information has no visual element.
        /// </summary>
        public override FrameworkElement VisualElement
        {
            // Always null, so callers that set Tag or read layout must not use this element.
            get { return null; }
        }

        private MatrixTransform m_matrixTransform;
        private MatrixTransform m_textTransform;
        private ScaleTransform m_scaleTransform;
        private string m_fontFamily;
        private double m_fontSize;
        private bool m_isBold;
        private bool m_isItalic;
        private bool m_isUnderline;
        private SolidColorBrush m_color;
        private SolidColorBrush m_backgroundColor;
    };
}
