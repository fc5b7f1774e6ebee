/*
 * Turns DICOM pixel data into WPF bitmaps for the viewer, leaving decoding to subclasses through
 * GetCurrentImageData, PixelData and the pixel range members. GetFrame caches one frozen frame and
 * rebuilds it when the index changes or a temporary window level is pending. SetWindowLevel and
 * ResetWindowLevel only stage that TempWindowLevel, and ProcessWLPixels applies a centre and width
 * to 8-bit pixels through a 256-entry lookup table. GetCalibration picks a pixel spacing for
 * measurements. GetFusionImage blends another series onto this image through patient coordinates
 * and a colour table.
 */
using DCMTK.NET;
using DraneRia.Layout;
using DraneRia.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading.Tasks;
using DraneRia.DataAccess;

namespace DraneRia.Images
{
    public abstract class ViewerDicomSource : ViewerDatasetSource
    {
        /// <summary>
        /// Index of the frame currently held in _image. GetFrame compares against it to decide
        /// whether the cached bitmap can be returned.
        /// </summary>
        protected int DicomImageIndex;

        /// <summary>
        /// Starts with no current window level and an empty graph tool list, so GraphExists is
        /// false until tools are added.
        /// </summary>
        protected ViewerDicomSource(ViewerDicomFile file) : base(file)
        {
            CurrentWindowLevel = null;
            GraphToolNeedSave = false;
            GraphTools = new List<GraphTool>();
        }

        public virtual bool GraphExists
        {
            get
            {
                return GraphTools.Any();
            }
        }

        public virtual SUVInfo SUVInfo
        {
            get
            {
                return _file.SUVInfo;
            }
        }

        public DicomCalibration Calibration { get; set; }

        public virtual DicomRegionList RegionList
        {
            get
            {
                return _file.RegionList;
            }
        }

        public virtual Dicom3DInfo Dicom3DInfo
        {
            get
            {
                return File.Dicom3DInfo;
            }
        }

        public List<GraphTool> GraphTools { get; private set; }

        public bool GraphToolNeedSave { get; set; }

        public DicomSeries ParentSeries { get; internal set; }

        public DicomRegion GetDopplerRegion(int x, int y)
        {
            // Only ViewerDicomImage instances with a region list are searched. The rectangle test
            // is half-open, so a region at X=10, Width=5 covers x 10 to 14, and the first
            // continuous-wave or pulsed-wave spectral Doppler region containing the point wins.
            return this is ViewerDicomImage && RegionList != null ?
                RegionList.FirstOrDefault(t => t.Rect.X <= x && x < t.Rect.X + t.Rect.Width && t.Rect.Y <= y && y < t.Rect.Y + t.Rect.Height &&
                    (t.DataType == RegionDataType.CWSpectralDoppler || t.DataType == RegionDataType.PWSpectralDoppler))
                : null;
        }

        /// <summary>
        /// Spacing is chosen in order: a user calibration, then a measurable ultrasound region
        /// under the point, then the bitmap's pixel-to-device-independent-unit ratio with unit
        /// "px".
        /// </summary>
        public CalibrationParams GetCalibration(Point point)
        {
            if (Calibration != null)
            {
                // Both axes use the same PixelRatio. An empty unit gives " " + "" + " (clbr)",
                // while "mm" gives "mm (clbr)".
                return new CalibrationParams()
                {
                    PixelSpacingX = Calibration.PixelRatio,
                    PixelSpacingY = Calibration.PixelRatio,
                    Unit = (String.IsNullOrEmpty(Calibration.Unit) ? " " : "") + Calibration.Unit + " (clbr)"
                };
            }
            if (RegionList != null)
            {
                DicomRegion region = RegionList.GetPointRegion(point.X, point.Y);
                if (region != null && region.CanMeasure)
                {
                    return new CalibrationParams()
                    {
                        PixelSpacingX = region.DeltaX,
                        PixelSpacingY = region.DeltaY,
                        Unit = region.Measurement
                    };
                }
            }
            // Reading Image may decode the frame. For a 96 DPI bitmap, PixelWidth / Width is 1, so
            // the fallback spacing is one pixel per unit.
            BitmapSource image = Image;
            return new CalibrationParams()
            {
                PixelSpacingX = image.PixelWidth / image.Width,
                PixelSpacingY = image.PixelHeight / image.Height,
                Unit = "px"
            };
        }

        /// <summary>
        /// Returns one frame as a frozen bitmap. The cache is bypassed whenever TempWindowLevel is
        /// set, because the staged window level must be applied by a fresh GetCurrentImageData
        /// call.
        /// </summary>
        public BitmapSource GetFrame(int index)
        {
            if (DicomImageIndex == index && _image != null && TempWindowLevel == null)
            {
                return _image;
            }
            using (MemoryImageData data = GetCurrentImageData(index))
            {
                // Freezing makes the bitmap read-only and usable from threads other than the one
                // that created it. DicomImageIndex is updated only on success.
                if (data != null)
                {
                    _image = CreateBitmapSource(data);
                    _image.Freeze();
                    DicomImageIndex = index;
                }
                else
                {
                    // With no data, the shared placeholder is returned and DicomImageIndex keeps
                    // its old value, so the next call for this index tries to decode again.
                    _image = FakeBitmap;
                }
                return _image;
            }
        }

        /// <summary>
        /// Decodes frame 0 as the default image. Any exception is logged with the file name and
        /// replaced by the placeholder, so Image never stays null.
        /// </summary>
        protected override void CreateImage()
        {
            try
            {
                _image = GetFrame(0);
            }
            catch (Exception e)
            {
                AppManager.LogError(FileName, e);
                _image = FakeBitmap;
            }
        }

        public WindowLevelInfo DefaultWindowLevel { get; internal set; }
        public WindowLevelInfo CurrentWindowLevel { get; internal set; }
        public WindowLevelTemp TempWindowLevel { get; internal set; }

        public float PixelRange
        {
            get
            {
                return PixelMax - PixelMin;
            }
        }

        /// <summary>
        /// Applies an emulated window centre and width to 8-bit pixels in place, then, if given,
        /// passes each result through exProcess. Without emulation, only exProcess is applied, and
        /// with neither nothing is touched. Colour data is treated as three bytes per pixel.
        /// </summary>
        public unsafe static void ProcessWLPixels(MemoryImageData data, bool emulateWL, float wc, float ww, Func<byte, byte> exProcess = null)
        {
            if (emulateWL)
            {
                // q and t bound the linear ramp. For wc=128 and ww=101, q=77.5 and t=177: values
                // up to 77 map to 0, values above 177 map to 255, and 127 maps to
                // round((−0.005+0.5)·255)=126.
                double q = (wc - 0.5) - (ww - 1) / 2;
                double t = (int)(wc - 0.5 + (ww - 1) / 2);
                byte[] lut = new byte[256];
                fixed (byte* pLut = lut)
                {
                    for (int i = 0; i < 256; i++) //pixel range for Dicom image bytes
                    {
                        pLut[i] = (byte)(i <= q ? 0 :
                                i > t ? 255 :
                                Math.Round((((i - (wc - 0.5)) / (ww - 1) + 0.5) * 255) + 0));
                    }
                }
                byte* destPixels = (byte*)data.Pixels;
                // The row stride comes from the buffer size, so any padding at the end of a row is
                // skipped by limiting x to the visible width.
                int destStride = data.Size / data.Height;
                int width = data.Width * (data.IsColor ? 3 : 1);
                // Rows are processed in parallel. Each row writes only its own bytes, and the
                // lookup table is only read.
                Parallel.For(0, data.Height, (y) =>
                {
                    for (int x = 0; x < width; x++)
                    {
                        int index = y * destStride + x;
                        destPixels[index] = exProcess != null ? exProcess(lut[destPixels[index]]) : lut[destPixels[index]];
                    }
                });
            }
            else if (exProcess != null)
            {
                byte* destPixels = (byte*)data.Pixels;
                int destStride = data.Size / data.Height;
                int width = data.Width * (data.IsColor ? 3 : 1);
                Parallel.For(0, data.Height, (y) =>
                {
                    for (int x = 0; x < width; x++)
                    {
                        int index = y * destStride + x;
                        destPixels[index] = exProcess(destPixels[index]);
                    }
                });
            }
        }

        /// <summary>
        /// Clears any staged level, and stages the default again only when the current level
        /// differs from it. When they already match, GetFrame can use its cache again.
        /// </summary>
        public void ResetWindowLevel()
        {
            TempWindowLevel = null;
            if (CurrentWindowLevel != null && DefaultWindowLevel != null && (CurrentWindowLevel.Center != DefaultWindowLevel.Center
                || CurrentWindowLevel.Width != DefaultWindowLevel.Width))
            {
                TempWindowLevel = new WindowLevelTemp()
                {
                    Center = DefaultWindowLevel.Center,
                    Width = DefaultWindowLevel.Width,
                    IsShift = false
                };
            }
        }

        /// <summary>
        /// Stages a window level for the next GetFrame. With append, the values are deltas added to
        /// the staged level; otherwise they replace it. Returns false when nothing would change:
        /// zero deltas, or an absolute value equal to the current one (in clamped mode only the
        /// width is compared).
        /// </summary>
        public bool SetWindowLevel(float center, float width, bool append)
        {
            if ((center == 0 && width == 0 && append) ||
                (!append && CurrentWindowLevel != null && (Info.IsClampedMode || CurrentWindowLevel.Center == center) && CurrentWindowLevel.Width == width))
            {
                return false;
            }
            // The first change starts from the current level, so deltas apply to what is on
            // screen. For example, current 40/400 with append (10, −20) stages 50/380.
            if (TempWindowLevel == null)
            {
                TempWindowLevel = new WindowLevelTemp();
                if (CurrentWindowLevel != null)
                {
                    TempWindowLevel.Center = CurrentWindowLevel.Center;
                    TempWindowLevel.Width = CurrentWindowLevel.Width;
                    TempWindowLevel.IsShift = false;
                }
            }

            TempWindowLevel.Center = (append ? TempWindowLevel.Center : 0) + center;
            TempWindowLevel.Width = (append ? TempWindowLevel.Width : 0) + width;
            // IsShift marks relative changes made while no current level exists.
            TempWindowLevel.IsShift = CurrentWindowLevel == null && append;
            return true;
        }

        /// <summary>
        /// Wraps the decoded buffer at 96 DPI, as Bgr24 for colour and Gray8 for monochrome, with
        /// the stride derived from size / height as elsewhere in this class.
        /// </summary>
        protected BitmapSource CreateBitmapSource(MemoryImageData data)
        {
            int stride = data.Size / data.Height;
            BitmapSource source = BitmapSource.Create(data.Width, data.Height, 96, 96, data.IsColor ? PixelFormats.Bgr24 : PixelFormats.Gray8,
                null, data.Pixels, data.Height * stride, stride);
            return source;
        }

        /// <summary>
        /// Returns one bilinear term. A zero weight returns 0 without reading, and coordinates
        /// outside the image use the minimum pixel value instead, so edges fade to the background
        /// value.
        /// </summary>
        private unsafe float GetPixelVal(short* pixels, int x, int y, int sizeX, int sizeY, float k, float min)
        {
            if (k <= 0)
                return 0;
            return x < 0 || x >= sizeX || y < 0 || y >= sizeY ?
                min * k : pixels[sizeX * y + x] * k;
        }

        /// <summary>
        /// Builds a Bgr24 image whose grey base comes from frame 0 of this source and whose colour
        /// comes from fusionImage. Each pixel is mapped through patient space, sampled bilinearly,
        /// rescaled, mapped to a byte, looked up in the fusion table and blended by weight percent.
        /// </summary>
        public unsafe BitmapSource GetFusionImage(FusionLut fusion, byte weight, ViewerDicomSource fusionImage, short maxPixelPercent)
        {
            using (MemoryImageData data = GetCurrentImageData(0))
            {
                byte* srcPixels = (byte*)data.Pixels;
                int srcStride = data.Size / data.Height;
                uint[] fusionLut = FusionItem.FusionTables[fusion];

                // The output gets its own stride from GetStride for the Width × 3 bytes written
                // per row. The source stride stays size / height.
                int destStride = MemoryImageData.GetStride(data.Width, true);
                IntPtr pData = Marshal.AllocHGlobal(destStride * Height);

                // maxPixelPercent is in hundredths of a percent, so 5000 means 50 %. With
                // AbsMaximum 2000, maxValue is 1000.
                float maxValue = (float)fusionImage.PixelData.LevelInfo.AbsMaximum * maxPixelPercent / 10000;
                float div2 = maxValue / 2;
                const byte high = 0xff;
                const byte low = 0x00;
                int delta = high - low;
                // For maxValue 1000: div2 is 500, gradient is 0.255 and offset is about 0.13, so a
                // value of 400 maps to byte 102. The borders are −0.5 and 999.5, and values beyond
                // them clamp to 0 and 255. A zero maximum zeroes the ramp.
                double offset = maxValue == 0 ? 0 : (high - (((div2 - 0.5) / (maxValue) + 0.5) * delta));
                double gradient = maxValue == 0 ? 0 : delta / maxValue;
                float leftBorder = (float)(div2 - 0.5 - maxValue / 2);
                float rightBorder = (float)(div2 - 0.5 + maxValue / 2);
                DicomPixelData fImageData = fusionImage.PixelData;
                float min = (float)fusionImage.PixelData.LevelInfo.AbsMinimum;
                bool rescaling = fusionImage.PixelData.LevelInfo.Rescaling;
                float slope = (float)fusionImage.PixelData.LevelInfo.RescaleSlope;
                float intercept = (float)fusionImage.PixelData.LevelInfo.RescaleIntercept;
                int w = Width;
                short* msk = (short*)fImageData.Pixels;
                byte* src = (byte*)data.Pixels;
                byte* pxl = (byte*)pData;
                float w0 = weight / 100.0f;
                float w1 = 1 - w0;
                int fw = fusionImage.Width;
                int fh = fusionImage.Height;
                Parallel.For(0, data.Height, (y) =>
                {
                    for (int x = 0; x < w; x++)
                    {
                        // Converts this image's pixel to patient coordinates, then into the fusion
                        // image's fractional pixel coordinates, so the two series need not share
                        // size or orientation.
                        Point f = fusionImage.Dicom3DInfo.PatientToImage(Dicom3DInfo.ImageToPatient(x, y));

                        int byte_p = y * srcStride + x;
                        int xi = (int)Math.Floor(f.X);
                        float xf = (float)f.X - xi;
                        int yi = (int)Math.Floor(f.Y);
                        float yf = (float)f.Y - yi;
                        // The four weights sum to 1. For f = (10.25, 4.5), pixel (10, 4) gets
                        // 0.375, (10, 5) gets 0.375, (11, 4) gets 0.125 and (11, 5) gets 0.125.
                        float fullVal = GetPixelVal(msk, xi, yi, fw, fh, (1 - xf) * (1 - yf), min) + GetPixelVal(msk, xi, yi + 1, fw, fh, (1 - xf) * yf, min) +
                            GetPixelVal(msk, xi + 1, yi, fw, fh, xf * (1 - yf), min) + GetPixelVal(msk, xi + 1, yi + 1, fw, fh, xf * yf, min);
                        float fVal = rescaling ? fullVal * slope + intercept : fullVal;
                        // Low and high are the table's first and last indices. Values between the
                        // borders use the linear ramp, cast to byte.
                        uint color = fusionLut[fVal <= leftBorder ? low : fVal > rightBorder ? high : (byte)(offset + fVal * gradient)];
                        // The same grey source byte is blended into every channel. The table
                        // entry's low byte goes to blue, since Bgr24 stores blue first. A weight
                        // of 30 gives 70 % base and 30 % colour.
                        pxl[y * destStride + 3 * x + 0] = (byte)(src[byte_p] * w1 + (color & 0xff) * w0);
                        pxl[y * destStride + 3 * x + 1] = (byte)(src[byte_p] * w1 + ((color >> 8) & 0xff) * w0);
                        pxl[y * destStride + 3 * x + 2] = (byte)(src[byte_p] * w1 + ((color >> 16) & 0xff) * w0);
                    }
                });

                BitmapSource bitmap = BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Bgr24, null, pData, destStride * Height, destStride);
                Marshal.FreeHGlobal(pData);
                return bitmap;
            }
        }

        /// <summary>
        /// Takes the size from the DICOM rows and columns, so layout can measure the image without
        /// decoding pixels.
        /// </summary>
        protected override void InitBounds()
        {
            Width = Info.Columns;
            Height = Info.Rows;
            _boundsInit = true;
        }

        /// <summary>
        /// Returns the decoded, display-ready data for one frame, or null when none is available.
        /// </summary>
        public abstract MemoryImageData GetCurrentImageData(int frameIndex);

        public abstract DicomPixelData PixelData { get; }
        public abstract float PixelMin { get; }
        public abstract float PixelMax { get; }
    }
}
