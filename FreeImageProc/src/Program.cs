/*
 * Converts one image, read as Base64 from standard input or from a file named by the first
 * argument, into PNG pages: each page of the multipage bitmap is written to standard output as one
 * Base64 line. A watchdog thread limits the run time, and the process exit code tells the failure
 * kind: 1 no usable page, 2 library unavailable, 3 timeout, 4 any exception.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;

using FreeImageAPI;

namespace FreeImageProc
{
    class Program
    {
        static readonly int timeoutSec = 120;
        static string fileName = null;

        static void Main(string[] args)
        {
            if (args.Length > 0)
                fileName = args[0];

            // タイムアウト監視付きのスレッドで処理を実行
            Thread th = new Thread(DoWork);
            // As a background thread, the worker cannot keep the process alive once Main exits.
            th.IsBackground = true;
            th.Start();
            // Join waits up to 120 × 1000 = 120000 ms and returns false if the worker is still
            // running, which ends the process with code 3.
            if (!th.Join(timeoutSec * 1000))
                Environment.Exit(3);
        }

        static void DoWork()
        {
            try
            {
                if (!FreeImage.IsAvailable())   // dll が有効でない
                    Environment.Exit(2);

                MemoryStream bitmapMemoryStream;
                if (fileName == null)   // args が指定されなかった場合
                {
                    bitmapMemoryStream = new MemoryStream(Convert.FromBase64String(Console.In.ReadToEnd()));
                }
                else    // args で指定されたファイルから読み込む場合
                {
                    // The whole file is held in memory so the stream can be rewound for the
                    // single-image fallback below.
                    byte[] dibdata = null;
                    using (FileStream fs = File.OpenRead(fileName))
                    {
                        dibdata = new byte[fs.Length];
                        fs.Read(dibdata, 0, (int)fs.Length);
                    }
                    bitmapMemoryStream = new MemoryStream(dibdata);
                }

                FIMULTIBITMAP multibmp = FreeImage.OpenMultiBitmapFromStream(bitmapMemoryStream);
                try
                {
                    int pagecount = FreeImage.GetPageCount(multibmp);
                    if (pagecount == 0)         // 0 枚のマルチ画像
                        Environment.Exit(1);

                    bool isLockError = false;

                    using (StreamWriter sw = new StreamWriter(Console.OpenStandardOutput()))
                    {
                        for (int page = 0; page != pagecount; ++page)
                        {
                            FIBITMAP dib = new FIBITMAP();
                            try
                            {
                                dib = FreeImage.LockPage(multibmp, page);
                                // When the page cannot be locked, the whole stream is rewound and
                                // loaded as one plain image, and the flag makes the loop stop
                                // after that image.
                                if (dib.IsNull)
                                {
                                    // 利用不能なページの場合
                                    bitmapMemoryStream.Seek(0, SeekOrigin.Begin);
                                    dib = FreeImage.LoadFromStream(bitmapMemoryStream);
                                    isLockError = true;
                                }

                                using (Bitmap bitmap = FreeImage.GetBitmap(dib))
                                {
                                    // Exit code 1 here means the fallback load also produced no
                                    // bitmap.
                                    if (bitmap == null && isLockError)
                                        Environment.Exit(1);

                                    MemoryStream pngStream = new MemoryStream();
                                    bitmap.Save(pngStream, ImageFormat.Png);
                                    pngStream.Flush();
                                    string s = Convert.ToBase64String(pngStream.ToArray());
                                    sw.WriteLine(s);
                                }
                            }
                            finally
                            {
                                // Unlocking happens only while the multipage reports a locked
                                // page, so a fallback-loaded bitmap is not passed to UnlockPage;
                                // false means no changes are written back.
                                if (FreeImage.GetLockedPageCount(multibmp) != 0)
                                {
                                    FreeImage.UnlockPage(multibmp, dib, false);     // not changed
                                }
                            }

                            if (isLockError)
                                break;
                        }
                    }
                }
                finally
                {
                    FreeImage.CloseMultiBitmapEx(ref multibmp);

                    // メモリ情報の出力
                    long memory = Process.GetCurrentProcess().PeakWorkingSet64;
                    // Peak working set, in bytes, is written without a newline.
                    Console.Error.Write(memory.ToString());
                }
            }
            catch
            {
                // Any exception, including one from decoding the Base64 input, exits with code 4.
                Environment.Exit(4);
            }
        }
    }
}
