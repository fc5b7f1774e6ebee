/*
 * Provides lazily loaded bitmaps for the viewer. ViewerImageSource decodes plain or decrypted
 * image files on first use of Image, and falls back to a shared "NO IMAGE AVAILABLE" bitmap on
 * failure. PDFData loads a PDF into unmanaged memory on first request and renders pages through
 * pdfium, with every library call behind one static lock. ViewerPdfSource presents one page of a
 * PDFData as an image source, and ViewerPdfUtils turns a rendered page into an RGB bitmap with a
 * border and optional inversion. Width and Height are filled lazily through InitBounds, which
 * subclasses override to measure without rendering.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DraneRia.Layout;
using DraneRia.Utils;
using pdfium;
using System.Windows.Forms;

namespace DraneRia.Images
{
    public class ViewerImageSource : IDisposable
    {
        /// <summary>
        /// Reads a file into unmanaged memory that the caller must release with
        /// Marshal.FreeHGlobal. With limitSize, only the first 512 × 1024 bytes are requested. size
        /// returns the byte count actually obtained.
        /// </summary>
        public static IntPtr GetFileData(String fileName, bool decrypt, bool limitSize, out int size)
        {
            IntPtr pData;
            if (decrypt)
            {
                // For decryption, size is passed in as the limit, with 0 for the whole file, and
                // is updated by Decrypt. A zero pointer is turned into an exception here.
                size = limitSize ? 512 * 1024 : 0;
                pData = Crypto.Instance.Decrypt(fileName, ref size);
                if (pData == IntPtr.Zero)
                {
                    throw new Exception("Can't decrypt " + fileName);
                }
            }
            else
            {
                using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The plain path reads either the whole file or the first 512 KiB. A read
                    // failure frees the buffer and returns zero instead of throwing, and a short
                    // file reports its real byte count through size.
                    size = limitSize ? 512 * 1024 : (int)stream.Length;
                    pData = Marshal.AllocHGlobal(size);
                    if (!Win32.ReadFile(stream.SafeFileHandle, pData, size, out size, IntPtr.Zero))
                    {
                        Marshal.FreeHGlobal(pData);
                        pData = IntPtr.Zero;
                    }
                }
            }
            return pData;
        }


        public bool Decrypt { get; private set; }

        public ViewerImageSource(String fileName, bool decrypt = false)
        {
            Decrypt = decrypt;
            FileName = fileName;
        }

        /// <summary>
        /// Wraps an already built bitmap. A later Width read still runs CheckBounds, but CheckImage
        /// finds the image present and keeps these values.
        /// </summary>
        public ViewerImageSource(String fileName, BitmapSource source)
        {
            FileName = fileName;
            _image = source;
            Width = (int)_image.Width;
            Height = (int)_image.Height;
        }

        public String FileName { get; private set; }
        public String Label { get; protected set; }
        protected BitmapSource _image;

        protected bool _boundsInit;

        /// <summary>
        /// Size is computed once on first read. InitBounds may only measure, or may create the full
        /// image, depending on the subclass.
        /// </summary>
        private void CheckBounds()
        {
            if (!_boundsInit)
            {
                InitBounds();
                _boundsInit = true;
            }
        }

        private int _width;
        public int Width
        {
            get
            {
                CheckBounds();
                return _width;
            }
            protected set
            {
                _width = value;
            }
        }

        private int _height;
        public int Height
        {
            get
            {
                CheckBounds();
                return _height;
            }
            protected set
            {
                _height = value;
            }
        }

        private static object _fakeLock = new object();
        private static BitmapSource _fakeBitmap;
        /// <summary>
        /// Draws white centred text on a 512×256 bitmap. It is read back as 4-bit indexed data and
        /// wrapped as a frozen Gray4 bitmap.
        /// </summary>
        private static BitmapSource CreateErrorImage(String text)
        {
            Bitmap bmp = new Bitmap(512, 256);
            Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            using (Graphics gfx = Graphics.FromImage(bmp))
            {
                gfx.SmoothingMode = SmoothingMode.AntiAlias;
                gfx.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gfx.PixelOffsetMode = PixelOffsetMode.HighQuality;
                gfx.DrawString(text, new System.Drawing.Font("Arial", 30), System.Drawing.Brushes.White, new RectangleF(0, 0, rect.Width, rect.Height),
                    new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                gfx.Flush();
            }
            BitmapData data = bmp.LockBits(rect, ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format4bppIndexed);
            BitmapSource source = BitmapSource.Create(rect.Width, rect.Height, 96, 96, PixelFormats.Gray4, null, data.Scan0, data.Height * data.Stride, data.Stride);
            bmp.UnlockBits(data);
            source.Freeze();
            return source;
        }

        /// <summary>
        /// Created once under a lock and shared by every source. Because it is frozen, all threads
        /// can use the same instance.
        /// </summary>
        public static BitmapSource FakeBitmap
        {
            get
            {
                lock (_fakeLock)
                {
                    if (_fakeBitmap == null)
                    {
                        _fakeBitmap = CreateErrorImage("NO IMAGE AVAILABLE");
                    }
                    return _fakeBitmap;
                }
            }
        }

        private object _imageLock = new object();
        /// <summary>
        /// First access creates the image synchronously through CheckImage.
        /// </summary>
        public BitmapSource Image
        {
            get
            {
                CheckImage();
                return _image;
            }
        }

        public bool IsImageCreated
        {
            get
            {
                return _image != null;
            }
        }

        /// <summary>
        /// The lock ensures only one thread calls CreateImage per instance. Bounds are then taken
        /// from the image's size in device-independent units and marked initialised.
        /// </summary>
        public void CheckImage()
        {
            lock (_imageLock)
            {
                if (_image == null)
                {
                    CreateImage();//this is a synchronous call
                    Width = (int)_image.Width;
                    Height = (int)_image.Height;
                    _boundsInit = true;
                }
            }
        }

        protected virtual void InitBounds()
        {
            CheckImage();
        }

        /// <summary>
        /// Decodes the whole file at once. OnLoad caching lets the stream close right after
        /// EndInit. Any failure is logged and gives the placeholder, so _image is set on every
        /// path.
        /// </summary>
        protected virtual unsafe void CreateImage()
        {
            IntPtr pData = IntPtr.Zero;
            try
            {
                BitmapImage source = new BitmapImage();
                if (Decrypt)
                {
                    int nSize = 0;
                    pData = GetFileData(FileName, Decrypt, false, out nSize);
                    using (Stream s = new UnmanagedMemoryStream((byte*)pData, nSize))
                    {
                        source.BeginInit();
                        source.CacheOption = BitmapCacheOption.OnLoad;
                        source.StreamSource = s;
                        source.EndInit();
                    }
                }
                else
                {
                    using (Stream s = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        source.BeginInit();
                        source.CacheOption = BitmapCacheOption.OnLoad;
                        source.StreamSource = s;
                        source.EndInit();
                    }
                }
                _image = source;
                _image.Freeze();
            }
            catch (Exception e)
            {
                AppManager.LogError(FileName, e);
                _image = FakeBitmap;
            }
            // The decrypted buffer is freed only after decoding, since the stream reads directly
            // from it.
            if (pData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pData);
            }
        }

        /// <summary>
        /// Only drops the bitmap reference. The finalizer uses the same path, so subclasses must
        /// expect disposing to be false there.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_image != null)
            {
                _image = null;
            }
        }

        /// <summary>
        /// This code added to correctly implement the disposable pattern.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }

        ~ViewerImageSource()
        {
            Dispose(false);
        }
    }

    /// <summary>
    /// Owns one PDF document loaded from an unmanaged buffer. The buffer and document are created
    /// on the first page or count request and released together in Free.
    /// </summary>
    public class PDFData : IDisposable
    {
        private const int FPDF_ERR_SUCCESS = 0;
        private const int FPDF_ERR_UNKNOWN = 1;
        private const int FPDF_ERR_FILE = 2;
        private const int FPDF_ERR_FORMAT = 3;
        private const int FPDF_ERR_PASSWORD = 4;
        private const int FPDF_ERR_SECURITY = 5;
        private const int FPDF_ERR_PAGE = 6;

        /// <summary>
        /// Static and shared by all instances, so every pdfium call in the process is serialised
        /// through it.
        /// </summary>
        public static object PdfLock = new object();
        private IntPtr _data;
        private PdfDocument _document;
        /// <summary>
        /// Set after a failed parse so later calls return at once instead of loading and logging
        /// again.
        /// </summary>
        private bool _contextError;
        protected String _filePath;
        protected bool _decrypt;
        /// <summary>
        /// Tells Free whether _data belongs to this object. InitData can be overridden to supply a
        /// different buffer.
        /// </summary>
        protected bool _freeData;
        public PDFData(String filePath, bool decrypt = false)
        {
            _decrypt = decrypt;
            _data = IntPtr.Zero;
            _freeData = true;
            _filePath = filePath;
        }

        protected virtual IntPtr InitData(out int size)
        {
            return ViewerImageSource.GetFileData(_filePath, _decrypt, false, out size);
        }


        private string GetPdfError()
        {
            switch (_document.GetLastError())
            {
                case FPDF_ERR_FILE: return "File not found or could not be opened.";
                case FPDF_ERR_FORMAT: return "File not in PDF format or corrupted.";
                case FPDF_ERR_PAGE: return "Page not found or content error.";
                case FPDF_ERR_PASSWORD: return "Password required or incorrect password.";
                case FPDF_ERR_SECURITY: return "Unsupported security scheme.";
                case FPDF_ERR_SUCCESS: return "No error.";
                case FPDF_ERR_UNKNOWN: return "Unknown error.";
                default: return "Unknown error.";
            }
        }

        /// <summary>
        /// Loads the document lazily. A failure to read the file is only logged, and is tried again
        /// on the next call, while a failed parse sets _contextError and disposes the half-built
        /// document.
        /// </summary>
        private bool CheckContext()
        {
            if (_document != null)
                return true;

            bool success = false;
            if (!_contextError)
            {
                int nSize = 0;
                try
                {
                    _data = InitData(out nSize);
                }
                catch (Exception e)
                {
                    AppManager.LogError(null, e);
                }
                if (_data != IntPtr.Zero)
                {
                    lock (PdfLock)
                    {
                        _document = new PdfDocument();
                        // The buffer stays in _data and is released only in Free, after the
                        // document has been disposed.
                        success = _document.LoadMemory(_data, nSize);
                        if (!success)
                        {
                            AppManager.LogError($"Can't open PDF {_filePath}: {GetPdfError()}");
                            _contextError = true;
                            _document.Dispose();
                            _document = null;
                        }
                    }
                }
            }
            return success;
        }

        public int GetPageCount()
        {
            if (!CheckContext()) return 0;
            int ret;
            lock (PdfLock)
            {
                ret = _document.GetPageCount();
            }
            return ret;
        }

        /// <summary>
        /// Returns a page scaled so its shorter side equals ViewerPdfSource.MaxSize. With
        /// boundOnly, only the size is computed. If the document cannot be opened, the placeholder
        /// and its size are returned, and on a render error it returns null.
        /// </summary>
        public BitmapSource GetPage(int pageNum, bool boundOnly, out int width, out int height)
        {
            BitmapSource bmp = null;
            if (!CheckContext())
            {
                width = ViewerImageSource.FakeBitmap.PixelWidth;
                height = ViewerImageSource.FakeBitmap.PixelHeight;
                return ViewerImageSource.FakeBitmap;
            }
            width = 0;
            height = 0;
            try
            {
                lock (PdfLock)
                {
                    using(PdfPage page = _document.LoadPage(pageNum))
                    {
                        if (page == null)
                            throw new Exception($"LoadPage {pageNum}:{GetPdfError()}");
                        width = (int)page.GetWidth();
                        height = (int)page.GetHeight();

                        // For a 612×792 page and a MaxSize of 1920, fK is about 3.14, so the
                        // result is 1920×2484 after truncation. Init must have set MaxSize before
                        // this runs.
                        float fK = ViewerPdfSource.MaxSize / (float)Math.Min(width, height);
                        width = (int)(fK * width);
                        height = (int)(fK * height);
                        if (!boundOnly)
                        {
                            // Inverted pages get a light grey frame (200) and normal pages a black
                            // one.
                            bool invert = AppManager.Instance.ToolbarViewModel.InvertDocumentImages;
                            bmp = ViewerPdfUtils.GetPage(page, width, height, invert, invert ? (byte)200 : (byte)0);
                            bmp.Freeze();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // Width and height may still hold the values computed before the failure.
                bmp = null;
                AppManager.LogError(_filePath, e);
            }
            return bmp;
        }

        /// <summary>
        /// Disposes the document under the shared lock, then frees the buffer if this object owns
        /// it. It can be called more than once.
        /// </summary>
        public virtual void Free()
        {
            if (_document != null)
            {
                lock (PdfLock)
                {
                    _document.Dispose();
                }
                _document = null;
            }
            if (_freeData && _data != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_data);
                _data = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            Free();
        }
    }

    /// <summary>
    /// One page of a PDFData shown as an image source. Measuring and rendering both go through
    /// PDFData.GetPage.
    /// </summary>
    public class ViewerPdfSource : ViewerImageSource
    {
        public static int DpiX;
        public static int DpiY;
        /// <summary>
        /// Target length of a rendered page's shorter side, set by Init. It is 0 until Init runs.
        /// </summary>
        public static int MaxSize;
        private static bool _wasInit = false;
        private PDFData _data;
        private int _page;
        public ViewerPdfSource(PDFData data, int page, String fileName) : base(fileName, false)
        {
            _data = data;
            _page = page;
        }

        /// <summary>
        /// Runs once: it takes the longer side of the largest screen working area as MaxSize,
        /// initialises pdfium, and reads the screen DPI from the desktop device context.
        /// </summary>
        public static void Init()
        {
            if (!_wasInit)
            {
                MaxSize = Screen.AllScreens.Max(t =>
                {
                    Rectangle r = t.WorkingArea;
                    return (r.Width > r.Height) ? r.Width : r.Height;
                });
                PdfLib.InitLibrary();
                _wasInit = true;
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    IntPtr dc = g.GetHdc();
                    DpiX = Win32.GetDeviceCaps(dc, Win32.LOGPIXELSX);
                    DpiY = Win32.GetDeviceCaps(dc, Win32.LOGPIXELSY);
                    g.ReleaseHdc(dc);
                }
            }
        }
        /// <summary>
        /// Renders the page at full size, with the placeholder when rendering returns null, and
        /// sets bounds from the result.
        /// </summary>
        protected override void CreateImage()
        {
            int width, height;
            _image = _data.GetPage(_page, false, out width, out height);
            if (_image == null)
            {
                _image = FakeBitmap;
            }
            Width = (int)_image.Width;
            Height = (int)_image.Height;
        }

        /// <summary>
        /// Measures the page without rendering, so layout can size it before the bitmap exists.
        /// </summary>
        protected override void InitBounds()
        {
            if (_image == null && !_boundsInit)
            {
                int width, height;
                _data.GetPage(_page, true, out width, out height);
                Width = width;
                Height = height;
                _boundsInit = true;
            }
        }

        /// <summary>
        /// Also disposes the PDFData passed to the constructor, which frees its document and
        /// buffer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (_data != null)
            {
                _data.Dispose();
                _data = null;
            }
        }
    }

    public static class ViewerPdfUtils
    {
        // annotations and reversed (RGB) byte order
        private const int RenderFlags = 0x01 | 0x10;

        /// <summary>
        /// Renders a page into a three-byte-per-pixel buffer. It draws a one-pixel frame with the
        /// border value and inverts inner pixels when asked, then wraps the result as Rgb24.
        /// </summary>
        public unsafe static BitmapSource GetPage(PdfPage page, int width, int height, bool invert, byte border)
        {
            // The same stride is used for the pdfium bitmap, the row walk and BitmapSource.Create,
            // so all three agree on the row layout.
            int stride = MemoryImageData.GetStride(width, true);
            using (PdfBitmap b = new PdfBitmap(width, height, IntPtr.Zero, stride))
            {
                IntPtr ptr = b.Render(page, 0, 0, width, height, RenderFlags);
                byte* ptrt = (byte*)ptr;
                for (int y = 0; y < height; y++)
                {
                    byte* ptrt2 = ptrt;
                    for (int x = 0; x < width; x++)
                    {
                        // Edge pixels are overwritten on every side, so the frame hides page
                        // content along the outer rows and columns.
                        if (x == 0 || x == width - 1 || y == 0 || y == height - 1)
                        {
                            *ptrt2 = border;
                            ptrt2[1] = border;
                            ptrt2[2] = border;
                        }
                        else if (invert)
                        {
                            *ptrt2 = (byte)(255 - *ptrt2);
                            ptrt2[1] = (byte)(255 - ptrt2[1]);
                            ptrt2[2] = (byte)(255 - ptrt2[2]);
                        }
                        ptrt2 += 3;
                    }
                    ptrt += stride;
                }
                // The bitmap is created before the using block disposes the pdfium bitmap that
                // owns the pixel memory.
                BitmapSource bmp = BitmapSource.Create(width, height, 96, 96, PixelFormats.Rgb24, null, ptr, height * stride, stride);
                return bmp;
            }
        }
    }
}
