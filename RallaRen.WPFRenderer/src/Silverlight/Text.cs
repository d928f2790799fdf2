using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// This class represents text put inside paragraph body.
    /// </summary>
    public class Text : SelectableElement
    {
        #region Instance Properties
        /// <summary>
        /// Gets ScaleTransform
        /// </summary>
        public ScaleTransform ScaleTransform
        {
            get
            {
                return m_scaleTransform;
            }
        }

        /// <summary>
        /// Get BackgroundRectangle
        /// </summary>
        public Canvas BackgroundRectangle
        {
            get
            {
                return m_backgroundRect;
            }
        }

        public override Brush GetBackground()
        {
            if (m_backgroundRect == null)
                return null;
            else
                return m_backgroundRect.Background;
        }
        #endregion

        #region UIElementObject Members
        /// <summary>
        /// Gets VisualElement object which is the Text element.
        /// </summary>
        public override FrameworkElement VisualElement
        {
            get { return m_visualElement; }
        }
        #endregion

        #region UIElementObject Methods
        /// <summary>
        /// Construct the layout of the text and arrange it's visual element.
        /// </summary>
        public override void LoadVisualChildren()
        {
        }
        public override void LoadVisualChildren(Canvas front, Canvas back)
        {
        }
        #endregion

        #region SelectableElement Members

        public override string InnerText
        {
            get { return m_visualElement.Text; }
        }

        public override UIElementObject ContainingParagraph
        {
            get
            {
                return this.GetAncestor<Paragraph>();
            }
        }
            
        #endregion
        #region SelectableElement Properties

        /// <summary>
        /// Get/Set Id which is the Text's identifier of the text.
        /// </summary>
        public override int Id
        {
            get;
            set;
        }

        /// <summary>
        /// Gets/Sets the FontID, which is used to find the font in the font resources.
        /// This is important for acquiring the height of the font and thus caculate the height of the text.
        /// </summary>
        public string FontId
        {
            get;
            set;
        }

        /// <summary>
        /// Get/Set Attributes the key-value pairs of text attributes.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> Attributes
        {
            get;
            set;
        }

        public bool LineBreakAfter
        {
            get { return m_lineBreakAfter; }
            set { m_lineBreakAfter = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the Text class with visual element,
        /// background rectangle, and scale transformation provided.
        /// </summary>
        /// <param name="visualElement">
        /// The initial visual element of the text object to be constructed.
        /// </param>
        /// <param name="backgroundRect">
        /// The background rectangle with automatically assigned width
        /// according to the width of the visual element.
        /// Use null when there's no background.
        /// </param>
        /// <param name="scaleTransform">
        /// The scale transformation which contains real X and Y scales and initial the origin is (left,bottom),
        /// it should be assigned to the <code>RenderTransform</code> of the visual element,
        /// and if backgroundRect is not null, it should be assigned to the backgrouond rect too.
        /// </param>
        public Text(TextBlock visualElement, Canvas backgroundRect, ScaleTransform scaleTransform, float letterSpacing)
        {
            // Modify ScaleX to accommodate letter spacing.
            scaleTransform.ScaleX *= ConvertLetterSpacingToScaleX(letterSpacing, (float)visualElement.FontSize);

            // Save it in Text.
            m_visualElement = visualElement;
            // The caller's ScaleTransform is kept, and its ScaleX has already been changed for
            // letter spacing.
            m_scaleTransform = scaleTransform;

            // "0" is the default font id until a caller sets one.
            FontId = "0";

            // Set the corresponding render transform for the visual element and the background.
            MatrixTransform combinedTransform = Utils.CombineTransforms(m_scaleTransform, m_visualElement.RenderTransform);
            // Letter-spacing scale is merged with any existing RenderTransform, and the background
            // gets the same matrix so it stays lined up with the text.
            m_visualElement.RenderTransform = combinedTransform;
            if (backgroundRect != null)
                backgroundRect.RenderTransform = combinedTransform;

            // Keep it in Text
            m_backgroundRect = backgroundRect;
        }
        #endregion


        #region Private Members
        private TextBlock                   m_visualElement;
        private Canvas                      m_backgroundRect;
        private ScaleTransform              m_scaleTransform;
        private bool                        m_lineBreakAfter;
        #endregion

        private static float ConvertLetterSpacingToScaleX(
            float letterSpacing, float fontSize)
        {
            // Make 1/2 of the average character width increase (decrease) the ScaleX by 1.0
            // Have tweaked this to get the widths of text to come out close to WPF's Text element's.
            // There was no good way to do one letter at a time because the Silverlight team only expose
            // Actual[Width|Height].

            // 96 / 72 converts from Words points to pixels
            const float FONT_HEIGHT_TO_FONT_POINT_CONSTANT = (float)96.0 / 72;
            // Worked example: at a 12 pixel font, 12/(96/72)*0.5 = 4.5, so a letter spacing of 4.5
            // doubles ScaleX (1 + 1) and 0 leaves it unchanged; a font size of 0 divides by zero.
            const float CHAR_WIDTH_FONT_HEIGHT_FRACTION = 1.0f / 2;

            return 1 + letterSpacing /
                (fontSize / FONT_HEIGHT_TO_FONT_POINT_CONSTANT * CHAR_WIDTH_FONT_HEIGHT_FRACTION);
        }
    }
}
