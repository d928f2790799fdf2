/*
 * Chart picks ChartRenderFailed in ProcessUnrenderedOject; Drawing keeps the drawing warning.
 */
namespace RallaRen
{
    enum MissingElementType
    {
        Drawing,
        Chart
    };
}
