/*
 * Renders PDF pages to GDI+ bitmaps through MuPDF's native API, loading libmupdf.dll at run time
 * and binding each needed export to a typed delegate. The static constructor loads the library,
 * resolves every entry point and reads the screen DPI once, before any member is used. Callers
 * create a context with CreateNewContext, then use the public delegates to open a stream and
 * document, load and bound a page, and call RenderPage. RenderPage allocates a pixmap and draw
 * device, runs the page into it, copies the samples into a 24-bit bitmap and drops the pixmap;
 * freeing pages, documents, streams and contexts stays with the caller.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DraneRia.ImageSource
{
    public static class PdfNativeMethods
    {

        /// <summary>
        /// Module handle from LoadLibrary; GetAddress reads it, so it must be assigned before any
        /// lookup in the static constructor.
        /// </summary>
        private static readonly IntPtr DllHandle;
        /// <summary>
        /// 256 &lt;&lt; 20 is 268435456 bytes (256 MiB), passed to fz_new_context_imp as its
        /// max_store argument.
        /// </summary>
        private const uint FZ_STORE_DEFAULT = 256 << 20;
        private const string MuPDFVersion = "1.6"; //Версия MuPDF, с которой я работал
        private const string MuPDFDllName = "libmupdf.dll";
        /// <summary>
        /// Screen DPI read once in the static constructor; RenderPage scales by dpi / 96 so a zoom
        /// of 1 matches the display density.
        /// </summary>
        private static int dpiX;
        private static int dpiY;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        //Получаем адрес функции из DLL
        private static Delegate GetAddress<T>(string procName)
        {
            IntPtr proc = GetProcAddress(DllHandle, procName);

            if (proc == IntPtr.Zero)
                throw new Win32Exception(string.Format("Can't get address of proc {0}", procName));

            return Marshal.GetDelegateForFunctionPointer(proc, typeof(T));
        }

        public static IntPtr CreateNewContext()
        {
            return NewContext(IntPtr.Zero, IntPtr.Zero, FZ_STORE_DEFAULT, MuPDFVersion);
        }

        static PdfNativeMethods()
        {
            // If loading or any lookup throws here, it reaches the caller as a
            // TypeInitializationException on first use of the class.
            DllHandle = LoadLibrary(MuPDFDllName);
            if (DllHandle == IntPtr.Zero)
                throw new Win32Exception(string.Format("Can't load library {0}", MuPDFDllName));

            NewContext = (TNewContext)GetAddress<TNewContext>("fz_new_context_imp");
            FreeContext = (TFreeContext)GetAddress<TFreeContext>("fz_free_context");

            OpenFile = (TOpenFile)GetAddress<TOpenFile>("fz_open_file_w");
            OpenStream = (TOpenStream)GetAddress<TOpenStream>("fz_open_memory");

            OpenDocumentStream = (TOpenDocumentStream)GetAddress<TOpenDocumentStream>("pdf_open_document_with_stream");

            CloseStream = (TCloseStream)GetAddress<TCloseStream>("fz_close");
            CloseDocument = (TCloseDocument)GetAddress<TCloseDocument>("pdf_close_document");

            CountPages = (TCountPages)GetAddress<TCountPages>("pdf_count_pages");

            BoundPage = (TBoundPage)GetAddress<TBoundPage>("pdf_bound_page");

            ClearPixmap = (TClearPixmap)GetAddress<TClearPixmap>("fz_clear_pixmap_with_value");

            LookupDeviceColorSpace = (TLookupDeviceColorSpace)GetAddress<TLookupDeviceColorSpace>("fz_lookup_device_colorspace");

            FreeDevice = (TFreeDevice)GetAddress<TFreeDevice>("fz_free_device");
            FreePage = (TFreePage)GetAddress<TFreePage>("pdf_free_page");

            LoadPage = (TLoadPage)GetAddress<TLoadPage>("pdf_load_page");

            NewDrawDevice = (TNewDrawDevice)GetAddress<TNewDrawDevice>("fz_new_draw_device");
            NewPixmap = (TNewPixmap)GetAddress<TNewPixmap>("fz_new_pixmap");

            RunPage = (TRunPage)GetAddress<TRunPage>("pdf_run_page");

            DropPixmap = (TDropPixmap)GetAddress<TDropPixmap>("fz_drop_pixmap");

            GetSamples = (TGetSamples)GetAddress<TGetSamples>("fz_pixmap_samples");

            // Graphics from a zero window handle gives the desktop device context; the HDC is
            // released and the Graphics disposed once both DPI values are read.
            System.Drawing.Graphics graph = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
            IntPtr desktop = graph.GetHdc();
            dpiX = GetDeviceCaps(desktop, 88); // LOGPIXELSX
            dpiY = GetDeviceCaps(desktop, 90); // LOGPIXELSY
            graph.ReleaseHdc(desktop);
            graph.Dispose();
        }

        /// <summary>
        /// Рендерим документ в Bitmap
        /// </summary>
        /// <param name="context">Контекст</param>
        /// <param name="document">Документ</param>
        /// <param name="page">Страница для рендера</param>
        /// <param name="pageBound">Размер страницы</param>
        /// <param name="zoomFactor">Размер рендера(Меньше - быстрее грузится)</param>
        /// <param name="invert">Флаг инверсии</param>
        /// <returns>Окнчательный битмап</returns>
        public static System.Drawing.Bitmap RenderPage(IntPtr context, IntPtr document, IntPtr page, PdfRect pageBound, float zoomFactor, bool invert)
        {
            // Only the A and D scale terms are set; A = zoomFactor * dpiX / 96, so zoom 1 at 144
            // DPI gives 1.5.
            Matrix transform = new Matrix();
            IntPtr pixmap = IntPtr.Zero, draw = IntPtr.Zero;
            transform.A = zoomFactor * dpiX / 96f;
            transform.D = zoomFactor * dpiY / 96f;

            // Pixel size is the page bound's extent times the scale, truncated; a 612-unit-wide
            // bound at scale 1.5 gives 918 pixels.
            int width = (int)((pageBound.Right - pageBound.Left) * transform.A);
            int height = (int)((pageBound.Bottom - pageBound.Top) * transform.D);

            pixmap = NewPixmap(context, LookupDeviceColorSpace(context, "DeviceRGB"), width, height);

            //Без этого будет жесткий шум
            ClearPixmap(context, pixmap, 255);
            // The draw device renders into the white-filled pixmap; it is freed right after
            // RunPage, before the samples are read.
            draw = NewDrawDevice(context, pixmap);

            // A zero cookie is passed as the last argument to pdf_run_page.
            RunPage(document, page, draw, ref transform, IntPtr.Zero);

            FreeDevice(draw);
            draw = IntPtr.Zero;

            // Format24bppRgb stores each pixel as blue, green, red in memory, so the loop writes
            // indexes 2, 1, 0 from the sample's red, green, blue.
            System.Drawing.Bitmap image = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            System.Drawing.Imaging.BitmapData bitmapData = image.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.ReadWrite, image.PixelFormat);

            unsafe
            {
                // Pixmap samples are read as 4 bytes per pixel with no row padding, so a row spans
                // 4 * width bytes.
                byte* samples = (byte*)GetSamples(context, pixmap);
                byte* ptr = (byte*)bitmapData.Scan0.ToPointer();

                for (int y = 0; y < height; ++y)
                {
                    byte* ptrLine = ptr;
                    byte* samplesLine = samples;

                    // Each pixel writes 3 bytes to the bitmap and reads 4 from the pixmap; the
                    // fourth sample byte is skipped.
                    for (int x = 0; x < width; ++x)
                    {
                        //Пытаемся убрать черные полосы по боку
                        if ((x == 0 || x == width - 1) || (y == 0 || y == height - 1))
                        {
                            // Pixels in the first and last row and column are zeroed in the pixmap
                            // before copying, giving a one-pixel black frame, or white when invert
                            // is set.
                            samplesLine[0] = 0;
                            samplesLine[1] = 0;
                            samplesLine[2] = 0;
                        }

                        //Заливаем битмап
                        if (invert)
                        {
                            // Inversion subtracts each channel from 255, so white 255 becomes 0
                            // and a gray of 200 becomes 55.
                            ptrLine[2] = (byte)(255 - samplesLine[0]);
                            ptrLine[1] = (byte)(255 - samplesLine[1]);
                            ptrLine[0] = (byte)(255 - samplesLine[2]);
                        }
                        else
                        {
                            ptrLine[2] = samplesLine[0];
                            ptrLine[1] = samplesLine[1];
                            ptrLine[0] = samplesLine[2];
                        }

                        ptrLine += 3;
                        samplesLine += 4;
                    }

                    // The bitmap advances by Stride, which GDI+ pads to a multiple of 4; a 5-pixel
                    // row uses 15 bytes but Stride is 16.
                    ptr += bitmapData.Stride;
                    samples += 4 * width;
                }

                image.UnlockBits(bitmapData);

                // The pixmap is dropped only after the copy, since the samples pointer belongs to
                // it; the returned bitmap owns its own copy of the pixels.
                DropPixmap(context, pixmap);

                return image;
            }
        }

        #region Типы для делегатов
        /// <summary>
        /// Every MuPDF entry point is declared Cdecl to match the library's C calling convention.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr TNewContext(IntPtr alloc, IntPtr locks, uint max_store, string version);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr TFreeContext(IntPtr ctx);

        /// <summary>
        /// CharSet.Unicode marshals the file name as UTF-16, matching the wide-character
        /// fz_open_file_w export.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate IntPtr TOpenFile(IntPtr ctx, string fileName);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate IntPtr TOpenStream(IntPtr ctx, IntPtr data, int len);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr TOpenDocumentStream(IntPtr ctx, IntPtr stm);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr TCloseStream(IntPtr stm);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr TCloseDocument(IntPtr doc);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int TCountPages(IntPtr doc);

        /// <summary>
        /// pdf_bound_page writes the page rectangle into the caller's PdfRect passed by reference;
        /// RenderPage's size comes from that rectangle.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void TBoundPage(IntPtr doc, IntPtr page, ref PdfRect bound);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void TClearPixmap(IntPtr ctx, IntPtr pix, int byteValue);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr TLookupDeviceColorSpace(IntPtr ctx, string colorspace);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void TFreeDevice(IntPtr dev);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void TFreePage(IntPtr doc, IntPtr page);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr TLoadPage(IntPtr doc, int pageNumber);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr TNewDrawDevice(IntPtr ctx, IntPtr pix);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr TNewPixmap(IntPtr ctx, IntPtr colorspace, int width, int height);

        /// <summary>
        /// The transform is passed by reference, so MuPDF receives a pointer to the caller's
        /// Matrix.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void TRunPage(IntPtr doc, IntPtr page, IntPtr dev, ref Matrix transform, IntPtr cookie);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void TDropPixmap(IntPtr ctx, IntPtr pix);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr TGetSamples(IntPtr ctx, IntPtr pix);
        #endregion

        #region Делегаты
        /// <summary>
        /// Each delegate is assigned once in the static constructor and bound to the export named
        /// there.
        /// </summary>
        public static readonly TNewContext NewContext;
        public static readonly TFreeContext FreeContext;

        public static readonly TOpenFile OpenFile;
        public static readonly TOpenStream OpenStream;

        public static readonly TOpenDocumentStream OpenDocumentStream;

        public static readonly TCloseStream CloseStream;
        public static readonly TCloseDocument CloseDocument;

        public static readonly TCountPages CountPages;
        public static readonly TBoundPage BoundPage;

        public static readonly TClearPixmap ClearPixmap;
        public static readonly TLookupDeviceColorSpace LookupDeviceColorSpace;

        public static readonly TFreeDevice FreeDevice;
        public static readonly TFreePage FreePage;

        public static readonly TLoadPage LoadPage;

        public static readonly TNewDrawDevice NewDrawDevice;
        public static readonly TNewPixmap NewPixmap;

        public static readonly TRunPage RunPage;

        public static readonly TDropPixmap DropPixmap;

        public static readonly TGetSamples GetSamples;
        #endregion
    }
}
