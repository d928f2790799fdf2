// Stand-in for the Tesseract .NET wrapper, which no registry serves: only the members that OCRTessnet2
// calls, handing on by DllImport to the Tesseract C API (Debian libtesseract5) and Leptonica (liblept5).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Tesseract
{
    public enum EngineMode { TesseractOnly, LstmOnly, TesseractAndLstm, Default }

    public enum PageSegMode
    {
        OsdOnly, AutoOsd, AutoOnly, Auto, SingleColumn, SingleBlockVertText, SingleBlock, SingleLine,
        SingleWord, CircleWord, SingleChar, SparseText, SparseTextOsd, RawLine
    }

    public enum PageIteratorLevel { Block, Para, TextLine, Word, Symbol }

    /// <summary>
    /// Only the four corners, as public fields; the wrapper's Rect also offers Width and Height.
    /// </summary>
    public struct Rect
    {
        public int X1, Y1, X2, Y2;
    }

    static class Native
    {
        const string Tess = "libtesseract.so.5";
        const string Lept = "liblept.so.5";

        [DllImport(Tess)] public static extern IntPtr TessBaseAPICreate();
        [DllImport(Tess)] public static extern void TessBaseAPIDelete(IntPtr api);
        [DllImport(Tess)] public static extern int TessBaseAPIInit1(IntPtr api, string datapath, string language, int oem, string[] configs, int configsSize);
        [DllImport(Tess)] public static extern void TessBaseAPISetPageSegMode(IntPtr api, int mode);
        [DllImport(Tess)] public static extern void TessBaseAPISetImage2(IntPtr api, IntPtr pix);
        [DllImport(Tess)] public static extern int TessBaseAPIRecognize(IntPtr api, IntPtr monitor);
        [DllImport(Tess)] public static extern void TessBaseAPIClear(IntPtr api);
        [DllImport(Tess)] public static extern IntPtr TessBaseAPIGetIterator(IntPtr api);
        [DllImport(Tess)] public static extern void TessResultIteratorDelete(IntPtr it);
        [DllImport(Tess)] public static extern IntPtr TessResultIteratorGetPageIterator(IntPtr it);
        [DllImport(Tess)] public static extern int TessResultIteratorNext(IntPtr it, PageIteratorLevel level);
        [DllImport(Tess)] public static extern IntPtr TessResultIteratorGetUTF8Text(IntPtr it, PageIteratorLevel level);
        [DllImport(Tess)] public static extern float TessResultIteratorConfidence(IntPtr it, PageIteratorLevel level);
        [DllImport(Tess)] public static extern void TessDeleteText(IntPtr text);
        [DllImport(Tess)] public static extern void TessPageIteratorBegin(IntPtr it);
        [DllImport(Tess)] public static extern int TessPageIteratorIsAtBeginningOf(IntPtr it, PageIteratorLevel level);
        [DllImport(Tess)] public static extern int TessPageIteratorIsAtFinalElement(IntPtr it, PageIteratorLevel level, PageIteratorLevel element);
        [DllImport(Tess)] public static extern int TessPageIteratorBoundingBox(IntPtr it, PageIteratorLevel level, out int left, out int top, out int right, out int bottom);
        [DllImport(Lept)] public static extern IntPtr pixReadMem(byte[] data, UIntPtr size);
        [DllImport(Lept)] public static extern void pixDestroy(ref IntPtr pix);
    }

    public class TesseractEngine : IDisposable
    {
        internal IntPtr handle = Native.TessBaseAPICreate();

        public TesseractEngine(string datapath, string language, EngineMode engineMode, string configFile)
        {
            string[] configs = string.IsNullOrEmpty(configFile) ? new string[0] : new[] { configFile };
            if (Native.TessBaseAPIInit1(handle, datapath, language, (int)engineMode, configs, configs.Length) != 0)
            {
                Dispose();
                // The wrapper throws TesseractException at this point; this stub throws
                // InvalidOperationException with the same message.
                throw new InvalidOperationException("Failed to initialise tesseract engine.");
            }
        }

        public PageSegMode DefaultPageSegMode { get; set; } = PageSegMode.Auto;

        /// <summary>
        /// The wrapper refuses a second Process while an earlier Page is still undisposed; this
        /// stub does not, so pages share the one engine handle, and a new image replaces the one an
        /// open Page reads.
        /// </summary>
        public Page Process(Pix image)
        {
            Native.TessBaseAPISetPageSegMode(handle, (int)DefaultPageSegMode);
            Native.TessBaseAPISetImage2(handle, image.handle);
            return new Page(this);
        }

        public void Dispose()
        {
            if (handle != IntPtr.Zero)
                Native.TessBaseAPIDelete(handle);
            handle = IntPtr.Zero;
        }
    }

    public class Page : IDisposable
    {
        readonly TesseractEngine engine;

        internal Page(TesseractEngine engine)
        {
            this.engine = engine;
        }

        public ResultIterator GetIterator()
        {
            if (Native.TessBaseAPIRecognize(engine.handle, IntPtr.Zero) != 0)
                throw new InvalidOperationException("Failed to recognise image.");
            return new ResultIterator(Native.TessBaseAPIGetIterator(engine.handle));
        }

        public void Dispose()
        {
            Native.TessBaseAPIClear(engine.handle);
        }
    }

    /// <summary>Walks the recognised layout; with no text found, every step answers false or null.</summary>
    public class ResultIterator : IDisposable
    {
        IntPtr handle;
        IntPtr Page { get { return handle == IntPtr.Zero ? IntPtr.Zero : Native.TessResultIteratorGetPageIterator(handle); } }

        internal ResultIterator(IntPtr handle)
        {
            this.handle = handle;
        }

        public void Begin()
        {
            if (handle != IntPtr.Zero)
                Native.TessPageIteratorBegin(Page);
        }

        public bool IsAtBeginningOf(PageIteratorLevel level)
        {
            return handle != IntPtr.Zero && Native.TessPageIteratorIsAtBeginningOf(Page, level) != 0;
        }

        /// <summary>Moves to the next element of <paramref name="element"/> level, unless that would leave the current <paramref name="level"/> element.</summary>
        public bool Next(PageIteratorLevel level, PageIteratorLevel element)
        {
            return handle != IntPtr.Zero && Native.TessPageIteratorIsAtFinalElement(Page, level, element) == 0 && Next(element);
        }

        public bool Next(PageIteratorLevel level)
        {
            return handle != IntPtr.Zero && Native.TessResultIteratorNext(handle, level) != 0;
        }

        public bool TryGetBoundingBox(PageIteratorLevel level, out Rect bounds)
        {
            bounds = new Rect();
            return handle != IntPtr.Zero && Native.TessPageIteratorBoundingBox(Page, level, out bounds.X1, out bounds.Y1, out bounds.X2, out bounds.Y2) != 0;
        }

        public float GetConfidence(PageIteratorLevel level)
        {
            return handle == IntPtr.Zero ? 0 : Native.TessResultIteratorConfidence(handle, level);
        }

        public string GetText(PageIteratorLevel level)
        {
            IntPtr text = handle == IntPtr.Zero ? IntPtr.Zero : Native.TessResultIteratorGetUTF8Text(handle, level);
            if (text == IntPtr.Zero)
                return null;
            int length = 0;
            while (Marshal.ReadByte(text, length) != 0)
                length++;
            byte[] bytes = new byte[length];
            Marshal.Copy(text, bytes, 0, length);
            Native.TessDeleteText(text);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// After Dispose the handle is zero, so calls answer false, null or 0 here, while the
        /// wrapper throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (handle != IntPtr.Zero)
                Native.TessResultIteratorDelete(handle);
            handle = IntPtr.Zero;
        }
    }

    /// <summary>A Leptonica image.</summary>
    public class Pix : IDisposable
    {
        internal IntPtr handle;

        public void Dispose()
        {
            if (handle != IntPtr.Zero)
                Native.pixDestroy(ref handle);
        }
    }

    public static class PixConverter
    {
        /// <summary>Hands the bitmap to Leptonica as PNG.</summary>
        public static Pix ToPix(Bitmap image)
        {
            using (MemoryStream png = new MemoryStream())
            {
                image.Save(png, ImageFormat.Png);
                IntPtr handle = Native.pixReadMem(png.ToArray(), (UIntPtr)png.Length);
                if (handle == IntPtr.Zero)
                    throw new InvalidOperationException("Failed to convert image to Pix.");
                return new Pix { handle = handle };
            }
        }
    }
}
