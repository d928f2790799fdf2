/*
 * Converts twips to pixels by dividing by 15, so 1440 twips gives 96.
 */
namespace RallaRen
{
    internal static class TwipConverter
    {
        public static float PxSize(float twipSize)
        {
            return twipSize / 15.0f;
        }
    }
}
