/*
 * Builds a drawing in memory for an ellipse and then a rounded rectangle, each with a solid fill,
 * and converts each one's shape container with a single BinaryDrawingConverter, checking the
 * element name and fill color of the resulting markup. Host gives every shape a fixed anchor and
 * turns color values into hex codes.
 */
using System;
using System.IO;
using System.Linq;
using RallaRen;
using Xunit;

namespace BinaryFormats.Tests
{
    public class DrawingTests
    {
        class Host : IHostInfo, IShapeAnchor, IShapeColor
        {
            public IShapeAnchor ShapeAnchor { get { return this; } }
            public IShapeColor ShapeColor { get { return this; } }
            /// <summary>
            /// The anchor spans 10,20 to 110,70, a box 100 wide and 50 high.
            /// </summary>
            public float Left { get { return 10; } }
            public float Top { get { return 20; } }
            public float Right { get { return 110; } }
            public float Bottom { get { return 70; } }
            public string GetShapeColor(uint colorValue) { return new RGBColor(colorValue).HexCode6Digits; }
        }

        /// <summary>
        /// Frames a record as a two-byte version and instance, a two-byte type, a four-byte length
        /// and the body.
        /// </summary>
        static byte[] Rec(int verInst, ushort type, byte[] body)
        {
            return BitConverter.GetBytes((ushort)verInst).Concat(BitConverter.GetBytes(type)).Concat(BitConverter.GetBytes(body.Length)).Concat(body).ToArray();
        }

        [Fact]
        public void PresetShapesComeFromTheShapeResource()
        {
            // An ellipse (MSOSPT 3) filled red, then a rounded rectangle, through one converter
            // (which reads the shape resource once).
            var converter = new BinaryDrawingConverter(GuestType.Excel);
            foreach (var type in new[] { Tuple.Create(3, "<oval "), Tuple.Create(2, "<round-rect ") })
            {
                // The shape type goes into the instance bits above the four version bits, so 2 | 3
                // << 4 is 0x32.
                byte[] shape = Rec(2 | type.Item1 << 4, 0xF00A, BitConverter.GetBytes(1025).Concat(BitConverter.GetBytes(0xA00)).ToArray());
                // Instance 1 counts one property; the expected markup reads the value 0x0000FF as
                // red 255, so its low byte is red.
                byte[] fill = Rec(3 | 1 << 4, 0xF00B, BitConverter.GetBytes((ushort)0x0181).Concat(BitConverter.GetBytes(0x0000FFu)).ToArray());
                byte[] drawing = Rec(0xF, 0xF002, Rec(0xF, 0xF003, Rec(0xF, 0xF004, shape.Concat(fill).ToArray())));
                var group = (DrawingGroupContainer)OfficeRecordManager.ParseRecord(new BinaryReader(new MemoryStream(drawing)));
                ShapeContainer container = group.GetChild<GroupContainer>().GetChild<ShapeContainer>();

                string part = converter.ConvertBinaryShapeToFixedPart(container, new Host(), out IShapeInfo info);

                Assert.StartsWith(type.Item2, part);
                Assert.Contains("<fill><color a=\"255\" r=\"255\" g=\"0\" b=\"0\" />", part);
            }
        }
    }
}
