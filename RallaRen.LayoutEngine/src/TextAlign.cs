/*
 * Horizontal text alignment choices: left, center or right.
 */
namespace RallaRen.LayoutEngine
{
    enum TextAlign
    {
        Left,
        Center,
        Right
    }
}
