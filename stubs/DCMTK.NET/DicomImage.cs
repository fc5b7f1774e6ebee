// Stand-in for DCMTK.NET (the .NET wrapper of the DICOM toolkit DCMTK): DicomImage, which renders
// uncompressed frames to 8-bit grey or 24-bit colour DIB rows. Monochrome: stored value -> modality
// (rescale or modality LUT) -> VOI (window, VOI LUT, or the whole range) -> 0..255, inverted for
// MONOCHROME1, as the toolkit does. Compressed pixel data give the status EIS_NotSupportedValue.
using System;
using System.Runtime.InteropServices;

namespace DCMTK.NET
{
    public class DicomImage : IDisposable
    {
        private readonly PixelSource _source;
        private readonly uint _firstFrame;
        private readonly uint _frameCount;
        private EI_Status _status;

        private bool _minMaxDone;
        private double _minValue, _maxValue;

        private bool _validWindow;
        private double _windowCenter, _windowWidth;
        private Lut _voiLut;

        private IntPtr _interData;

        /// <summary>An image of frames [fstart, fstart + fcount) of a dataset (or file format); fcount 0 means
        /// all frames from fstart.</summary>
        public DicomImage(DcmObject obj, E_TransferSyntax xfer, uint flags = 0, uint fstart = 0, uint fcount = 0)
        {
            DcmItem dataset = obj as DcmItem;
            var fileFormat = obj as DcmFileFormat;
            if (fileFormat != null)
                dataset = fileFormat.getDataset();
            // flags is never read in this stub. In the toolkit, flags select options such as
            // CIF_UsePartialAccessToPixelData, which loads only the frames asked for rather than
            // all the pixel data.
            _source = PixelSource.Create(dataset, xfer);
            _status = _source.Status;
            if (_status == EI_Status.EIS_Normal && fstart >= _source.Frames)
                _status = EI_Status.EIS_InvalidValue;
            if (_status == EI_Status.EIS_Normal && _source.Data.Length < (fstart + 1) * _source.FrameSize
                && _source.Data.Length <= fstart * _source.FrameSize)
                _status = EI_Status.EIS_InvalidValue;
            _firstFrame = fstart;
            uint left = _status == EI_Status.EIS_Normal ? (uint)_source.Frames - fstart : 0;
            _frameCount = fcount == 0 || fcount > left ? left : fcount;
        }

        public EI_Status getStatus() { return _status; }

        public uint getWidth() { return _status == EI_Status.EIS_Normal ? (uint)_source.Columns : 0u; }

        public uint getHeight() { return _status == EI_Status.EIS_Normal ? (uint)_source.Rows : 0u; }

        public int isMonochrome() { return _status == EI_Status.EIS_Normal && _source.IsMonochrome ? 1 : 0; }

        private bool IsMono { get { return _status == EI_Status.EIS_Normal && _source.IsMonochrome; } }

        private void DetermineMinMax()
        {
            if (_minMaxDone)
                return;
            double min = double.MaxValue, max = double.MinValue;
            for (uint f = 0; f < _frameCount; f++)
            {
                int[] values = _source.DecodeMono((int)(_firstFrame + f));
                int smin = int.MaxValue, smax = int.MinValue;
                foreach (int v in values)
                {
                    if (v < smin) smin = v;
                    if (v > smax) smax = v;
                }
                if (_source.ModalityLut != null)
                {
                    foreach (int v in values)
                    {
                        double m = _source.Modality(v);
                        if (m < min) min = m;
                        if (m > max) max = m;
                    }
                }
                else
                {
                    double a = _source.Modality(smin), b = _source.Modality(smax);
                    min = Math.Min(min, Math.Min(a, b));
                    max = Math.Max(max, Math.Max(a, b));
                }
            }
            if (min > max)
                min = max = 0;
            _minValue = min;
            _maxValue = max;
            _minMaxDone = true;
        }

        /// <summary>Smallest and largest modality value: mode 0 of the pixels present, mode 1 the possible range.
        /// Returns 1, or 0 for colour images.</summary>
        public int getMinMaxValues(ref double min, ref double max, int mode = 0)
        {
            if (!IsMono)
                return 0;
            if (mode == 1)
            {
                _source.AbsoluteRange(out min, out max);
                return 1;
            }
            DetermineMinMax();
            min = _minValue;
            max = _maxValue;
            return 1;
        }

        /// <summary>Window over the pixels present: center (min + max + 1) / 2, width max - min + 1.</summary>
        public int setMinMaxWindow(int idx = 0)
        {
            if (!IsMono)
                return 0;
            DetermineMinMax();
            // idx is ignored here. In the toolkit, a nonzero idx leaves out the extreme values and
            // builds the window from the second smallest and second largest pixel values.
            return setWindow((_minValue + _maxValue + 1) / 2, _maxValue - _minValue + 1);
        }

        public int setWindow(double center, double width)
        {
            if (!IsMono || width < 1)
                return 0;
            _windowCenter = center;
            _windowWidth = width;
            _validWindow = true;
            _voiLut = null;
            return 1;
        }

        /// <summary>Window number window of the dataset (0028,1050/1051).</summary>
        public int setWindow(uint window)
        {
            if (!IsMono || window >= getWindowCount())
                return 0;
            double center = 0, width = 0;
            var ds = _source.Dataset;
            if (ds.findAndGetFloat64(new DcmTagKey(0x00281050), ref center, window).bad()
                || ds.findAndGetFloat64(new DcmTagKey(0x00281051), ref width, window).bad())
                return 0;
            return setWindow(center, width);
        }

        /// <summary>Returns 1 with the current window, 0 when none is set.</summary>
        public int getWindow(ref double center, ref double width)
        {
            if (!IsMono || !_validWindow)
                return 0;
            center = _windowCenter;
            width = _windowWidth;
            return 1;
        }

        public uint getWindowCount()
        {
            if (!IsMono || _source.Dataset == null)
                return 0;
            DcmElement c = null, w = null;
            if (_source.Dataset.findAndGetElement(new DcmTagKey(0x00281050), ref c).bad()
                || _source.Dataset.findAndGetElement(new DcmTagKey(0x00281051), ref w).bad())
                return 0;
            return Math.Min(c.getVM(), w.getVM());
        }

        public uint getVoiLutCount()
        {
            if (!IsMono || _source.Dataset == null)
                return 0;
            DcmSequenceOfItems seq = null;
            return _source.Dataset.findAndGetSequence(new DcmTagKey(0x00283010), ref seq).good() ? seq.card() : 0u;
        }

        /// <summary>VOI LUT number table of the dataset (0028,3010).</summary>
        public int setVoiLut(uint table, EL_BitsPerTableEntry descripMode = EL_BitsPerTableEntry.ELM_UseValue)
        {
            if (!IsMono || table >= getVoiLutCount())
                return 0;
            DcmItem item = null;
            if (_source.Dataset.findAndGetSequenceItem(new DcmTagKey(0x00283010), ref item, (int)table).bad())
                return 0;
            var lut = Lut.FromItem(item, descripMode);
            if (lut == null)
                return 0;
            _voiLut = lut;
            _validWindow = false;
            return 1;
        }

        /// <summary>Maps one modality value to 0..255 (before the MONOCHROME1 inversion).</summary>
        private double Voi(double value, double absMin, double absMax)
        {
            if (_voiLut != null)
                return _voiLut.Map(value) * 255.0 / _voiLut.MaxOut;
            if (_validWindow)
            {
                double width1 = _windowWidth - 1;
                double left = _windowCenter - 0.5 - width1 / 2;
                double right = _windowCenter - 0.5 + width1 / 2;
                if (value <= left)
                    return 0;
                if (value > right)
                    return 255;
                return width1 == 0 ? 255 : ((value - (_windowCenter - 0.5)) / width1 + 0.5) * 255;
            }
            // No VOI transformation: the whole possible range maps onto the output.
            if (absMax <= absMin)
                return 0;
            return (value - absMin) * 255 / (absMax - absMin);
        }

        /// <summary>One frame as grey bytes (monochrome) or RGB bytes (colour).</summary>
        private byte[] RenderFrame(uint frame, out bool color)
        {
            int abs = (int)(_firstFrame + frame);
            color = !_source.IsMonochrome;
            if (color)
                return _source.DecodeColor(abs);
            int[] values = _source.DecodeMono(abs);
            var grey = new byte[values.Length];
            double absMin, absMax;
            _source.AbsoluteRange(out absMin, out absMax);
            bool invert = _source.Photometric == "MONOCHROME1";
            double smin, smax;
            _source.StoredRange(out smin, out smax);
            if (smax - smin < 65536)
            {
                // A table over every possible stored value.
                int offset = (int)smin;
                var table = new byte[(int)(smax - smin) + 1];
                for (int i = 0; i < table.Length; i++)
                {
                    byte v = PixelSource.Clamp(Voi(_source.Modality(i + offset), absMin, absMax));
                    table[i] = invert ? (byte)(255 - v) : v;
                }
                for (int i = 0; i < values.Length; i++)
                {
                    int index = values[i] - offset;
                    grey[i] = index < 0 ? table[0] : index >= table.Length ? table[table.Length - 1] : table[index];
                }
            }
            else
            {
                for (int i = 0; i < values.Length; i++)
                {
                    byte v = PixelSource.Clamp(Voi(_source.Modality(values[i]), absMin, absMax));
                    grey[i] = invert ? (byte)(255 - v) : v;
                }
            }
            return grey;
        }

        /// <summary>Size in bytes of a DIB of this image: rows padded to 4 bytes when padding is set.</summary>
        private uint getDIBSize(int bits, int padding = 1)
        {
            int bytesPerPixel = bits == 8 ? 1 : bits == 32 ? 4 : 3;
            int row = _source.Columns * bytesPerPixel;
            if (padding != 0)
                row = (row + 3) & ~3;
            return (uint)(row * _source.Rows);
        }

        /// <summary>Renders frame (counted from the image's first frame) into data as a Windows DIB:
        /// 8 bits grey, 24 bits BGR or 32 bits BGRX; rows top-down unless upsideDown, padded to 4 bytes when
        /// padding is set. Returns the bytes written, or 0 when the image is bad or size is too small.</summary>
        public unsafe uint createWindowsDIB(IntPtr data, uint size, uint frame = 0, int bits = 24, int upsideDown = 0, int padding = 1)
        {
            // A null data pointer gives 0 here. The toolkit instead allocates the buffer itself
            // when data is null and size is 0, and hands it back through its reference parameter.
            if (_status != EI_Status.EIS_Normal || data == IntPtr.Zero || frame >= _frameCount
                || (bits != 8 && bits != 24 && bits != 32))
                return 0;
            uint needed = getDIBSize(bits, padding);
            if (size < needed)
                return 0;
            bool color;
            byte[] pixels = RenderFrame(frame, out color);
            int width = _source.Columns, height = _source.Rows;
            int bytesPerPixel = bits / 8;
            int stride = (int)(needed / (uint)height);
            byte* dst = (byte*)data;
            for (int y = 0; y < height; y++)
            {
                byte* row = dst + (upsideDown != 0 ? height - 1 - y : y) * stride;
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    byte r, g, b;
                    if (color)
                    {
                        r = pixels[i * 3];
                        g = pixels[i * 3 + 1];
                        b = pixels[i * 3 + 2];
                    }
                    else
                    {
                        r = g = b = pixels[i];
                    }
                    if (bits == 8)
                    {
                        row[x] = color ? PixelSource.Clamp(0.299 * r + 0.587 * g + 0.114 * b) : r;
                    }
                    else
                    {
                        byte* p = row + x * bytesPerPixel;
                        p[0] = b;
                        p[1] = g;
                        p[2] = r;
                        if (bits == 32)
                            p[3] = 0;
                    }
                }
                for (int x = width * bytesPerPixel; x < stride; x++)
                    row[x] = 0;
            }
            return needed;
        }

        /// <summary>The intermediate data of the image's first frame (see DcmInterInfo), or null when the image is bad.</summary>
        public unsafe DcmInterInfo getInterData()
        {
            if (_status != EI_Status.EIS_Normal || _frameCount == 0)
                return null;
            var info = new DcmInterInfo { Width = _source.Columns, Height = _source.Rows, Count = (uint)(_source.Columns * _source.Rows) };
            if (_interData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_interData);
                _interData = IntPtr.Zero;
            }
            if (!_source.IsMonochrome)
            {
                bool color;
                byte[] rgb = RenderFrame(0, out color);
                _interData = Marshal.AllocHGlobal((int)info.Count);
                byte* p = (byte*)_interData;
                byte lmin = 255, lmax = 0;
                for (int i = 0; i < info.Count; i++)
                {
                    byte l = PixelSource.Clamp(0.299 * rgb[i * 3] + 0.587 * rgb[i * 3 + 1] + 0.114 * rgb[i * 3 + 2]);
                    p[i] = l;
                    if (l < lmin) lmin = l;
                    if (l > lmax) lmax = l;
                }
                info.Data = _interData;
                info.BytesPerPixel = 1;
                info.AbsMinimum = 0;
                info.AbsMaximum = 255;
                info.MinValue = lmin;
                info.MaxValue = lmax;
                return info;
            }
            double absMin, absMax;
            _source.AbsoluteRange(out absMin, out absMax);
            int[] values = _source.DecodeMono((int)_firstFrame);
            int bytes = absMin >= 0 && absMax <= 255 || absMin >= -128 && absMax <= 127 ? 1
                : absMin >= 0 && absMax <= 65535 || absMin >= -32768 && absMax <= 32767 ? 2 : 4;
            _interData = Marshal.AllocHGlobal((int)info.Count * bytes);
            byte* q = (byte*)_interData;
            double min = double.MaxValue, max = double.MinValue;
            for (int i = 0; i < values.Length; i++)
            {
                int v = (int)Math.Round(_source.Modality(values[i]));
                if (v < min) min = v;
                if (v > max) max = v;
                switch (bytes)
                {
                    case 1: q[i] = (byte)v; break;
                    case 2: ((short*)q)[i] = (short)v; break;
                    default: ((int*)q)[i] = v; break;
                }
            }
            info.Data = _interData;
            info.BytesPerPixel = bytes;
            info.AbsMinimum = absMin;
            info.AbsMaximum = absMax;
            info.MinValue = values.Length > 0 ? min : 0;
            info.MaxValue = values.Length > 0 ? max : 0;
            return info;
        }

        public void Dispose()
        {
            if (_interData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_interData);
                _interData = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }

        ~DicomImage()
        {
            if (_interData != IntPtr.Zero)
                Marshal.FreeHGlobal(_interData);
        }
    }
}
