/*
 * Plain holder for a shape transform, with scale, translation and rotation values and no behaviour
 * of its own.
 */
namespace RallaRen
{
    class VMLMatrix
    {
        public VMLMatrix()
        {
        }

        public VMLMatrix(float scaleX, float scaleY, float translateX, float translateY, float rotation)
        {
            ScaleX = scaleX;
            ScaleY = scaleY;
            TranslateX = translateX;
            TranslateY = translateY;
            Rotation = rotation;
        }

        public float ScaleX { get; set; }
        public float ScaleY { get; set; }
        public float TranslateX { get; set; }
        public float TranslateY { get; set; }
        public float Rotation { get; set; }
        /// <summary>
        /// Neither constructor sets this flag, so it stays false until it is assigned.
        /// </summary>
        public bool HasTransform { get; set; }
    }
}
