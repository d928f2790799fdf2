using System;
using System.Drawing;
using System.IO;

namespace RallaRen {
    public class OfficeBinaryUtil
    {
        #region constants
        /// <summary>
        /// This constant represents the master coordinate space. For given  Office file version, this value should be
        /// normally 576.
        /// </summary>
        public static int MasterCoordinates = 576;

        /// <summary>
        /// Represents the EMU (English Metric Unit) to pixel conversion factor for the given DPI.
        /// </summary>
        public static int EmuToPx = 9525;

        /// <summary>
        /// Represents the point to pixel conversion factor.
        /// </summary>
        public static double PtToPx = 1.33;
        #endregion

        /// <summary>
        /// Converts a 16.16 number expressed as a UInt32 into a float.
        /// </summary>
        /// <param name="number"></param>
        /// <returns>
        /// A floating point representation of the given number.
        /// </returns>
        public static float FloatFrom1616(System.UInt32 number)
        {
            float retValue;

            byte[] bytes = System.BitConverter.GetBytes(number);

            // The high half is signed and the low half is an unsigned fraction, so for example
            // 0x00018000 gives 1 + 32768/65536 = 1.5.
            int intVal = System.BitConverter.ToInt16(bytes, 2);
            System.UInt32 uintVal = System.BitConverter.ToUInt16(bytes, 0);

            decimal temp = (decimal)intVal + ((decimal)uintVal / 0x10000);

            retValue = (float)temp;
            return retValue;
        }

        /// <summary>
        /// Rotates the center of a shape about its center by a given angle.
        /// </summary>
        /// <param name="rotAngle">The rotation angle.</param>
        /// <param name="point">The point to rotate.</param>
        /// <param name="middlePointX">The middle x position of the shape.</param>
        /// <param name="middlePointY">The middle y position of the shape.</param>
        public static void RotatePoint(float rotAngle, ref System.Drawing.PointF point, double middlePointX, double middlePointY)
        {
            // A zero angle leaves the point unchanged. Otherwise this is a standard rotation about
            // the middle point, with degrees converted to radians.
            if (rotAngle != 0)
            {
                double rotRad = rotAngle / 180.0 * System.Math.PI;

                double xTrans = point.X - middlePointX;
                double yTrans = point.Y - middlePointY;

                double xTemp = xTrans * System.Math.Cos(rotRad) - yTrans * System.Math.Sin(rotRad);
                double yTemp = xTrans * System.Math.Sin(rotRad) + yTrans * System.Math.Cos(rotRad);

                point.X = (float)(xTemp + middlePointX);
                point.Y = (float)(yTemp + middlePointY);
            }
        }

        /// <summary>
        /// Takes a BinaryReader whose underlying stream is positioned at the beginning
        /// of a IMsoArray data structure and returns the elements as an array of Int64.
        /// </summary>
        /// <param name="reader">The BinaryReader which contains the value data.</param>
        /// <param name="elemSize">The Size of each single element.</param>
        /// <exception cref="System.IO.IOException">If the stream can not be read anymore.</exception>
        /// <returns>An array of Int64 which contains the binary values of the IMSOarray.</returns>
        public static long[] ParseIMsoArray(System.IO.BinaryReader reader, out System.UInt16 elemSize)
        {
            // An empty stream gives null with elemSize 0, and callers check for null.
            if (reader.BaseStream.Length == 0)
            {
                elemSize = 0;
                return null;
            }

            //IMsoArray structure
            //Size Type Offset Notes
            //4 Int32 0 Number of elements in the array
            //2 Int16 4 Number of elements actually used
            //2 Int16 6 Size of each element
            //cBytes Byte 8 Contains array elements

            UInt16 nElems = reader.ReadUInt16();

            System.UInt16 cElemUsed = reader.ReadUInt16();

            System.UInt16 cElemSize = reader.ReadUInt16();

            //Sometimes elemsize is misinterpreted as 65520 (0xFFF0)
            if (cElemSize == 65520)
            {
                cElemSize = 4;
            }
            elemSize = cElemSize;


            long[] valueArray = null;

            // A truncated array is read as far as whole elements allow, rather than failing.
            if (reader.BaseStream.Length - reader.BaseStream.Position < nElems * cElemSize)
            {
                //ERROR: Malformed IMsoArray
                //         Length available is lower then needed.
                long readableElems = ((reader.BaseStream.Length - reader.BaseStream.Position) / cElemSize);
                //Try to read as many as possible elements.

                valueArray = ReadValues(reader, readableElems, cElemSize);

            }
            else
            {
                valueArray = ReadValues(reader, nElems, cElemSize);
            }

            return valueArray;
        }

        /// <summary>
        /// Reads nElems values of cbElem bytes.
        /// </summary>
        /// <param name="reader">The reader to use.</param>
        /// <param name="nElems">The number of the elements to read.</param>
        /// <param name="cbElem">The length of each element in bytes.</param>
        /// <returns></returns>
        private static long[] ReadValues(BinaryReader reader, long nElems, System.UInt16 cbElem)
        {
            long[] retValue = new long[nElems];
            for (int i = 0; i < nElems; i++)
            {
                long val = 0;
                // Little-endian assembly: byte j is shifted left by 8*j bits.
                for (int j = 0; j < cbElem; j++)
                {
                    long bt = reader.ReadByte();
                    bt <<= 8 * j;
                    val = val | bt;
                }
                retValue[i] = val;
            }
            return retValue;
        }
    }
}
