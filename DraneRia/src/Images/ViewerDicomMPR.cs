/*
 * Presents one planar slice resampled from an MPR volume as a viewer source, for any plane given
 * by a position and row and column directions. The constructor derives a DicomFileInfo from the
 * first slice, with sizes and geometry tags matching that plane, and picks a default window. Raw
 * voxel values are fetched lazily through PixelData by MPRData.GetPixels. GetCurrentImageData
 * windows them to bytes on every call with the current window, so a window change never refetches
 * pixels.
 */
using DraneRia.DataAccess;
using DCMTK.NET;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DraneRia.Utils;
using DraneRia.ViewModels;
using Point = System.Windows.Point;

namespace DraneRia.Images
{
    public class ViewerDicomMPR : ViewerDicomSource
    {
        /// <summary>
        /// Slice index, used as the instance number in both the info and its tag.
        /// </summary>
        private int _slice;

        private MPRData _data;

        private readonly Dicom3DInfo _dicom3DInfo;
        private SUVInfo _suvInfo;

        private DicomFileInfo _info;

        private DicomPixelData _pixelData;

        private DicomRegionList _regionList;



        public ViewerDicomMPR(MPRData data, int slice, System.Numerics.Vector3 imagePatientPosition, MPRKind kind, System.Numerics.Vector3 rowIOP, System.Numerics.Vector3 colIOP)
            : base(data.Slices[0].File)
        {
            _data = data;
            _slice = slice;

            Kind = kind;

            // For example, kind Maximum on an irregular volume gives "MPR Maximum (irregular
            // slices)"; ToString("G") yields the enum member's name.
            Label = "MPR " + Kind.ToString("G") + (_data.IsIrregular ? " (irregular slices)" : string.Empty);

            _dicom3DInfo = new Dicom3DInfo(data.PixelSpacing, rowIOP, colIOP, imagePatientPosition, data.SliceShift);

            DicomFileInfo dataInfo = data.Slices[0].Info;
            // Rows and Columns scale each orientation vector per axis by the volume size in pixels
            // and take its length. With row direction (1, 0, 0), column (0, 1, 0) and size (200,
            // 150, 80), the image is 200 columns by 150 rows.
            var size = _data.SizeLength / _data.PixelSpacing;
            // Unlike the projection viewer, this copy keeps the source's clamped mode and window
            // list and uses the slice index as instance number. ToDictionary gives a new tag
            // dictionary, so the edits below leave the source slice's list intact.
            _info = new DicomFileInfo
            {
                SeriesInstanceUid      = dataInfo.SeriesInstanceUid,
                SeriesNumber           = dataInfo.SeriesNumber,
                SeriesDate             = dataInfo.SeriesDate,
                StudyInstanceUid       = dataInfo.StudyInstanceUid,
                Modality               = dataInfo.Modality,
                InstanceNumber         = _slice,
                FrameOfReferenceUid    = dataInfo.FrameOfReferenceUid,
                NumberOfFrames         = 1,
                AcquisitionDate        = dataInfo.AcquisitionDate,
                PixelBitsAllocated     = dataInfo.PixelBitsAllocated,
                IsClampedMode          = dataInfo.IsClampedMode,
                IsDefaultInvert        = dataInfo.IsDefaultInvert,
                Rows                   = (int)Math.Round((_dicom3DInfo.ColIOP * size).Length()),
                Columns                = (int)Math.Round((_dicom3DInfo.RowIOP * size).Length()),
                WindowLevelList        = dataInfo.WindowLevelList,
                UsedTagList            = dataInfo.UsedTagList
                    .Where(t => t.Key != 0x00201041u) // Slice Location
                    .ToDictionary(k => k.Key, v => v.Value),
            };
            CheckTagValue(DicomTags.Columns                             , _info.Columns.ToString());
            CheckTagValue(DicomTags.Rows                                , _info.Rows   .ToString());
            CheckTagValue(DicomTags.PixelSpacing                        , _data.PixelSpacing + @"\" + _data.PixelSpacing);
            CheckTagValue(0x00200013u /* Instance Number */,               _slice.ToString());
            CheckTagValue(DicomTags.ImageOrientationPatient             ,
                          _dicom3DInfo.RowIOP.X + @"\" + _dicom3DInfo.RowIOP.Y + @"\" + _dicom3DInfo.RowIOP.Z + @"\" +
                          _dicom3DInfo.ColIOP.X + @"\" + _dicom3DInfo.ColIOP.Y + @"\" + _dicom3DInfo.ColIOP.Z);
            CheckTagValue(DicomTags.ImagePositionPatient                ,
                          _dicom3DInfo.IPP.X    + @"\" + _dicom3DInfo.IPP.Y    + @"\" + _dicom3DInfo.IPP.Z);
            // Falls back to the volume's level info when the source carries no window list.
            DefaultWindowLevel = 
                _info.WindowLevelList != null ?
                new WindowLevelInfo(_info.WindowLevelList[0].WindowCenter, _info.WindowLevelList[0].WindowWidth, _info.IsClampedMode) :
                new WindowLevelInfo((float)data.DicomLevelInfo.WindowCenter, (float)data.DicomLevelInfo.WindowWidth, _info.IsClampedMode);
            CurrentWindowLevel = new WindowLevelInfo(DefaultWindowLevel.Center, DefaultWindowLevel.Width, _info.IsClampedMode);
        }

        private void CheckTagValue(uint tag, string value)
        {
            if (_info.UsedTagList.ContainsKey(tag))
                _info.UsedTagList[tag] = value;
        }






        public MPRKind Kind
        {
            get;
            private set;
        }

        public MPRData MPRData
        {
            get
            {
                return _data;
            }
        }




        public override unsafe MemoryImageData GetCurrentImageData(int frameIndex)
        {
            // Going through the PixelData property forces the lazy fetch before _pixelData is read
            // directly below.
            if (PixelData == null)
                return null;

            // A pending TempWindowLevel, or a copy of the current window, is folded into
            // CurrentWindowLevel and cleared, so each call consumes it once.
            if (TempWindowLevel == null)
                TempWindowLevel = new WindowLevelTemp { Center = CurrentWindowLevel.Center, Width = CurrentWindowLevel.Width };

            if (TempWindowLevel != null)
                CurrentWindowLevel.Init(TempWindowLevel.Center, TempWindowLevel.Width, TempWindowLevel.IsShift);
            TempWindowLevel = null;


            // Same linear window as the projection viewer, but taken from the current window. With
            // centre 40 and width 400, a raw 1024 rescaled by slope 1 and intercept -1024 gives 0;
            // the borders are -160 and 239, and the pixel becomes 102.
            double width = CurrentWindowLevel.Width - 1f;
            var high = (byte)255;
            var low  = (byte)0;
            var dh   = high - low;

            double offset   = width == 0 ? 0 : high - ((CurrentWindowLevel.Center - 0.5) / width + 0.5) * dh;
            double gradient = width == 0 ? 0 : dh / width;

            float leftBorder  = (float)(CurrentWindowLevel.Center - 0.5 - width / 2);
            float rightBorder = (float)(CurrentWindowLevel.Center - 0.5 + width / 2);

            MemoryImageData result = new MemoryImageData(Width, Height, false);

            //Для передачи ссылок в лямбда-выражения
            bool   rescaling = _data.DicomLevelInfo.Rescaling; // NB: rescaling не работает, когда Clamped == false!!!
            float  slope     = (float)_data.DicomLevelInfo.RescaleSlope;
            float  intercept = (float)_data.DicomLevelInfo.RescaleIntercept;

            // Voxel size selects how the source buffer is read: one byte per voxel here, otherwise
            // signed 16-bit values in the branch below.
            if (_data.VoxelSize == 1)
            {
                byte* pixels = (byte*)_pixelData.Pixels;
                // Source rows are packed at width2 elements while destination rows advance by
                // stride, so the two buffers are indexed separately.
                int stride = result.Size / result.Height;
                byte *dst = (byte*)result.Pixels;
                int width2 = result.Width;
                // Rows are windowed in parallel; each iteration writes only its own destination
                // row.
                Parallel.For(0, result.Height, y =>
                {
                    for (int x = 0; x < width2; x++)
                    {
                        var val = rescaling ? pixels[y * width2 + x] * slope + intercept : pixels[y * width2 + x];
                        if (val <= leftBorder)
                            dst[y * stride + x] = low;
                        else
                        if (val > rightBorder)
                            dst[y * stride + x] = high;
                        else
                            dst[y * stride + x] = (byte)(offset + val * gradient);
                    }
                });
            }
            else
            {
                short* pixels = (short*)_pixelData.Pixels;
                int stride = result.Size / result.Height;
                byte *dst = (byte*)result.Pixels;
                int width2 = result.Width;
                Parallel.For(0, result.Height, y =>
                {
                    for (int x = 0; x < width2; x++)
                    {
                        var val = rescaling ? pixels[y * width2 + x] * slope + intercept : pixels[y * width2 + x];
                        if (val <= leftBorder)
                            dst[y * stride + x] = low;
                        else
                        if (val > rightBorder)
                            dst[y * stride + x] = high;
                        else
                            dst[y * stride + x] = (byte)(offset + val * gradient); // NB: при rescaling == false val д.б. float! Иначе неверный результат!
                    }
                });
            }

            return result;
        }








        public override Dicom3DInfo Dicom3DInfo
        {
            get
            {
                return _dicom3DInfo; 
            }
        }

        public override SUVInfo SUVInfo
        {
            get
            {
                // Cached from the first slice on first access.
                if (_suvInfo == null)
                    _suvInfo = MPRData.Slices[0].SUVInfo;
                return _suvInfo;
            }
        }

        public override float PixelMin
        {
            get
            {
                // Clamped mode reports the volume's absolute range, otherwise its min and max
                // values; both come from the volume's level info, not from this slice.
                return _info.IsClampedMode ? (float)_data.DicomLevelInfo.AbsMinimum : (float)_data.DicomLevelInfo.MinValue;
            }
        }

        public override float PixelMax
        {
            get
            {
                return _info.IsClampedMode ? (float)_data.DicomLevelInfo.AbsMaximum : (float)_data.DicomLevelInfo.MaxValue;
            }
        }

        public override DicomFileInfo Info
        {
            get
            {
                return _info;
            }
        }

        public override DicomPixelData PixelData
        {
            get
            {
                if (_pixelData == null)
                {
                    // Allocates bytes per pixel from the allocated bit depth: 16 bits at 512 by
                    // 512 gives 524288 bytes. It then asks the volume to fill the buffer for this
                    // plane's geometry.
                    _pixelData = new DicomPixelData(Info.PixelBitsAllocated / 8 * Width * Height, MPRData.DicomLevelInfo);
                    MPRData.GetPixels(_pixelData.Pixels, Width, Height, Dicom3DInfo);
                }
                return _pixelData;
            }
        }

        public override DicomRegionList RegionList
        {
            get
            {
                // A single region spanning the whole image, with the volume's spacing on both axes
                // in mm and its measurement setting.
                if (_regionList == null)
                {
                    _regionList = new DicomRegionList(1);
                    _regionList.Add(new DicomRegion(new Rectangle(0, 0, Width, Height), 0, 0, 0, 0, true, 
                                                    _data.PixelSpacing, _data.PixelSpacing, "mm", "mm", _data.Measurement, RegionSpatialFormat.None, RegionDataType.None));
                }
                return _regionList;
            }
        }


        /// <summary>
        /// Frees the fetched pixels after base cleanup and clears the field, so a repeated Dispose
        /// skips them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (_pixelData != null)
            {
                _pixelData.Dispose();
                _pixelData = null;
            }
        }
    }
}
