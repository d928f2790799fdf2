// Stand-in for O2S.Components.JBIG4NET (commercial JBIG2 decoder, not served): the one member the
// PDF converter calls, handing the decoding on to the served JBig2Decoder.NETStandard package.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using JBig2Decoder.NETStandard;

namespace O2S.Components.JBIG4NET
{
    public class JBig2Decoder
    {
        /// <summary>
        /// Decodes an embedded JBIG2 page stream, with its optional global segments, to a bitmap.
        /// </summary>
        public Bitmap ConvertToBitmap(byte[] globalData, byte[] data)
        {
            JBIG2StreamDecoder decoder = new JBIG2StreamDecoder();
            if (globalData != null)
            {
                decoder.SetGlobalData(globalData);
            }
            int width, height;
            byte[] rgb = decoder.DecodeJBIG2(data, out width, out height);
            if (rgb == null || width <= 0 || height <= 0)
            {
                return null;
            }

            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            byte[] row = new byte[bits.Stride];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int src = (y * width + x) * 3;
                    row[x * 3] = rgb[src + 2];
                    row[x * 3 + 1] = rgb[src + 1];
                    row[x * 3 + 2] = rgb[src];
                }
                Marshal.Copy(row, 0, bits.Scan0 + y * bits.Stride, bits.Stride);
            }
            bitmap.UnlockBits(bits);
            return bitmap;
        }
    }
}
