/*
 * A drawing group that holds child objects and the cell area they cover. Parse reads the group's
 * anchor from its shape record and parses each child in turn. While doing so it widens a separate
 * coordinate-system anchor until it covers every child's edges, then registers that cell area with
 * the sheet as an absolute drawing group. Write and GetChildren pass through the children in the
 * order AddChild added them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace RallaRen
{
    internal class GroupObject : DrawingObject
    {
        XlsObjectAnchor m_coordinateSystem;

        List<IXlsDrawingObject> m_children = new List<IXlsDrawingObject>(3);

        public GroupObject(OBJ obj)
            :
            base(obj)
        {
        }

        public override void Parse(XlsDocument xlsDocument, XlsSheet xlsSheet)
        {
            GroupContainer groupContainer = m_drawingRecord as GroupContainer;
            if (groupContainer == null) return;

            ShapeContainer shapeContainer = groupContainer.GetChild<ShapeContainer>();
            GroupShapeRecord groupShapeRecord = shapeContainer.GetChild<GroupShapeRecord>();
            if (groupShapeRecord != null)
            {
                // Both anchors start from the same group shape record but are separate instances,
                // so widening the coordinate system leaves m_anchor untouched.
                this.m_anchor = new XlsObjectAnchor(groupShapeRecord, xlsSheet.CustomColWidths, xlsSheet.CustomRowHeights);

                this.m_coordinateSystem = new XlsObjectAnchor(groupShapeRecord, xlsSheet.CustomColWidths, xlsSheet.CustomRowHeights);
            }

            // A child or client anchor on the shape, if present, replaces the group-shape anchor.
            ExtractAnchor(xlsSheet, shapeContainer);

            foreach (IXlsDrawingObject child in m_children)
            {
                // Each child is parsed first because its anchor is read right after.
                child.Parse(xlsDocument, xlsSheet);

                // Edges are divided by 64 horizontally and 17 vertically, and the bounds only
                // grow. For example, a child with Left 130 and Right 300 gives columns floor(2.03)
                // = 2 and ceil(4.69) + 1 = 6.
                if (m_coordinateSystem.ColL > Math.Floor(child.Anchor.Left / 64))
                {
                    m_coordinateSystem.ColL = (int)Math.Floor(child.Anchor.Left / 64);
                }

                if (m_coordinateSystem.ColR < Math.Ceiling(child.Anchor.Right / 64) + 1)
                {
                    m_coordinateSystem.ColR = (int)Math.Ceiling(child.Anchor.Right / 64) + 1;
                }

                if (m_coordinateSystem.RwB < Math.Ceiling(child.Anchor.Bottom / 17) + 1)
                {
                    m_coordinateSystem.RwB = (int)Math.Ceiling(child.Anchor.Bottom / 17) + 1;
                }

                if (m_coordinateSystem.RwT > Math.Floor(child.Anchor.Top / 17))
                {
                    m_coordinateSystem.RwT = (int)Math.Floor(child.Anchor.Top / 17);
                }
            }
            xlsSheet.AddAbsoluteDrawingGroup(m_coordinateSystem.RwT, m_coordinateSystem.ColL, m_coordinateSystem.RwB, m_coordinateSystem.ColR);
        }

        public override void Write(XmlWriter xmlWriter, XlsDocument xlsDocument, XlsSheet xlsSheet, double xDelay, double yDelay)
        {
            foreach (IXlsDrawingObject child in m_children)
            {
                child.Write(xmlWriter, xlsDocument, xlsSheet, xDelay, yDelay);
            }
        }

        public void AddChild(IXlsDrawingObject child)
        {
            child.Parent = this;

            m_children.Add(child);
        }

        public List<IXlsDrawingObject> Children { get { return m_children; } }
        public XlsObjectAnchor CoordinateSystem { get { return m_coordinateSystem; } set { m_coordinateSystem = value; } }

        /// <summary>
        /// Recursively finds all objects of type T within group object and returns them
        /// </summary>
        public List<T> GetChildren<T>() where T : IXlsDrawingObject
        {
            List<T> results = new List<T>(m_children.Count);

            foreach (IXlsDrawingObject child in m_children)
            {
                // A GroupObject that matches T is both added and searched, so its nested matches
                // follow it in the results.
                if (child is T)
                {
                    results.Add((T)child);
                }

                if (child is GroupObject)
                {
                    results.AddRange((child as GroupObject).GetChildren<T>());
                }
            }

            return results;
        }
    }
}
