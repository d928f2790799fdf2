/*
 * Supplies a unit-square VML path on a 1 by 1 coordinate space for the rectangle preset.
 */
namespace RallaRen
{
    class PresetShapeRect : PresetShapeBase
    {
        public PresetShapeRect() : base (){}

        protected override void InitializePathString()
        {
            m_coordSize = new System.Drawing.PointF(1, 1);
            m_vmlPath = "m,l1,,1,1,,1xe";
        }
    }
}
