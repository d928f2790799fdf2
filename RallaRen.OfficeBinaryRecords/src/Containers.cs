using System.Collections.Generic;
using RallaRen.OfficeBinaryRecords;

namespace RallaRen
{
    /// <summary>OfficeArtDggContainer: the drawing group, holding the blip store.</summary>
    [OfficeRecord(0xF000)]
    public class DrawingGroup : Record
    {
    }

    /// <summary>OfficeArtBStoreContainer: the blip store entries of a file.</summary>
    [OfficeRecord(0xF001)]
    public class BStoreContainer : Record
    {
    }

    /// <summary>OfficeArtDgContainer: one drawing (a sheet, a slide, a document part).</summary>
    [OfficeRecord(0xF002)]
    public class DrawingGroupContainer : Record
    {
    }

    /// <summary>OfficeArtSpgrContainer: a group; its first child is the group's own shape.</summary>
    [OfficeRecord(0xF003)]
    public class GroupContainer : Record
    {
    }

    /// <summary>OfficeArtSpContainer: one shape with its properties and anchor.</summary>
    [OfficeRecord(0xF004)]
    public class ShapeContainer : Record
    {
        /// <summary>
        /// The properties of all the property tables of the shape, in file order.
        /// </summary>
        public List<ShapeProperty> ExtractProperties()
        {
            List<ShapeProperty> result = new List<ShapeProperty>();
            foreach (ShapeProperties table in GetChildren<ShapeProperties>())
                result.AddRange(table.Properties);
            return result;
        }

        /// <summary>
        /// The drawing order among the records beside it: later shapes lie above earlier ones.
        /// </summary>
        public int Z_Index
        {
            get { return Parent == null ? 0 : Parent.Children.IndexOf(this); }
        }
    }
}
