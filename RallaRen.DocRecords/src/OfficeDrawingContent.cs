using System.Collections.Generic;
using System.IO;

namespace RallaRen
{
    /// <summary>
    /// OfficeArtContent ([MS-DOC] 2.9.172): the drawing group of the document, then one drawing
    /// for the main document and one for the headers, each after a one-byte label.
    /// </summary>
    public class OfficeDrawingContent
    {
        private readonly List<DrawingGroupContainer> m_drawings = new List<DrawingGroupContainer>();

        public OfficeDrawingContent(FileInformationBlock fib, InternalFileStream tableStream)
        {
            if (fib.lcbDggInfo == 0)
                return;
            InternalFileReader reader = new InternalFileReader(new MemoryStream(new InternalFileReader(tableStream).ReadBytes(fib.fcDggInfo, (int)fib.lcbDggInfo)));
            DrawingGroupData = OfficeRecordManager.ParseRecord(reader) as DrawingGroup;
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                reader.ReadByte(); // dgglbl: 0 main document, 1 headers
                DrawingGroupContainer drawing = OfficeRecordManager.ParseRecord(reader) as DrawingGroupContainer;
                if (drawing == null)
                    break;
                m_drawings.Add(drawing);
            }
        }

        /// <summary>The OfficeArtDggContainer, holding the blip store.</summary>
        public DrawingGroup DrawingGroupData { get; private set; }

        /// <summary>
        /// The shape container of the shape with the id, in any drawing and group; null when
        /// there is none.
        /// </summary>
        public ShapeContainer GetShapeContainer(int spid)
        {
            foreach (DrawingGroupContainer drawing in m_drawings)
            {
                ShapeContainer found = Find(drawing, spid);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>The shape containers directly in a group, the group's own first.</summary>
        public List<ShapeContainer> ShapeContainersInGroup(GroupContainer group)
        {
            return group.GetChildren<ShapeContainer>();
        }

        private static ShapeContainer Find(Record record, int spid)
        {
            ShapeContainer container = record as ShapeContainer;
            Shape shape = container == null ? null : container.GetChild<Shape>();
            if (shape != null && shape.ShapeId == spid)
                return container;
            foreach (Record child in record.Children)
            {
                ShapeContainer found = Find(child, spid);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
