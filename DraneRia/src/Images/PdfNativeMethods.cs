namespace DraneRia.Images
{
    using System;
    using System.Runtime.InteropServices;

    using DraneRia.Utils;

    /// <summary>
    /// This class provides methods and entry points for MuPDF native library.
    /// </summary>
    public static class PdfNativeMethods
    {
        #region public Delegates
        /// <summary>
        /// Gets page size in points.
        /// </summary>
        /// <param name="doc">
        /// Pointer to a native PDF document.
        /// </param>
        /// <param name="page">
        /// Pointer to a native PDF page.
        /// </param>
        /// <param name="bound">
        /// Pointer to a structure that receives the output values.
        /// </param>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void TBoundPage(IntPtr doc, IntPtr page, ref PdfRect bound);
        /// <summary>
        /// Draws an area of a pixmap with a certain value.
        /// </summary>
        /// <param name="ctx">
        /// Pointer to a fz context.
        /// </param>
        /// <param name="pix">
        /// Pointer to a pixmap.
        /// </param>
        /// <param name="byteValue">
        /// Byte value of the color to fill.
        /// </param>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void TClearPixmap(IntPtr ctx, IntPtr pix, int byteValue);
        /// <summary>
        /// Closes a PDF document.
        /// </summary>
        /// <param name="doc">
        /// Pointer to a native PDF document.
        /// </param>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr TCloseDocument(IntPtr doc);
        /// <summary>
        /// Closes a memory stream to process a PDF from a memory.
        /// </summary>
        /// <param name="stm">
        /// Pointer to the memory stream.
        /// </param>
        /// <returns>
        /// Returns always IntPtr.Zero.
        /// </returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr TCloseStream(IntPtr stm);
        /// <summary>
        /// Gets the page count it a PDF document.
        /// </summary>
        /// <param name="doc">
        /// Pointer to a native PDF document.
        /// </param>
        /// <returns>
        /// The number of the pages of the document.
        /// </returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int TCountPages(IntPtr doc);
        /// <summary>
        /// Destroys a pixmap.
        /// </summary>
        /// <param name="ctx">
        /// Pointer to a fz context.
        /// </param>
        /// <param name="pix">
        /// Pointer to the pixmap.
        /// </param>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void TDropPixmap(IntPtr ctx, IntPtr pix);
        /// <summary>
        /// Frees a context.
        /// </summary>
        /// <param name="ctx">
        /// Pointer to a fz context.
        /// </param>
        /// <returns>-
        /// Returns a pointer to the context.
        /// </returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr TFreeContext(IntPtr ctx);
        /// <summary>
        /// Closes a draw device.
        /// </summary>
        /// <param name="dev">
        /// Pointer to a draw device.
        /// </param>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void TFreeDevice(IntPtr dev);
        /// <summary>
        /// Frees a page.
        /// </summary>
        /// <param name="doc">
        /// Pointer to a PDF document the page belongs to.
        /// </param>
        /// <param name="page">
        /// Pointer to a native PDF page.
        /// </param>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void TFreePage(IntPtr doc, IntPtr page);
        /// <summary>
        /// Obtains the native buffer of a pixmap.
        /// </summary>
        /// <param name="ctx">
        /// Pointer to a fz context.
        /// </param>
        /// <param name="pix">
        /// Pointer to the pixmap.
        /// </param>
        /// <returns>
        /// A pointer to the pixel data of the pixmap.
        /// </returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr TGetSamples(IntPtr ctx, IntPtr pix);
        /// <summary>
        /// Reads a page from a document.
        /// </summary>
        /// <param name="doc">
        /// Pointer to a PDF document.
        /// </param>
        /// <param name="pageNumber">
        /// The number of the page to load.
        /// </param>
        /// <returns>
        /// Pointer to the loaded PDF page.
        /// </returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr TLoadPage(IntPtr doc, int pageNumber);
        /// <summary>
        /// Looks up a colorspace.
        /// </summary>
        /// <param name="ctx">
        /// Pointer to a fz context.
        /// </param>
        /// <param name="colorspace">
        /// The name of the colorspace.
        /// </param>
        /// <returns>
        /// Pointer to the native colorspace.
        /// </returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr TLookupDeviceColorSpace(IntPtr ctx, string colorspace);
        /// <summary>
        /// Creates a new context.
        /// </summary>
        /// <param name="alloc">
        /// Pointer to a fz allocation context.
        /// </param>
        /// <param name="locks">
        /// Pointer to a fz locking context.
        /// </param>
        /// <param name="max_store">
        ///  Store size.
        /// </param>
        /// <param name="version">
        /// This string must be set to the version of MuPDF this application was built
        /// against, "1.6" for instance. This is exposed as FZ_VERSION in the fitz.h header.
        /// </param>
        /// <returns>
        /// Returns a pointer to the new fz context.
        /// </returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr TNewContext(IntPtr alloc, IntPtr locks, uint max_store, string version);
        /// <summary>
        /// Creates a native drawing device.
        /// </summary>
        /// <param name="ctx">
        /// Pointer to a fz context.
        /// </param>
        /// <param name="pix">
        /// Pointer to a native pixmap, the device should draw to.
        /// </param>
        /// <returns>
        /// Pointer to the draw device.
        /// </returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr TNewDrawDevice(IntPtr ctx, IntPtr pix);
        /// <summary>
        /// Creates a new pixmap.
        /// </summary>
        /// <param name="ctx">
        /// Pointer to a native fz context.
        /// </param>
        /// <param name="colorspace">
        /// Pointer to a native fz colorspace.
        /// </param>
        /// <param name="width">
        /// The wished width of the pixmap in pixels.
        /// </param>
        /// <param name="height">
        /// The wished height of the pixmap in pixels.
        /// </param>
        /// <returns>
        /// Pointer to a native buffer.
        /// </returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr TNewPixmap(IntPtr ctx, IntPtr colorspace, int width, int height);
        /// <summary>
        /// Opens a PDF document from a stream.
        /// </summary>
        /// <param name="ctx">
        /// Pointer to a fz context.
        /// </param>
        /// <param name="stm">
        /// Pointer to a stream, the PDF is in.
        /// </param>
        /// <returns>
        /// A pointer to the PDF document.
        /// </returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr TOpenDocumentStream(IntPtr ctx, IntPtr stm);
        /// <summary>
        /// Opens a PDF document from a file.
        /// </summary>
        /// <param name="ctx">
        /// Pointer to a fz context.
        /// </param>
        /// <param name="fileName">
        /// THe name of the PDF file to open.
        /// </param>
        /// <returns>
        /// A pointer to a fz stream.
        /// </returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate IntPtr TOpenFile(IntPtr ctx, string fileName);
        /// <summary>
        /// Opens a memory stream to process a PDF from a memory.
        /// </summary>
        /// <param name="ctx">
        /// Pointer to the fz context.
        /// </param>
        /// <param name="data">
        /// Pointer to the PDF data to process.
        /// </param>
        /// <param name="len">
        /// Length of the memory buffer.
        /// </param>
        /// <returns>
        /// A pointer to the memory stream.
        /// </returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate IntPtr TOpenStream(IntPtr ctx, IntPtr data, int len);
        /// <summary>
        /// Executes a page in a native device.
        /// </summary>
        /// <param name="doc">
        /// Pointer to a native PDF document
        /// </param>
        /// <param name="page">
        /// Pointer to a native PDF page.
        /// </param>
        /// <param name="dev">
        /// Pointer to a native drawing device.
        /// </param>
        /// <param name="transform">
        /// Pointer to a transformation matrix to scale the page suitable.
        /// </param>
        /// <param name="cookie">
        /// This can be used for asynchronous reading when multithreaded but is set
        /// to null here for single threaded reading.
        /// </param>
        /// <remarks>
        /// From source: Run a page through a device. Just the main
        /// page content, not the annotations, if any.
        /// </remarks>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void TRunPage(IntPtr doc, IntPtr page, IntPtr dev, ref Matrix transform, IntPtr cookie);
        #endregion
        #region private Members
        /// <summary>
        /// 256 &lt;&lt; 20 is 256 MiB, passed as the store size for every new context.
        /// </summary>
        private const uint FZ_STORE_DEFAULT = 256 << 20;
        /// <summary>
        /// Must match the version of the loaded libmupdf.dll, because the context is created
        /// against this version string.
        /// </summary>
        private const string MuPDFVersion = "1.6";
        /// <summary>
        /// The library is loaded once for the whole process and never freed.
        /// </summary>
        private static readonly IntPtr DllHandle;
        /// <summary>
        /// Desktop DPI is read once in the static constructor; later DPI changes do not change
        /// rendering size.
        /// </summary>
        private static int dpiX;
        private static int dpiY;
        #endregion
        #region private methods
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Throws when the library has no export with that name, so a library that lacks any entry
        /// point makes the whole class unusable.
        /// </summary>
        private static Delegate GetAddress<T>(string procName)
        {
            IntPtr fnPtr = GetProcAddress(PdfNativeMethods.DllHandle, procName);
            if (fnPtr == IntPtr.Zero)
            {
                throw new System.ComponentModel.Win32Exception(string.Format("Can't get address of proc {0}", procName));
            }
            return Marshal.GetDelegateForFunctionPointer(fnPtr, typeof(T));
        }
        #endregion
        #region public static methods
        /// <summary>
        /// Creates a new context.
        /// </summary>
        public static IntPtr CreateNewContext()
        {
            // Initialize an MuPDF context to use with the library
            return NewContext(IntPtr.Zero, IntPtr.Zero, PdfNativeMethods.FZ_STORE_DEFAULT, PdfNativeMethods.MuPDFVersion);
        }
        /// <summary>
        /// Renders a page of a document.
        /// </summary>
        /// <param name="context">
        /// Pointer to a native PDF context structure.
        /// </param>
        /// <param name="document">
        /// Pointer to a native PDF document structure.
        /// </param>
        /// <param name="page">
        /// Pointer to a native PDF page structure.
        /// </param>
        /// <param name="pageBound">
        /// The size of the page in points.
        /// </param>
        /// <param name="zoomFactor">
        /// Zoom factor for the page, applied on top of the screen resolution.
        /// </param>
        /// <param name="invert">
        /// <c>true</c>, for inverting colors from white to black, otherwise <c>false</c>.
        /// </param>
        /// <returns>
        /// Returns a Bitmap of the rendered page.
        /// </returns>
        public static unsafe System.Drawing.Bitmap RenderPage(IntPtr context, IntPtr document, IntPtr page, PdfRect pageBound, float zoomFactor, bool invert)
        {
            Matrix transform = new Matrix();
            // The location of the native pixmap
            IntPtr pixmap = IntPtr.Zero;
            // The location of the native drawing device
            IntPtr drawingDevice = IntPtr.Zero;

            // Scale is points to pixels: at 96 DPI and zoom 1, a 612-point page renders 612 pixels
            // wide; at 144 DPI it renders 918.
            transform.A = zoomFactor * PdfNativeMethods.dpiX / 96.0f;
            transform.D = zoomFactor * PdfNativeMethods.dpiY / 96.0f;

            // Now calculate the page size for the pixmap for mupdf
            var pixmapWidth = (int)((pageBound.Right - pageBound.Left) * transform.A);
            // Sizes are truncated to whole pixels, so a fractional pixel edge is dropped.
            var pixmapHeight = (int)((pageBound.Bottom - pageBound.Top) * transform.D);

            // Generate a native buffer where we can store the rendering
            pixmap = PdfNativeMethods.NewPixmap(context, PdfNativeMethods.LookupDeviceColorSpace(context, "DeviceRGB"), pixmapWidth, pixmapHeight);
            // Fill the entire pixmap with white
            PdfNativeMethods.ClearPixmap(context, pixmap, 255);
            // Create a drawing device for the pixmap
            drawingDevice = PdfNativeMethods.NewDrawDevice(context, pixmap);
            // Run the page with our drawing device
            PdfNativeMethods.RunPage(document, page, drawingDevice, ref transform, IntPtr.Zero);
            // Finished with the draw device
            PdfNativeMethods.FreeDevice(drawingDevice);
            // The device is freed before the samples are read so that its pending drawing is
            // flushed into the pixmap.
            drawingDevice = IntPtr.Zero;

            // GDI+ 24bpp rows are padded to a multiple of 4 bytes, so the target advances by
            // bmpdata.Stride instead of width * 3.
            var bmp = new System.Drawing.Bitmap(pixmapWidth, pixmapHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            var bmpdata = bmp.LockBits(new System.Drawing.Rectangle(0, 0, pixmapWidth, pixmapHeight), System.Drawing.Imaging.ImageLockMode.ReadWrite, bmp.PixelFormat);
            var pixmapSamples = (byte*)PdfNativeMethods.GetSamples(context, pixmap);
            var pBmp = (byte*)bmpdata.Scan0;
            // The pixmap rows are taken as packed, 4 bytes per pixel, with no padding.
            var pixmapStride = pixmapWidth * 4;

            for (int i = 0; i < pixmapHeight; i++)
            {
                var bmpLine = pBmp;
                var samplesLine = pixmapSamples;
                for (int j = 0; j < pixmapWidth; j++)
                {
                    // Edge pixels are blacked out in the samples before copying, drawing a
                    // one-pixel frame; when inverted it turns white.
                    if (j == 0 || j == pixmapWidth - 1 || i == 0 || i == pixmapHeight - 1)
                    {
                        samplesLine[0] = 0x00;
                        samplesLine[1] = 0x00;
                        samplesLine[2] = 0x00;
                    }
                    if (invert)
                    {
                        // Bytes are swapped while copying because GDI+ stores 24bpp pixels as
                        // blue, green, red, while the pixmap holds red, green, blue.
                        bmpLine[2] = (byte)(255 - samplesLine[0]);
                        bmpLine[1] = (byte)(255 - samplesLine[1]);
                        bmpLine[0] = (byte)(255 - samplesLine[2]);
                    }
                    else
                    {
                        bmpLine[2] = samplesLine[0];
                        bmpLine[1] = samplesLine[1];
                        bmpLine[0] = samplesLine[2];
                    }
                    bmpLine += 3;
                    // The fourth sample byte per pixel is skipped and never copied.
                    samplesLine += 4;
                }
                pBmp += bmpdata.Stride;
                pixmapSamples += pixmapStride;
            }
            bmp.UnlockBits(bmpdata);

            // The pixmap is dropped once its pixels are in the bitmap; the caller owns the
            // returned bitmap and must dispose it.
            PdfNativeMethods.DropPixmap(context, pixmap);

            return bmp;
        }
        #endregion
        #region constructor
        /// <summary>
        /// Initializes static members of the <see cref="PdfNativeMethods"/> class.
        /// </summary>
        static PdfNativeMethods()
        {
            // Any failure here raises a type initialiser exception on first use, and the class
            // stays unusable for the rest of the process.
            PdfNativeMethods.DllHandle = PdfNativeMethods.LoadLibrary("libmupdf.dll");
            if (PdfNativeMethods.DllHandle == IntPtr.Zero)
            {
                throw new System.ComponentModel.Win32Exception(string.Format("Can't load library {0}", "libmupdf.dll"));
            }
            PdfNativeMethods.NewContext = (TNewContext)GetAddress<TNewContext>("fz_new_context_imp");
            PdfNativeMethods.FreeContext = (TFreeContext)GetAddress<TFreeContext>("fz_free_context");
            PdfNativeMethods.OpenFile = (TOpenFile)GetAddress<TOpenFile>("fz_open_file_w");
            PdfNativeMethods.OpenStream = (TOpenStream)GetAddress<TOpenStream>("fz_open_memory");
            PdfNativeMethods.OpenDocumentStream = (TOpenDocumentStream)GetAddress<TOpenDocumentStream>("pdf_open_document_with_stream");
            PdfNativeMethods.CloseStream = (TCloseStream)GetAddress<TCloseStream>("fz_close");
            PdfNativeMethods.CloseDocument = (TCloseDocument)GetAddress<TCloseDocument>("pdf_close_document");
            PdfNativeMethods.CountPages = (TCountPages)GetAddress<TCountPages>("pdf_count_pages");
            PdfNativeMethods.BoundPage = (TBoundPage)GetAddress<TBoundPage>("pdf_bound_page");
            PdfNativeMethods.ClearPixmap = (TClearPixmap)GetAddress<TClearPixmap>("fz_clear_pixmap_with_value");
            PdfNativeMethods.LookupDeviceColorSpace = (TLookupDeviceColorSpace)GetAddress<TLookupDeviceColorSpace>("fz_lookup_device_colorspace");
            PdfNativeMethods.FreeDevice = (TFreeDevice)GetAddress<TFreeDevice>("fz_free_device");
            PdfNativeMethods.FreePage = (TFreePage)GetAddress<TFreePage>("pdf_free_page");
            PdfNativeMethods.LoadPage = (TLoadPage)GetAddress<TLoadPage>("pdf_load_page");
            PdfNativeMethods.NewDrawDevice = (TNewDrawDevice)GetAddress<TNewDrawDevice>("fz_new_draw_device");
            PdfNativeMethods.NewPixmap = (TNewPixmap)GetAddress<TNewPixmap>("fz_new_pixmap");
            PdfNativeMethods.RunPage = (TRunPage)GetAddress<TRunPage>("pdf_run_page");
            PdfNativeMethods.DropPixmap = (TDropPixmap)GetAddress<TDropPixmap>("fz_drop_pixmap");
            PdfNativeMethods.GetSamples = (TGetSamples)GetAddress<TGetSamples>("fz_pixmap_samples");
            // Graphics for a null window handle gives the desktop device context, which supplies
            // the logical DPI.
            var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
            var desktop = g.GetHdc();
            PdfNativeMethods.dpiX = Win32.GetDeviceCaps(desktop, (int)Win32.DeviceCap.LOGPIXELSX);
            PdfNativeMethods.dpiY = Win32.GetDeviceCaps(desktop, (int)Win32.DeviceCap.LOGPIXELSY);
            // The HDC must be released before the Graphics is disposed.
            g.ReleaseHdc(desktop);
            g.Dispose();
        }
        #endregion
        #region entry points
        /// <summary>
        /// Creates a new fz context.
        /// </summary>
        /// <remarks>
        /// Source documentation:
        ///
        /// Create a new context.
        ///
        /// The stored allocator function will be called when the
        /// context is actually used to perform allocations.
        ///
        /// Alloc and free should be matched routines implementing
        /// basic system memory allocation. The opaque pointer will
        /// be passed to each call in the allocation context.
        ///
        /// If locks is NULL then this context will be single threaded
        /// only. If it is non-NULL then  the lock/unlock functions
        /// will be called at appropriate points to protect the shared
        /// resources accessed within the context and any other contexts
        /// cloned from it. In this case the lock/unlock functions
        /// may be called by multiple threads simultaneously, but never
        /// by the same thread simultaneously.
        ///
        /// max_store specifies a desired upper limit to the amount of
        /// memory to use for store purposes. Exactly what happens when
        /// this limit is reached is dependent upon the allocator function.
        ///
        /// The version parameter must be set to the string FZ_VERSION
        /// to ensure that there is no conflict between the headers
        /// included when compiling the caller.
        ///
        /// Never returns NULL.
        /// </remarks>
        public static readonly TNewContext NewContext;

        /// <summary>
        /// Frees a fz context.
        /// </summary>
        /// <remarks>
        /// Source documentation:
        ///
        /// Free a context and its global state.
        ///
        /// The context and all of its global state is freed, and any
        /// buffered warnings are flushed (see fz_flush_warnings). If NULL
        /// is passed in nothing will happen.
        ///
        /// Clones of the context may exist that share the global state.
        /// If so the global state is not freed, but the usage count is
        /// decremented. The last context (i.e. the original context
        /// created with fz_new_context) to be freed will actually free
        /// the global state.
        ///
        /// Contexts should only ever be freed with the thread current that
        /// they are current for (see fz_set_context).
        /// </remarks>
        public static readonly TFreeContext FreeContext;

        /// <summary>
        /// Opens a PDF document from a file.
        /// </summary>
        /// <remarks>
        /// Source documentation:
        ///
        /// Open a file as a fz_stream.
        /// If an error occurs, a NULL pointer will be returned.
        /// </remarks>
        public static readonly TOpenFile OpenFile;

        /// <summary>
        /// Opens a memory stream to process a PDF from a memory.
        /// </summary>
        /// <remarks>
        /// Source documentation:
        ///
        /// Create a stream from a block of data.
        ///
        /// Ownership of the data buffer is NOT retained or released by this function.
        /// This function is intended for the case where you want to manage
        /// the data buffer storage (i.e. allocate and free it) yourself.
        /// </remarks>
        public static readonly TOpenStream OpenStream;

        /// <summary>
        /// Opens a PDF document from a stream.
        /// </summary>
        /// <remarks>
        /// Source documentation:
        ///
        /// Open a PDF document.
        ///
        /// Open a PDF document by reading its cross reference table, so MuPDF
        /// can locate PDF objects inside the file.
        ///
        /// Upon an broken cross reference tables or other parse errors MuPDF will
        /// restart parsing the file from the beginning to try to rebuild a
        /// (hopefully) correct table.
        ///
        /// Does not throw exceptions.
        /// </remarks>
        public static readonly TOpenDocumentStream OpenDocumentStream;

        /// <summary>
        /// Closes a memory stream to process a PDF from a memory.
        /// </summary>
        /// <remarks>
        /// Source documentation:
        ///
        /// Close the stream.
        /// </remarks>
        public static readonly TCloseStream CloseStream;

        /// <summary>
        /// Closes a PDF document.
        /// </summary>
        /// <remarks>
        /// Source documentation:
        ///
        /// Close a PDF document.
        /// </remarks>
        public static readonly TCloseDocument CloseDocument;

        /// <summary>
        /// Gets the number of the pages of a PDF document.
        /// </summary>
        /// <remarks>
        /// Source documentation:
        ///
        /// Return the number of pages in document
        ///
        /// May return 0 for documents with no pages.
        /// May return a negative value for a broken document.
        ///
        /// This only returns an int, not a fz_error.
        /// </remarks>
        public static readonly TCountPages CountPages;

        /// <summary>
        /// Gets page size in points.
        /// </summary>
        /// <remarks>
        /// Source documentation:
        ///
        /// Return bounds for page in points.
        /// </remarks>
        public static readonly TBoundPage BoundPage;

        /// <summary>
        /// Draws an area of a pixmap with a certain value.
        /// </summary>
        /// <remarks>
        /// Source documentation:
        ///
        /// Clear pixmap with value. Alpha channel untouched.
        ///
        /// For 8-bit pixmaps (without alpha) full sample range is 0-0xff
        /// value == 0x00 -> black
        /// value == 0x40 -> 25% gray
        /// value == 0x80 -> 50% gray
        /// value == 0xbf -> 75% gray
        /// value == 0xff -> white
        ///
        /// For 16-bit pixmaps, the range is limited to 0x00-0x7f range
        /// effectively mapping all values onto the bottom 50% of all available
        /// sample values. This sub-range allows for arithmetic that will
        /// otherwise overflow or generate negative numbers when values are
        /// combined.
        /// </remarks>
        public static readonly TClearPixmap ClearPixmap;

        /// <summary>
        /// Looks up a colorspace.
        /// </summary>
        /// <remarks>
        /// Source documentation:
        ///
        /// Lookup a device colorspace from its name, or NULL if the string is not
        /// recognised.
        /// </remarks>
        public static readonly TLookupDeviceColorSpace LookupDeviceColorSpace;

        /// <summary>
        /// Closes a draw device.
        /// </summary>
        /// <remarks>
        /// Source documentation:
        ///
        /// Flush any remaining pending operations, and free
        /// the device.
        /// </remarks>
        public static readonly TFreeDevice FreeDevice;

        /// <summary>
        /// Frees a page.
        /// </summary>
        /// <remarks>
        /// Source documentation:
        ///
        /// Free a loaded page.
        /// </remarks>
        public static readonly TFreePage FreePage;

        /// <summary>
        /// Reads a page from a document.
        /// </summary>
        /// <remarks>
        /// Source documentation:
        ///
        /// Load a page.
        ///
        /// After fz_load_page it is possible to retrieve the size of the
        /// page using fz_bound_page, or to render the page using
        /// fz_run_page_*. Free the page by calling fz_free_page.
        /// </remarks>
        public static readonly TLoadPage LoadPage;

        /// <summary>
        /// Creates a native drawing device.
        /// </summary>
        /// <remarks>
        /// Source documentation:
        ///
        /// Create a device to draw on a pixmap.
        /// </remarks>
        public static readonly TNewDrawDevice NewDrawDevice;

        /// <summary>
        /// Creates a new pixmap.
        /// </summary>
        /// <remarks>
        /// Source documentation:
        ///
        /// Create a new pixmap, with its origin at (0,0)
        /// </remarks>
        public static readonly TNewPixmap NewPixmap;

        /// <summary>
        /// Executes a page in a native device.
        /// </summary>
        /// <remarks>
        /// Source documentation:
        ///
        /// Run a page through a device. Just the main
        /// page content, not the annotations, if any.
        /// </remarks>
        public static readonly TRunPage RunPage;

        /// <summary>
        /// Destroys a pixmap.
        /// </summary>
        /// <remarks>
        /// Source documentation:
        ///
        /// Destroy an existing reference to a pixmap; when the number of
        /// references reaches zero, the pixmap storage will be freed.
        /// </remarks>
        public static readonly TDropPixmap DropPixmap;

        /// <summary>
        /// Obtains the native buffer of a pixmap.
        /// </summary>
        /// <remarks>
        /// Source documentation:
        ///
        /// Return a pointer to the pixel data of a pixmap.
        /// </remarks>
        public static readonly TGetSamples GetSamples;
        #endregion
    }
}
