/*
 * Holds a shape's outline as two settable values: a width and a ShapeFill describing its color or
 * picture. ShapeStyles creates one in its constructor and sets Width from the LineWidth property
 * and Fill from FillStyle_Color or GeoTextBlip; both stay at 0 and null until then.
 */
namespace RallaRen
{
    /// <summary>
    /// Shape Border
    /// </summary>
    internal class ShapeBorder
    {
        #region Field
        /// <summary>
        /// width 
        /// </summary>
        private double width;

        /// <summary>
        /// Fill
        /// </summary>
        private ShapeFill fill;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public ShapeBorder()
        {

        }
        #endregion

        #region Property
        /// <summary>
        /// width 
        /// </summary>
        public double Width
        {
            get
            {
                return this.width;
            }
            set
            {
                this.width = value;
            }
        }

        /// <summary>
        /// Fill
        /// </summary>
        public ShapeFill Fill
        {
            get
            {
                return this.fill;
            }
            set
            {
                this.fill = value;
            }
        }
        #endregion
    }
}
