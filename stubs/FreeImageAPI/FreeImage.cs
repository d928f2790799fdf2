// Stand-in for the FreeImageAPI .NET wrapper (FreeImage.NET), which no registry serves: only the members
// that FreeImageProc calls, handing on by DllImport to the native FreeImage library (Debian libfreeimage3).
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace FreeImageAPI
{
    /// <summary>A native FIBITMAP pointer.</summary>
    public struct FIBITMAP
    {
        internal IntPtr ptr;
        public bool IsNull { get { return ptr == IntPtr.Zero; } }
    }

    /// <summary>A native FIMULTIBITMAP pointer and the native memory stream it was opened from.</summary>
    public struct FIMULTIBITMAP
    {
        internal IntPtr ptr;
        internal IntPtr memory;
        public bool IsNull { get { return ptr == IntPtr.Zero; } }
    }

    public static class FreeImage
    {
        const string Lib = "libfreeimage.so.3";
        const int FIF_PNG = 13;

        [DllImport(Lib)] static extern IntPtr FreeImage_GetVersion();
        [DllImport(Lib)] static extern IntPtr FreeImage_OpenMemory(IntPtr data, uint size);
        [DllImport(Lib)] static extern void FreeImage_CloseMemory(IntPtr stream);
        [DllImport(Lib)] static extern uint FreeImage_WriteMemory(byte[] buffer, uint size, uint count, IntPtr stream);
        [DllImport(Lib)] static extern bool FreeImage_SeekMemory(IntPtr stream, IntPtr offset, int origin);
        [DllImport(Lib)] static extern bool FreeImage_AcquireMemory(IntPtr stream, out IntPtr data, out uint size);
        [DllImport(Lib)] static extern int FreeImage_GetFileTypeFromMemory(IntPtr stream, int size);
        [DllImport(Lib)] static extern IntPtr FreeImage_LoadFromMemory(int fif, IntPtr stream, int flags);
        [DllImport(Lib)] static extern bool FreeImage_SaveToMemory(int fif, IntPtr dib, IntPtr stream, int flags);
        [DllImport(Lib)] static extern IntPtr FreeImage_LoadMultiBitmapFromMemory(int fif, IntPtr stream, int flags);
        [DllImport(Lib)] static extern bool FreeImage_CloseMultiBitmap(IntPtr bitmap, int flags);
        [DllImport(Lib)] static extern int FreeImage_GetPageCount(IntPtr bitmap);
        [DllImport(Lib)] static extern IntPtr FreeImage_LockPage(IntPtr bitmap, int page);
        [DllImport(Lib)] static extern void FreeImage_UnlockPage(IntPtr bitmap, IntPtr data, bool changed);
        [DllImport(Lib)] static extern bool FreeImage_GetLockedPageNumbers(IntPtr bitmap, IntPtr pages, ref int count);

        // Debian's libfreeimage uses the system libtiff, whose default handlers print to stderr;
        // the wrapper's own build keeps them quiet, and callers read stderr.
        [DllImport("libtiff.so.6")] static extern IntPtr TIFFSetErrorHandler(IntPtr handler);
        [DllImport("libtiff.so.6")] static extern IntPtr TIFFSetWarningHandler(IntPtr handler);

        static FreeImage()
        {
            try { TIFFSetErrorHandler(IntPtr.Zero); TIFFSetWarningHandler(IntPtr.Zero); }
            catch (DllNotFoundException) { }
        }

        public static bool IsAvailable()
        {
            try { return FreeImage_GetVersion() != IntPtr.Zero; }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
        }

        /// <summary>Copies the rest of the stream into a native memory stream, which FreeImage owns.</summary>
        static IntPtr ToMemory(Stream stream)
        {
            // FreeImage.NET reads the caller's stream through I/O callbacks, but this stub copies
            // the rest of the stream into a managed array and then into native memory, so the
            // stream is read to its end before any decoding.
            MemoryStream ms = new MemoryStream();
            stream.CopyTo(ms);
            IntPtr mem = FreeImage_OpenMemory(IntPtr.Zero, 0);
            FreeImage_WriteMemory(ms.ToArray(), 1, (uint)ms.Length, mem);
            FreeImage_SeekMemory(mem, IntPtr.Zero, 0);
            return mem;
        }

        public static FIMULTIBITMAP OpenMultiBitmapFromStream(Stream stream)
        {
            IntPtr mem = ToMemory(stream);
            int fif = FreeImage_GetFileTypeFromMemory(mem, 0);
            return new FIMULTIBITMAP { ptr = fif < 0 ? IntPtr.Zero : FreeImage_LoadMultiBitmapFromMemory(fif, mem, 0), memory = mem };
        }

        public static FIBITMAP LoadFromStream(Stream stream)
        {
            IntPtr mem = ToMemory(stream);
            int fif = FreeImage_GetFileTypeFromMemory(mem, 0);
            return new FIBITMAP { ptr = fif < 0 ? IntPtr.Zero : FreeImage_LoadFromMemory(fif, mem, 0) };
        }

        public static int GetPageCount(FIMULTIBITMAP bitmap)
        {
            return bitmap.IsNull ? 0 : FreeImage_GetPageCount(bitmap.ptr);
        }

        public static FIBITMAP LockPage(FIMULTIBITMAP bitmap, int page)
        {
            return new FIBITMAP { ptr = FreeImage_LockPage(bitmap.ptr, page) };
        }

        public static void UnlockPage(FIMULTIBITMAP bitmap, FIBITMAP page, bool changed)
        {
            FreeImage_UnlockPage(bitmap.ptr, page.ptr, changed);
        }

        public static int GetLockedPageCount(FIMULTIBITMAP bitmap)
        {
            int count = 0;
            if (!bitmap.IsNull)
                FreeImage_GetLockedPageNumbers(bitmap.ptr, IntPtr.Zero, ref count);
            return count;
        }

        public static bool CloseMultiBitmapEx(ref FIMULTIBITMAP bitmap)
        {
            bool closed = bitmap.IsNull || FreeImage_CloseMultiBitmap(bitmap.ptr, 0);
            // Unlike FreeImage.NET, the multipage handle here carries its own native copy of the
            // input, and that copy is freed only after closing.
            if (bitmap.memory != IntPtr.Zero)
                FreeImage_CloseMemory(bitmap.memory);
            bitmap = new FIMULTIBITMAP();
            return closed;
        }

        /// <summary>A GDI+ copy of the image (through PNG in memory), or null when there is none.</summary>
        public static Bitmap GetBitmap(FIBITMAP dib)
        {
            // A null handle gives null here, while FreeImage.NET's GetBitmap throws
            // ArgumentNullException.
            if (dib.IsNull)
                return null;
            IntPtr mem = FreeImage_OpenMemory(IntPtr.Zero, 0);
            try
            {
                if (!FreeImage_SaveToMemory(FIF_PNG, dib.ptr, mem, 0) || !FreeImage_AcquireMemory(mem, out IntPtr data, out uint size))
                    return null;
                byte[] png = new byte[size];
                Marshal.Copy(data, png, 0, (int)size);
                // Bitmap(Image) draws into a 32bppArgb bitmap, so the page's own pixel format is
                // not kept, as FreeImage.NET's direct conversion keeps it.
                using (Bitmap decoded = new Bitmap(new MemoryStream(png)))
                    return new Bitmap(decoded);
            }
            finally
            {
                FreeImage_CloseMemory(mem);
            }
        }
    }
}
