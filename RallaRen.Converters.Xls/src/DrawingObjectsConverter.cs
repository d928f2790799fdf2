/*
 * Rebuilds the tree of drawing objects for a sheet. The constructor joins the byte data of all
 * given objects into one stream and parses it as a single drawing group container. It then walks
 * the group containers depth first, pairing each nested group or shape container with the next
 * object of the input list in order. The resulting root GroupObject is kept and the flat list is
 * dropped. Parse(xlsDocument, xlsSheet) then parses the whole tree, after which GetElementsInRange
 * can select objects by their anchors.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RallaRen
{
    internal class DrawingObjectsConverter
    {
        List<DrawingObject> m_drawingObjects;

        GroupObject m_mainGroupObject;

        public DrawingObjectsConverter(List<DrawingObject> drawingObjects)
        {
            m_drawingObjects = new List<DrawingObject>(drawingObjects);

            Parse();

            ClearUnusedData();
        }

        public GroupObject MainGroupObject
        {
            get { return m_mainGroupObject; }
        }

        /// <summary>
        /// Returns a collection of drawing objects constrained by range
        /// </summary>
        public List<IXlsDrawingObject> GetElementsInRange(REF range, IXlsDrawingObject current)
        {
            // Relies on anchors set by Parse(xlsDocument, xlsSheet); with no parsed drawing an
            // empty list comes back.
            if (m_mainGroupObject == null) return new List<IXlsDrawingObject>(1);

            List<IXlsDrawingObject> result = new List<IXlsDrawingObject>(3);

            // Recursion starts at the root group and descends into groups whose top-left corner
            // lies outside the range, whose LastRow and LastColumn are exclusive.
            IXlsDrawingObject root = current != null ? current : m_mainGroupObject;

            //get starting point object
            if ((root.Anchor.ColL >= range.FirstColumn) && (root.Anchor.RwT >= range.FirstRow)
                && (root.Anchor.ColL < range.LastColumn) && (root.Anchor.RwT < range.LastRow))
            {
                // For a range with FirstColumn 0, LastColumn 5, FirstRow 0, LastRow 10, an object
                // at column 2, row 3 is taken whole. One at column 5 fails the test, because the
                // last bounds are exclusive.
                result.Add(root);
            }
            else
            {
                // A non-group object outside the range contributes nothing.
                if (root is GroupObject)
                {
                    foreach (IXlsDrawingObject drawingObject in (root as GroupObject).Children)
                    {
                        result.AddRange(GetElementsInRange(range, drawingObject));
                    }
                }
            }

            return result;
        }

        public void Parse(XlsDocument xlsDocument, XlsSheet xlsSheet)
        {
            if (m_mainGroupObject == null) return;

            m_mainGroupObject.Parse(xlsDocument, xlsSheet);
        }

        void Parse()
        {
            MemoryStream ms = new MemoryStream();

            //Concat OBJ objects data (members of MSODRAWING record) to one byte array
            foreach (DrawingObject obj in m_drawingObjects)
            {
                foreach (byte b in obj.Data)
                {
                    // Bytes are appended in list order, so the drawing records of consecutive
                    // objects form one continuous record stream.
                    ms.WriteByte(b);
                }
            }

            ms.Seek(0, SeekOrigin.Begin);

            // No data means no tree; m_mainGroupObject stays null and the public methods return
            // early.
            if (ms.Length == 0) return;

            DrawingGroupContainer drawingGroupContainer = null;

            try
            {
                drawingGroupContainer = (DrawingGroupContainer)OfficeRecordManager.ParseRecord(new InternalFileReader(ms));
            }
            catch (Exception ex)
            {
                // A parse failure is reported and leaves the converter without a tree instead of
                // throwing.
                ErrorHandler.ReportError(ex);
                return;
            }

            if (drawingGroupContainer.GetChild<GroupContainer>().Children.Count == 1)
            {
                drawingGroupContainer.Children[1] = null; //exclude Blip store entry to prevent checking for blip store container
            }

            ApplyMapping(drawingGroupContainer);
        }

        void ApplyMapping(DrawingGroupContainer drawingGroupContainer)
        {
            //function combines MSODRAWING records together with corresponding OBJs
            short currObjectIdx = -1;

            // The index starts at -1, so the top group gets a new GroupObject with no OBJ and the
            // first nested container takes list entry 0.
            GroupContainer dgg = drawingGroupContainer.GetChild<GroupContainer>();
            if (dgg != null)
            {
                this.m_mainGroupObject = ApplyMapping(dgg, ref currObjectIdx);
            }
        }

        GroupObject ApplyMapping(GroupContainer groupContainer, ref short objectIdx)
        {
            GroupObject groupObject = null;

            if (objectIdx < 0)
            {
                groupObject = new GroupObject(null);
            }
            else
            {
                groupObject = m_drawingObjects[objectIdx] as GroupObject;
            }

            groupObject.AddDrawingRecord(groupContainer);

            // Child 0 is skipped. Every other group or shape container advances the shared index
            // by one, so list order must match this depth-first container order.
            for (ushort i = 1; i < groupContainer.Children.Count; ++i) //first item - SPGR
            {
                if (groupContainer.Children[i] is GroupContainer)
                {
                    objectIdx++;

                    groupObject.AddChild(ApplyMapping(groupContainer.Children[i] as GroupContainer, ref objectIdx));
                }
                else if (groupContainer.Children[i] is ShapeContainer)
                {
                    objectIdx++;

                    m_drawingObjects[objectIdx].AddDrawingRecord(groupContainer.Children[i] as ShapeContainer);
                    groupObject.AddChild(m_drawingObjects[objectIdx]);
                }
            }

            return groupObject;
        }

        void ClearUnusedData()
        {
            // The objects stay reachable through the tree rooted at m_mainGroupObject.
            m_drawingObjects = null;
        }

        public static DrawingObject GetDrawingObject(OBJ obj)
        {
            // Only the four listed types get a dedicated class; any other type becomes a
            // ShapeObject.
            switch (obj.GetObjectType)
            {
                case ObjectType.ftCmo_Note: //"TEXT" object - text
                    return new TextObject(obj);

                case ObjectType.ftChart:
                    return new ChartObject(obj);

                case ObjectType.ftGroup:
                    return new GroupObject(obj);

                case ObjectType.ftPioGrbit:
                    return new PictureObject(obj);

                default:
                    return new ShapeObject(obj);
            }
        }
    }
}
