/*
 * Enums for chart axes: an axis's direction, whether secondary axis groups exist, which group an
 * axis belongs to, and which axis part is meant.
 */
namespace RallaRen
{
    enum AxisType : ushort
    {
        HorizontalOrCategory = 0x0,
        VerticalOrValue = 0x1,
        Series = 0x2

    }
    enum AxisGroupsPresent : ushort
    {
        Primary = 0x1,
        PrimaryAndSecondary = 0x2
    }
    enum AxisParentType
    {
        Primary = 0,
        Secondary = 1
    }
    enum AxisPart : ushort
    {
        AxisLine = 0,
        MajorGridlines = 1,
        MinorGridlines = 2,
        WallOrFloor3D = 3

    }
}
