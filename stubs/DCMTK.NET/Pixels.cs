// Stand-in for DCMTK.NET (the .NET wrapper of the DICOM toolkit DCMTK): uncompressed pixel data.
// Decodes stored values (8/16/32 bits allocated, bits stored, high bit, signed or not), the modality
// transform (rescale slope/intercept or a modality LUT) and colour samples (RGB, YBR_FULL, YBR_FULL_422,
// PALETTE COLOR; planar configuration 0 and 1). Compressed transfer syntaxes are not supported.
using System;
using System.Runtime.InteropServices;

namespace DCMTK.NET
{
    /// <summary>Range, rescale and window of pixel values copied by DcmDataset.getPixelData. Values are in
    /// modality units (after rescale); the copied pixels are the stored values, to be rescaled by the
    /// caller when Rescaling is set.</summary>
    public class DcmPixelInfo
    {
        /// <summary>Lowest and highest value the stored bits can hold, after rescale.</summary>
        public double AbsMinimum;
        public double AbsMaximum;
        /// <summary>Lowest and highest value present in the copied frames, after rescale.</summary>
        public double MinValue;
        public double MaxValue;
        public bool Rescaling;
        public double RescaleSlope = 1;
        public double RescaleIntercept;
        /// <summary>The first window of the dataset (0028,1050/1051), else the min-max window.</summary>
        public double WindowCenter;
        public double WindowWidth;
    }

    /// <summary>The intermediate pixel data of a DicomImage: one frame of modality values (after rescale),
    /// packed as BytesPerPixel bytes each (signed when AbsMinimum &lt; 0), row after row with no padding.
    /// For colour images it holds the 8-bit luminance. Data belongs to the DicomImage and lives until it is
    /// disposed.</summary>
    public class DcmInterInfo
    {
        public IntPtr Data;
        public int Width;
        public int Height;
        public uint Count;
        public int BytesPerPixel;
        public double AbsMinimum;
        public double AbsMaximum;
        public double MinValue;
        public double MaxValue;
    }

    /// <summary>A lookup table: descriptor (entries, first mapped value, bits) and data.</summary>
    internal sealed class Lut
    {
        public int First;
        public int[] Data;
        public int Bits;

        public static Lut FromItem(DcmItem item, EL_BitsPerTableEntry mode)
        {
            DcmElement desc = null, data = null;
            if (item == null || item.findAndGetElement(new DcmTagKey(0x00283002), ref desc).bad()
                || item.findAndGetElement(new DcmTagKey(0x00283006), ref data).bad())
                return null;
            return Create(desc, data, mode);
        }

        public static Lut Create(DcmElement desc, DcmElement data, EL_BitsPerTableEntry mode)
        {
            if (desc == null || data == null || desc.Value == null || desc.Value.Length < 6 || data.Value == null)
                return null;
            int entries = BitConverter.ToUInt16(desc.Value, 0);
            if (entries == 0)
                entries = 65536;
            // The first mapped value is US or SS as the pixel data are.
            int first = desc.VR == "SS" ? BitConverter.ToInt16(desc.Value, 2) : BitConverter.ToUInt16(desc.Value, 2);
            int bits = BitConverter.ToUInt16(desc.Value, 4);
            var lut = new Lut { First = first, Data = new int[entries] };
            bool eightBitPacked = bits == 8 && data.Value.Length < entries * 2;
            int max = 0;
            for (int i = 0; i < entries; i++)
            {
                int v;
                if (eightBitPacked)
                    v = i < data.Value.Length ? data.Value[i] : 0;
                else
                    v = 2 * i + 1 < data.Value.Length ? BitConverter.ToUInt16(data.Value, 2 * i) : 0;
                lut.Data[i] = v;
                if (v > max)
                    max = v;
            }
            if (mode == EL_BitsPerTableEntry.ELM_IgnoreValue || bits < 8 || bits > 16
                || (mode == EL_BitsPerTableEntry.ELM_CheckValue && max >= (1 << bits)))
            {
                // The bits are taken from the largest entry.
                bits = 1;
                while (bits < 16 && (1 << bits) <= max)
                    bits++;
            }
            lut.Bits = bits;
            return lut;
        }

        public int Map(double value)
        {
            int index = (int)Math.Floor(value) - First;
            if (index < 0)
                index = 0;
            else if (index >= Data.Length)
                index = Data.Length - 1;
            return Data[index];
        }

        public int MaxOut { get { return (1 << Bits) - 1; } }
    }

    /// <summary>The pixel module of a dataset and its uncompressed pixel data.</summary>
    internal sealed class PixelSource
    {
        public EI_Status Status = EI_Status.EIS_Normal;
        public int Rows, Columns, Samples, BitsAllocated, BitsStored, HighBit, PixelRepresentation, Planar, Frames;
        public string Photometric;
        public byte[] Data;
        public long FrameSize;
        public double Slope = 1, Intercept;
        public bool HasRescale;
        public Lut ModalityLut;
        public Lut[] Palette;
        public DcmDataset Dataset;

        public bool IsMonochrome { get { return Photometric == "MONOCHROME1" || Photometric == "MONOCHROME2"; } }

        public static PixelSource Create(DcmItem dataset, E_TransferSyntax xfer)
        {
            var s = new PixelSource();
            s.Dataset = dataset as DcmDataset;
            if (dataset == null)
            {
                s.Status = EI_Status.EIS_InvalidDocument;
                return s;
            }
            if (xfer == E_TransferSyntax.EXS_Unknown && s.Dataset != null)
                xfer = s.Dataset.getOriginalXfer();
            DcmElement pixel = dataset.Find(0x7FE00010, false);
            ushort rows = 0, cols = 0, bitsAllocated = 0;
            if (pixel == null || dataset.findAndGetUint16(new DcmTagKey(0x00280010), ref rows).bad()
                || dataset.findAndGetUint16(new DcmTagKey(0x00280011), ref cols).bad()
                || dataset.findAndGetUint16(new DcmTagKey(0x00280100), ref bitsAllocated).bad())
            {
                s.Status = EI_Status.EIS_MissingAttribute;
                return s;
            }
            if (pixel.Fragments != null || Xfers.IsEncapsulated(xfer))
            {
                // Compressed pixel data: no codec here.
                s.Status = EI_Status.EIS_NotSupportedValue;
                return s;
            }
            ushort samples = 1, bitsStored = bitsAllocated, pixelRep = 0, planar = 0;
            dataset.findAndGetUint16(new DcmTagKey(0x00280002), ref samples);
            dataset.findAndGetUint16(new DcmTagKey(0x00280101), ref bitsStored);
            ushort highBit = (ushort)(bitsStored - 1);
            dataset.findAndGetUint16(new DcmTagKey(0x00280102), ref highBit);
            dataset.findAndGetUint16(new DcmTagKey(0x00280103), ref pixelRep);
            dataset.findAndGetUint16(new DcmTagKey(0x00280006), ref planar);
            string photometric = null;
            if (dataset.findAndGetString(new DcmTagKey(0x00280004), ref photometric).bad() || string.IsNullOrEmpty(photometric))
                photometric = samples == 1 ? "MONOCHROME2" : "RGB";
            int frames = 1;
            dataset.findAndGetSint32(new DcmTagKey(0x00280008), ref frames);
            if (frames < 1)
                frames = 1;

            s.Rows = rows;
            s.Columns = cols;
            s.Samples = samples;
            s.BitsAllocated = bitsAllocated;
            s.BitsStored = bitsStored;
            s.HighBit = highBit;
            s.PixelRepresentation = pixelRep;
            s.Planar = planar;
            s.Photometric = photometric.Trim().ToUpperInvariant();
            s.Frames = frames;
            s.Data = pixel.Value ?? new byte[0];

            if (rows == 0 || cols == 0 || (bitsAllocated != 8 && bitsAllocated != 16 && bitsAllocated != 32)
                || bitsStored == 0 || bitsStored > bitsAllocated || highBit >= bitsAllocated || highBit + 1 < bitsStored)
            {
                s.Status = EI_Status.EIS_InvalidValue;
                return s;
            }
            long pixelsPerFrame = (long)rows * cols;
            switch (s.Photometric)
            {
                case "MONOCHROME1":
                case "MONOCHROME2":
                    if (samples != 1)
                        s.Status = EI_Status.EIS_InvalidValue;
                    s.FrameSize = pixelsPerFrame * (bitsAllocated / 8);
                    break;
                case "PALETTE COLOR":
                    if (samples != 1 || bitsAllocated == 32)
                        s.Status = EI_Status.EIS_NotSupportedValue;
                    s.FrameSize = pixelsPerFrame * (bitsAllocated / 8);
                    s.Palette = new Lut[3];
                    for (int c = 0; c < 3; c++)
                    {
                        DcmElement desc = dataset.Find(0x00281101u + (uint)c, false);
                        DcmElement data = dataset.Find(0x00281201u + (uint)c, false);
                        s.Palette[c] = Lut.Create(desc, data, EL_BitsPerTableEntry.ELM_CheckValue);
                        if (s.Palette[c] == null)
                            s.Status = EI_Status.EIS_MissingAttribute;
                    }
                    break;
                case "RGB":
                case "YBR_FULL":
                    if (samples != 3 || bitsAllocated == 32)
                        s.Status = EI_Status.EIS_NotSupportedValue;
                    s.FrameSize = pixelsPerFrame * 3 * (bitsAllocated / 8);
                    break;
                case "YBR_FULL_422":
                    if (samples != 3 || bitsAllocated != 8)
                        s.Status = EI_Status.EIS_NotSupportedValue;
                    s.FrameSize = pixelsPerFrame * 2;
                    break;
                // Photometric interpretations other than the six named above are refused in this
                // stub, while DCMTK's image module also renders YBR_PARTIAL_422 and the retired
                // HSV, ARGB and CMYK.
                default:
                    s.Status = EI_Status.EIS_NotSupportedValue;
                    break;
            }
            if (s.Status != EI_Status.EIS_Normal)
                return s;
            if (s.Data.Length == 0)
            {
                s.Status = EI_Status.EIS_MissingAttribute;
                return s;
            }

            if (s.IsMonochrome)
            {
                DcmItem lutItem = null;
                if (dataset.findAndGetSequenceItem(new DcmTagKey(0x00283000), ref lutItem).good())
                    s.ModalityLut = Lut.FromItem(lutItem, EL_BitsPerTableEntry.ELM_UseValue);
                if (s.ModalityLut == null)
                {
                    double slope = 1, intercept = 0;
                    bool hasSlope = dataset.findAndGetFloat64(new DcmTagKey(0x00281053), ref slope).good();
                    bool hasIntercept = dataset.findAndGetFloat64(new DcmTagKey(0x00281052), ref intercept).good();
                    if (!hasSlope || slope == 0)
                        slope = 1;
                    if (!hasIntercept)
                        intercept = 0;
                    s.Slope = slope;
                    s.Intercept = intercept;
                    s.HasRescale = slope != 1 || intercept != 0;
                }
            }
            return s;
        }

        /// <summary>Range of the stored values, from bits stored and pixel representation.</summary>
        public void StoredRange(out double min, out double max)
        {
            if (PixelRepresentation == 1)
            {
                min = -Math.Pow(2, BitsStored - 1);
                max = Math.Pow(2, BitsStored - 1) - 1;
            }
            else
            {
                min = 0;
                max = Math.Pow(2, BitsStored) - 1;
            }
        }

        public double Modality(double stored)
        {
            if (ModalityLut != null)
                return ModalityLut.Map(stored);
            return stored * Slope + Intercept;
        }

        /// <summary>Range of the modality values the stored bits can give.</summary>
        public void AbsoluteRange(out double min, out double max)
        {
            double smin, smax;
            StoredRange(out smin, out smax);
            if (ModalityLut != null)
            {
                min = 0;
                max = ModalityLut.MaxOut;
                return;
            }
            double a = Modality(smin), b = Modality(smax);
            min = Math.Min(a, b);
            max = Math.Max(a, b);
        }

        private uint ReadWord(long at)
        {
            switch (BitsAllocated)
            {
                case 8: return at < Data.Length ? Data[at] : 0u;
                case 16: return at + 1 < Data.Length ? (uint)(Data[at] | (Data[at + 1] << 8)) : 0u;
                default: return at + 3 < Data.Length ? BitConverter.ToUInt32(Data, (int)at) : 0u;
            }
        }

        /// <summary>The stored values of one frame (one sample per pixel), masked and sign extended.</summary>
        public int[] DecodeMono(int frame)
        {
            int count = Rows * Columns;
            var result = new int[count];
            int bytes = BitsAllocated / 8;
            long start = frame * FrameSize;
            int shift = HighBit + 1 - BitsStored;
            uint mask = BitsStored >= 32 ? 0xFFFFFFFFu : (1u << BitsStored) - 1;
            uint sign = 1u << (BitsStored - 1);
            bool signed = PixelRepresentation == 1;
            for (int i = 0; i < count; i++)
            {
                uint raw = (ReadWord(start + (long)i * bytes) >> shift) & mask;
                if (signed && (raw & sign) != 0)
                    raw |= ~mask;
                result[i] = unchecked((int)raw);
            }
            return result;
        }

        /// <summary>One frame as RGB bytes, three per pixel.</summary>
        public byte[] DecodeColor(int frame)
        {
            int count = Rows * Columns;
            var rgb = new byte[count * 3];
            long start = frame * FrameSize;
            if (Photometric == "PALETTE COLOR")
            {
                int[] index = DecodeMono(frame);
                for (int i = 0; i < count; i++)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        Lut lut = Palette[c];
                        int v = lut.Map(index[i]);
                        rgb[i * 3 + c] = (byte)(lut.Bits > 8 ? v >> (lut.Bits - 8) : v);
                    }
                }
                return rgb;
            }
            if (Photometric == "YBR_FULL_422")
            {
                // Y1 Y2 Cb Cr for each pair of pixels in a row.
                for (int y = 0; y < Rows; y++)
                {
                    for (int x = 0; x < Columns; x++)
                    {
                        long pair = start + ((long)y * Columns + (x & ~1)) * 2;
                        int luma = ByteAt(pair + (x & 1));
                        int cb = ByteAt(pair + 2);
                        int cr = ByteAt(pair + 3);
                        YbrToRgb(luma, cb, cr, rgb, (y * Columns + x) * 3);
                    }
                }
                return rgb;
            }
            int bytes = BitsAllocated / 8;
            int shift = BitsAllocated == 16 ? Math.Max(0, HighBit + 1 - 8) : 0;
            for (int i = 0; i < count; i++)
            {
                for (int c = 0; c < 3; c++)
                {
                    long at = Planar == 1 ? start + ((long)c * count + i) * bytes : start + ((long)i * 3 + c) * bytes;
                    uint v = ReadWord(at) >> shift;
                    rgb[i * 3 + c] = (byte)Math.Min(255u, v);
                }
                if (Photometric == "YBR_FULL")
                    YbrToRgb(rgb[i * 3], rgb[i * 3 + 1], rgb[i * 3 + 2], rgb, i * 3);
            }
            return rgb;
        }

        private int ByteAt(long at)
        {
            return at < Data.Length ? Data[at] : 0;
        }

        private static void YbrToRgb(int luma, int cb, int cr, byte[] rgb, int at)
        {
            double r = luma + 1.402 * (cr - 128);
            double g = luma - 0.344136 * (cb - 128) - 0.714136 * (cr - 128);
            double b = luma + 1.772 * (cb - 128);
            rgb[at] = Clamp(r);
            rgb[at + 1] = Clamp(g);
            rgb[at + 2] = Clamp(b);
        }

        internal static byte Clamp(double v)
        {
            return v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)(v + 0.5);
        }

        /// <summary>Copies frames [frame, frame + count) as stored (mono: masked and sign extended; colour:
        /// the samples as they are). See DcmDataset.getPixelData.</summary>
        public unsafe bool CopyRaw(IntPtr dest, ref uint size, uint frame, uint count, DcmPixelInfo info)
        {
            if (count == 0)
                count = 1;
            if (frame + count > Frames)
                return false;
            long total = FrameSize * count;
            if (IsMonochrome)
                total = (long)Rows * Columns * (BitsAllocated / 8) * count;
            if (dest == IntPtr.Zero || size < total)
            {
                size = (uint)total;
                return false;
            }
            size = (uint)total;
            double min = double.MaxValue, max = double.MinValue;
            if (IsMonochrome)
            {
                byte* p = (byte*)dest;
                for (uint f = frame; f < frame + count; f++)
                {
                    int[] values = DecodeMono((int)f);
                    for (int i = 0; i < values.Length; i++)
                    {
                        int v = values[i];
                        if (v < min) min = v;
                        if (v > max) max = v;
                        switch (BitsAllocated)
                        {
                            case 8: *p = (byte)v; p += 1; break;
                            case 16: *(short*)p = (short)v; p += 2; break;
                            default: *(int*)p = v; p += 4; break;
                        }
                    }
                }
            }
            else
            {
                long start = frame * FrameSize;
                long available = Math.Max(0, Math.Min(total, Data.Length - start));
                if (available > 0)
                    Marshal.Copy(Data, (int)start, dest, (int)available);
                for (long i = available; i < total; i++)
                    ((byte*)dest)[i] = 0;
                for (long i = 0; i < available; i++)
                {
                    byte v = Data[start + i];
                    if (v < min) min = v;
                    if (v > max) max = v;
                }
            }
            if (info != null)
                FillInfo(info, min, max);
            return true;
        }

        /// <summary>Range, rescale and window for stored min and max of the copied values.</summary>
        public void FillInfo(DcmPixelInfo info, double storedMin, double storedMax)
        {
            if (storedMin > storedMax)
                storedMin = storedMax = 0;
            double absMin, absMax;
            if (IsMonochrome)
            {
                AbsoluteRange(out absMin, out absMax);
            }
            else
            {
                absMin = 0;
                absMax = 255;
            }
            double a = IsMonochrome ? Modality(storedMin) : storedMin;
            double b = IsMonochrome ? Modality(storedMax) : storedMax;
            info.AbsMinimum = absMin;
            info.AbsMaximum = absMax;
            info.MinValue = Math.Min(a, b);
            info.MaxValue = Math.Max(a, b);
            info.Rescaling = HasRescale;
            info.RescaleSlope = Slope;
            info.RescaleIntercept = Intercept;
            double center = 0, width = 0;
            if (Dataset != null && Dataset.findAndGetFloat64(new DcmTagKey(0x00281050), ref center).good()
                && Dataset.findAndGetFloat64(new DcmTagKey(0x00281051), ref width).good() && width >= 1)
            {
                info.WindowCenter = center;
                info.WindowWidth = width;
            }
            else
            {
                info.WindowCenter = (info.MinValue + info.MaxValue + 1) / 2;
                info.WindowWidth = info.MaxValue - info.MinValue + 1;
            }
        }
    }
}
