/*
 * Prepares DICOM frames and encapsulated PDF pages for display in the viewer. ImageElement
 * describes one image and can load a crop rectangle from a small side file. PlayerFrame decodes
 * one frame through DCMTK into an unmanaged MemoryImageData buffer, applies window/level,
 * contrast, brightness and negative, and stretches the region, trimmed if set, into a cached GDI
 * memory device context. It redraws only when the size or display settings change. DatasetPDFData
 * hands a DICOM file's encapsulated PDF bytes to the PDF layer, and ViewerDatasetPdf renders one
 * page of it. ViewerDatasetSource is the base for sources backed by a ViewerDicomFile and disposes
 * that file when it is disposed.
 */
using DCMTK.NET;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.IO;
using DraneRia.Utils;
using DraneRia.Layout;
using System.Numerics;
using DraneRia.DataAccess;

namespace DraneRia.Images
{
    /// <summary>
    /// Holds a displayed image's identity and source. Only Viewed can change after construction.
    /// </summary>
    public class ImageElement
    {
        public ImageElement(long id, bool isDocument, DateTime createDate, FileType fileType, ViewerImageSource imageSource, string trimInfo = null)
        {
            Id = id;
            CreateDate = createDate;
            IsDocument = isDocument;
            FileType = fileType;
            ImageSource = imageSource;
            Trimming = false;

            // trimInfo is a file path. Trimming stays false unless that file exists and yields a
            // valid rectangle.
            if (!string.IsNullOrEmpty(trimInfo) && System.IO.File.Exists(trimInfo))
            {
                System.IO.FileStream stream = null;
                try
                {
                    stream = System.IO.File.Open(trimInfo, FileMode.Open, FileAccess.Read);

                    byte[] buffer = new byte[16];
                    // Four Int32 values (x, y, width, height) are read in the machine's byte
                    // order. If one Read call returns fewer than 16 bytes, no trim values are set.
                    if (stream.Read(buffer, 0, 16) == 16)
                    {
                        TrimX = BitConverter.ToInt32(buffer, 0);
                        TrimY = BitConverter.ToInt32(buffer, 4);
                        TrimWidth = BitConverter.ToInt32(buffer, 8);
                        TrimHeight = BitConverter.ToInt32(buffer, 12);
                        // The rectangle needs a non-negative origin and a positive size. For
                        // example, x=10, y=20, w=0, h=50 keeps Trimming false while TrimX and the
                        // others still hold the values read.
                        Trimming = TrimX >= 0 && TrimY >= 0 && TrimWidth > 0 && TrimHeight > 0;
                    }

                }
                catch (Exception ex)
                {
                    // Errors are logged, not rethrown, so the element is still built, without
                    // trimming.
                    AppManager.LogError("Trim file exception", ex);
                }

                // The stream is closed outside the try, so it is released both after success and
                // after a caught exception.
                if (stream != null)
                    stream.Dispose();
            }
        }

        public long Id { get; private set; }
        public bool IsDocument { get; private set; }
        public FileType FileType { get; private set; }
        public DateTime CreateDate { get; private set; }
        public ViewerImageSource ImageSource { get; private set; }
        public bool Viewed { get; set; }

        public bool Trimming { get; private set; }
        public int TrimX { get; private set; }
        public int TrimY { get; private set; }
        public int TrimWidth{ get; private set; }
        public int TrimHeight { get; private set; }
    }

    public class MemoryImageData : IDisposable
    {
        public MemoryImageData(int width, int height, bool isColor)
        {
            Width = width;
            Height = height;
            IsColor = isColor;

            // Size is in bytes: each row is padded to the DIB stride.
            Size = Height * GetStride(width, isColor);
            Pixels = System.Runtime.InteropServices.Marshal.AllocHGlobal(Size);
        }
        public IntPtr Pixels { get; private set; }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public bool IsColor { get; private set; }

        public int Size { get; private set; }

        /// <summary>
        /// Pads each row to a multiple of 4 bytes. Colour, width 10: 240 bits, plus 31 gives 271,
        /// masked to 256, shifted to 32 bytes against 30 raw. Gray, width 10: 80+31=111, masked to
        /// 96, giving 12 bytes.
        /// </summary>
        public static int GetStride(int width, bool isColor)
        {
            return (((width * (isColor ? 24 : 8)) + 31) & ~31) >> 3;
        }

        /// <summary>
        /// Frees the buffer at most once; later calls see Pixels as zero and do nothing.
        /// </summary>
        public void Dispose()
        {
            if (Pixels != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(Pixels);
                Pixels = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Keeps one rendered frame in a memory DC drawn from _parentDC, so repeated requests with the
    /// same settings return the cached DC.
    /// </summary>
    public class PlayerFrame : IDisposable
    {
        /// <summary>
        /// _bitmap keeps the bitmap the new DC held before ours was selected, so it can be put back
        /// before our bitmap is deleted.
        /// </summary>
        IntPtr _bitmap = IntPtr.Zero;
        IntPtr _imgDC = IntPtr.Zero;

        /// <summary>
        /// These fields record the settings of the last render and are compared on each GetImage
        /// call.
        /// </summary>
        int _width = 0;
        int _height = 0;
        bool _negative = false;
        int _contrast = 0;
        int _brightness = 0;
        float _windowCenter = 0;
        float _windowWidth = 0;
        IntPtr _parentDC;
        int _index;
        
        public PlayerFrame(IntPtr parentDC, int index)
        {
            _parentDC = parentDC;
            _index = index;
        }

        /// <summary>
        /// Returns the DC holding the frame drawn into a width by height area. If the frame cannot
        /// be decoded, the previously cached DC, or zero, is returned. If the DIB cannot be
        /// created, zero is returned.
        /// </summary>
        public IntPtr GetImage(DcmDataset dataset, Win32.BITMAPINFO_FLAT info, int width, int height, TileImage image, float windowWidth, float windowCenter, bool emulateWL)
        {
            if (dataset == null)
                return IntPtr.Zero;

            if (_imgDC == IntPtr.Zero || _width != width || _height != height || _negative != image.Negative || _contrast != image.Contrast || _brightness != image.Brightness || _windowWidth != windowWidth || _windowCenter != windowCenter)
            {
                // Decodes only frame _index (a count of 1), using partial access to pixel data.
                using (var dicomImage = new DicomImage(dataset, E_TransferSyntax.EXS_Unknown, _const.CIF_UsePartialAccessToPixelData, (UInt32)_index, 1))
                {
                    if (dicomImage.getStatus() == EI_Status.EIS_Normal)
                    {
                        // A non-monochrome image gets a 24-bit buffer; a monochrome one gets an
                        // 8-bit buffer.
                        using (var imageData = new MemoryImageData((int)dicomImage.getWidth(), (int)dicomImage.getHeight(), dicomImage.isMonochrome() == 0))
                        {
                            // With emulateWL set, DCMTK is given no window; the values and flag go
                            // to ProcessWLPixels instead.
                            if (!emulateWL)
                            {
                                dicomImage.setWindow(windowCenter, windowWidth);
                            }

                            if (dicomImage.createWindowsDIB(imageData.Pixels, (uint)imageData.Size, 0, imageData.IsColor ? 24 : 8, 0, 1) == 0)
                                return IntPtr.Zero;

                            info.bmiHeader_biWidth = imageData.Width;
                            // A negative height marks the DIB as top-down.
                            info.bmiHeader_biHeight = -imageData.Height;
                            info.bmiHeader_biBitCount = imageData.IsColor ? (short)24 : (short)8;

                            // Puts the DC's own bitmap back, deletes the one made earlier, and
                            // then deletes the old DC, before a new one is created.
                            if (_imgDC != IntPtr.Zero)
                            {
                                Win32.DeleteObject(Win32.SelectObject(_imgDC, _bitmap));
                                Win32.DeleteDC(_imgDC);
                            }

                            // The new bitmap matches the target size, not the image size.
                            _imgDC = Win32.CreateCompatibleDC(_parentDC);
                            if (_imgDC != IntPtr.Zero)
                            {
                                _bitmap = Win32.SelectObject(_imgDC, Win32.CreateCompatibleBitmap(_parentDC, width, height));

                                // The cached settings are updated only after a DC was created, so
                                // a failed creation is retried on the next call.
                                _width = width;
                                _height = height;
                                _negative = image.Negative;
                                _contrast = image.Contrast;
                                _brightness = image.Brightness;
                                _windowWidth = windowWidth;
                                _windowCenter = windowCenter;

                                // Standard contrast factor: contrast 0 gives 1, and contrast 128
                                // gives 259*383/(255*131), about 2.97.
                                double factor = (259d * (_contrast + 255d)) / (255d * (259d - _contrast));

                                // A pixel mapping is passed only when negative, brightness or
                                // contrast is active; otherwise null is passed.
                                ViewerDicomSource.ProcessWLPixels(imageData, emulateWL, _windowCenter, _windowWidth, _negative || _brightness != 0 || _contrast != 0 ? pixel =>
                                {
                                    // Example: factor 2, pixel 200 gives 2*72+128=272. With
                                    // brightness -10 that is 262, clamped to 255, and negative
                                    // makes it 0.
                                    int RGB = (int)(factor * (pixel - 128) + 128);
                                    RGB += _brightness;
                                    RGB = RGB < 0 ? 0 : (RGB > 255 ? 255 : RGB);
                                    return (byte)(_negative ? 255 - RGB : RGB);

                                } : (Func<byte, byte>)null);

                                // After halftone mode is chosen, the brush origin must be reset.
                                Win32.SetStretchBltMode(_imgDC, Win32.StretchBltMode.STRETCH_HALFTONE);
                                Win32.SetBrushOrgEx(_imgDC, 0, 0, IntPtr.Zero);

                                int x = 0;
                                int srcX = 0;
                                int srcY = 0;
                                int copyWidth = imageData.Width;
                                int copyHeight = imageData.Height;

                                if (image.Trimming)
                                {
                                    srcX = image.TrimX;
                                    // Converts TrimY, measured from the top, into an offset from
                                    // the bottom edge. Height 512, TrimY 100 and TrimHeight 200
                                    // give srcY 212.
                                    srcY = imageData.Height - image.TrimHeight - image.TrimY;
                                    copyWidth = image.TrimWidth;
                                    copyHeight = image.TrimHeight;
                                }

                                // Scale fits the whole copied region inside the target and keeps
                                // its aspect ratio. For 800x600 and 512x512 the scale is 1.171875,
                                // giving a 600x600 draw.
                                double scale = Math.Min((double)width / copyWidth, (double)height / copyHeight);
                                // None centres horizontally (x=100 in the example above) and Right
                                // aligns to the right edge. Any other value leaves x at 0.
                                // Vertical placement is always centred.
                                if (image.ImageAlign == TileImageAlign.None)
                                {
                                    x = (int)(width - (copyWidth * scale)) / 2;
                                }
                                else if (image.ImageAlign == TileImageAlign.Right)
                                {
                                    x = (int)(width - (copyWidth * scale));
                                }

                                Win32.StretchDIBits(_imgDC, x, (int)(height - (copyHeight * scale)) / 2, (int)(copyWidth * scale), (int)(copyHeight * scale), srcX, srcY, copyWidth, copyHeight, imageData.Pixels, ref info, 0, Win32.RasterOp.SRCCOPY);

                                
                            }

                        }
                    }
                }
            }

            return _imgDC;
        }

        /// <summary>
        /// Puts the original bitmap back and deletes ours, then deletes the DC. Later calls do
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (_imgDC != IntPtr.Zero)
            {
                if (_bitmap != IntPtr.Zero)
                {
                    Win32.DeleteObject(Win32.SelectObject(_imgDC, _bitmap));
                    _bitmap = IntPtr.Zero;
                }

                Win32.DeleteDC(_imgDC);
                _imgDC = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Supplies PDF bytes from a DICOM file's encapsulated data. The data is fetched through
    /// InitData, and Free releases it through the file rather than freeing the buffer.
    /// </summary>
    public class DatasetPDFData : PDFData
    {
        ViewerDicomFile _file;

        public DatasetPDFData(ViewerDicomFile file)
            : base(null, false)
        {
            _file = file;
            _freeData = false;
        }

        public ViewerDicomFile File
        {
            get
            {
                return _file;
            }
        }

        /// <summary>
        /// Returns a pointer into the encapsulated data, or zero and size 0 when there is none or
        /// it is empty.
        /// </summary>
        protected override IntPtr InitData(out int size)
        {
            IntPtr result = IntPtr.Zero;
            size = 0;

            EncapsulatedData data = EncapsulatedData.GetData(_file.GetDataset());
            if (data != null && data.Length > 0)
            {
                size = data.Length;
                result = data.Data;
            }

            return result;
        }

        public override void Free()
        {
            _file.FreeData();
        }
    }

    public class ViewerDatasetPdf : ViewerDatasetSource
    {
        private DatasetPDFData _data;
        private int _page;

        public ViewerDatasetPdf(DatasetPDFData data, int page)
            : base(data.File)
        {
            _data = data;
            _page = page;
        }
        protected override void CreateImage()
        {
            int width, height;

            // A failed page render falls back to FakeBitmap. The size is then taken from whichever
            // image is kept, not from the out values.
            _image = _data.GetPage(_page, false, out width, out height);
            if (_image == null)
                _image = ViewerImageSource.FakeBitmap;

            Width = (int)_image.Width;
            Height = (int)_image.Height;
        }

        /// <summary>
        /// Runs only before any image exists; the bounds come from the out values of GetPage.
        /// </summary>
        protected override void InitBounds()
        {
            if (_image == null)
            {
                int width, height;
                _image = _data.GetPage(_page, true, out width, out height);
                base.Width = width;
                base.Height = height;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The base is disposed first, which disposes the file; then the PDF data is disposed.
            base.Dispose(disposing);

            if (_data != null)
            {
                _data.Dispose();
                _data = null;
            }
        }
    }

    public abstract class ViewerDatasetSource : ViewerImageSource
    {
        protected ViewerDicomFile _file;
        /// <summary>
        /// Process-wide flag, so the decoders are registered once per process.
        /// </summary>
        static bool _wasInit = false;

        protected ViewerDatasetSource(ViewerDicomFile file)
            : base(file.FileName, file.Decrypt)
        {
            _file = file;
        }

        public static void Init()
        {
            if (!_wasInit)
            {
                Utility.DecodersRegister();
                _wasInit = true;
            }
        }

        /// <summary>
        /// Returns null when neither the captured tag list nor the file supplies the tag.
        /// </summary>
        public object GetTagValue(UInt32 tagKey)
        {
            object result;

            // A tag not captured when the file was opened (an overlay line added since) is read
            // from the file; a reformatted image (MPR, projection) has only its own list.
            if (Info.UsedTagList == null || !Info.UsedTagList.TryGetValue(tagKey, out result))
                result = Info == _file.Info ? _file.GetFileTag(tagKey) : null;

            return result;
        }

        /// <summary>
        /// Virtual so derived sources can supply their own info. GetTagValue compares it by
        /// reference with the file's info.
        /// </summary>
        public virtual DicomFileInfo Info
        {
            get
            {
                return _file.Info;
            }
        }

        public ViewerDicomFile File
        {
            get
            {
                return _file;
            }
        }

        /// <summary>
        /// The null check makes repeated disposal skip the file.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (_file != null)
            {
                _file.Dispose();
                _file = null;
            }
        }

    }
}
