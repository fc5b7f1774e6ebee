/*
 * Renders one DICOM image file through DCMTK's DicomImage, decoding a requested frame on demand
 * and caching it until another frame is asked for. GetCurrentImageData drives rendering under
 * _syncLock. It rebuilds the decoded image if needed, records pixel min/max once and builds the
 * window-level list on first use. It then applies a VOI LUT, an explicit window or an emulated
 * window before producing an 8- or 24-bit DIB. Dataset access during decoding and player rendering
 * is serialised by _datasetLock. Annotation presence is answered from storage metadata until
 * LoadAnnotations has filled GraphTools.
 */
using DCMTK.NET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DraneRia.Layout;
using static DraneRia.Utils.Win32;

namespace DraneRia.Images
{
    public class ViewerDicomImage : ViewerDicomSource
    {
        private DicomImage _dicomImage;
        /// <summary>
        /// The frame _dicomImage was decoded from. DicomImageIndex is the frame of the cached
        /// bitmap, which a fusion rendering of frame 0 leaves as it is.
        /// </summary>
        private int _dicomImageFrame;
        /// <summary>
        /// 0 means not yet checked, 1 means no matching annotation was found, 2 means one was found
        /// for this SOP instance.
        /// </summary>
        private byte _graphFlag;

        private DicomPixelData _pixelData;

        private bool _wasWLinitialization, _useVoiLut, _emulateWL;
        private bool _annotationsChecked;
        private object _syncLock = new object();
        /// <summary>
        /// float.MinValue marks that min/max have not been read. They are read from the first
        /// decoded frame and may then be replaced by 0..255 in CreateWindowLevelList.
        /// </summary>
        private float _pixelMin = float.MinValue, _pixelMax = float.MinValue;
        private object _datasetLock = new object();

        public static bool EmulateWindowLevel { get; set; }

        public ViewerDicomImage(ViewerDicomFile file)
            : base(file)
        {
        }

        /// <summary>
        /// Scans a copy of the storage list. An annotation counts only if it references this
        /// image's SOP instance UID and has at least one element.
        /// </summary>
        private void AnnotationExists(List<DicomStorage> storages)
        {
            if (storages != null)
            {
                foreach (var storage in storages.ToArray())
                {
                    if (storage.AnnotationData.Items.Any(a =>
                        a.Images.Any(t => t.InstanceUid == Info.SopInstanceUid)
                        && a.Elements != null && a.Elements.Any()))
                    {
                        _graphFlag = 2;
                        return;
                    }
                }
            }
            _graphFlag = 1;
        }

        /// <summary>
        /// After annotations are loaded the answer comes from GraphTools. Before that, storages are
        /// scanned once and the result is cached in _graphFlag. Without an encounter the flag stays
        /// 0, so the result is false and the scan is retried on the next call.
        /// </summary>
        public override bool GraphExists
        {
            get 
            {
                if (_annotationsChecked)
                {
                    return GraphTools.Any();
                }
                else
                {
                    if (_graphFlag == 0 && ParentSeries.SeriesModel.Encounter != null)
                        AnnotationExists(ParentSeries.SeriesModel.Encounter.Storages);
                    return _graphFlag == 2;
                }
            }
        }

        public override float PixelMin
        {
            get { return _pixelMin; }
        }
        public override float PixelMax
        {
            get { return _pixelMax; }
        }

        public override DicomPixelData PixelData
        {
            get
            {
                if (_pixelData == null)
                {
                    // Byte size is samples × bytes per sample × width × height. For example, a
                    // 512×512 monochrome image with 16 bits allocated gives 1×2×512×512 = 524288.
                    int valsSize = (Info.SamplesPerPixel * (Info.PixelBitsAllocated / 8) * Width * Height);
                    _pixelData = new DicomPixelData(valsSize);
                    CopyPixels(_pixelData.Pixels, _pixelData.Size, _pixelData.LevelInfo);
                }
                return _pixelData;
            }
        }

        private MemoryImageData GetImagePixels(DicomImage dicomImage)
        {
            // A zero monochrome flag marks a colour image, which is rendered at 24 bits per pixel
            // instead of 8.
            var imageData = new MemoryImageData((int)dicomImage.getWidth(), (int)dicomImage.getHeight(), dicomImage.isMonochrome() == 0);

            dicomImage.createWindowsDIB(imageData.Pixels, (uint)imageData.Size, 0, imageData.IsColor ? 24 : 8, 0, 1);

            return imageData;
        }

        public bool EmulateWL
        {
            get { return _emulateWL; }
        }

        /// <summary>
        /// Runs once per image. setMinMaxWindow(0) asks DCMTK for a window from the pixel range,
        /// and hasWindowLevel is true if that window can be read back. When there is no window or
        /// no stored list, a VOI LUT or a missing window switches to a fixed 0..255 range. A list
        /// is created only if a window exists or emulation is on. The default and current levels
        /// are then taken from the first list entry.
        /// </summary>
        internal void CreateWindowLevelList()
        {
            if (_wasWLinitialization)
                return;

            double wc = 0, ww = 0;

            bool hasWindowLevel = _dicomImage.setMinMaxWindow(0) != 0 && _dicomImage.getWindow(ref wc, ref ww) == 1;

            if (!hasWindowLevel || Info.WindowLevelList == null)
            {
                _useVoiLut = _dicomImage.getVoiLutCount() != 0;
                if (!hasWindowLevel || _useVoiLut)
                {
                    _emulateWL = EmulateWindowLevel;
                    _pixelMin = 0;
                    _pixelMax = 255;
                    ww = 255 + 1;
                    // Integer division gives 255/2 = 127, so the centre is 128 and the width is
                    // 256, covering 0..255.
                    wc = 255 / 2 + 1;
                }
                if (hasWindowLevel || _emulateWL)
                {
                    Info.WindowLevelList = new WindowLevelItem[] { new WindowLevelItem { Name = "DEFAULT", WindowCenter = (float)wc, WindowWidth = (float)ww } };
                }
            }

            if (Info.WindowLevelList != null)
            {
                DefaultWindowLevel = new WindowLevelInfo(Info.WindowLevelList[0].WindowCenter, Info.WindowLevelList[0].WindowWidth, Info.IsClampedMode);
                CurrentWindowLevel = new WindowLevelInfo(Info.WindowLevelList[0].WindowCenter, Info.WindowLevelList[0].WindowWidth, Info.IsClampedMode);
            }

            _wasWLinitialization = true;
        }

        /// <summary>
        /// Creates the PlayerFrame for this index on first use, then renders it from the dataset
        /// under _datasetLock. It returns IntPtr.Zero while no current window level exists.
        /// </summary>
        public IntPtr GetPlayerFrame(BITMAPINFO_FLAT info, PlayerFrame[] frames, TileImage image, int index, IntPtr drawDC, int width, int height)
        {
            if (frames[index] == null)
            {
                frames[index] = new PlayerFrame(drawDC, index);
            }
            lock (_datasetLock)
            {
                return CurrentWindowLevel == null ? IntPtr.Zero :
                    frames[index].GetImage(_file.GetDataset(), info, width, height, image, CurrentWindowLevel.Width, CurrentWindowLevel.Center, EmulateWL);
            }
        }

        /// <summary>
        /// Loads file data only if it is missing and frees it again only when this call loaded it,
        /// so data a caller already holds stays loaded. The size mismatch is logged only when
        /// getPixelData returns false.
        /// </summary>
        public bool CopyPixels(IntPtr dest, int size, DcmPixelInfo levelInfo)
        {
            bool fileLoaded = _file.CheckData(false);
            uint copiedSize = (uint)size;
            bool error = _file.GetDataset().getPixelData(dest, ref copiedSize, 0, 1, levelInfo);
            if (fileLoaded)
                _file.FreeData();
            if (!error && copiedSize != size)
            {
                AppManager.LogInfo("ERROR: Can't get Pixels - needed " + copiedSize + ", allocated " + size + " " + FileName);
            }

            return error;
        }

        public override MemoryImageData GetCurrentImageData(int frameIndex)
        {
            lock (_syncLock)
            {
                // A decoded image for a different frame is discarded; _dicomImageFrame starts at
                // 0.
                if (_dicomImageFrame != frameIndex && _dicomImage != null)
                {
                    _dicomImage.Dispose();
                    _dicomImage = null;
                }
                // The current window is kept as pending so it can be reapplied to the image being
                // rendered below.
                if (TempWindowLevel == null && CurrentWindowLevel != null)
                {
                    TempWindowLevel = new WindowLevelTemp 
                    { 
                        Center = CurrentWindowLevel.Center, 
                        Width = CurrentWindowLevel.Width 
                    };
                }

                if (_dicomImage == null)
                {
                    lock (_datasetLock)
                        _dicomImage = new DicomImage(_file.GetDataset(), E_TransferSyntax.EXS_Unknown, _const.CIF_UsePartialAccessToPixelData, (uint)frameIndex);
                    var status = _dicomImage.getStatus();
                    if (status != EI_Status.EIS_Normal)
                    {
                        AppManager.LogInfo("ERROR: Can't create dicom image - " + status + " " + FileName);
                        _dicomImage.Dispose();
                        _dicomImage = null;
                        // _dicomImage is left null, so the next call tries to decode again.
                        return null;
                    }
                    _dicomImageFrame = frameIndex;
                    if (_pixelMin == float.MinValue)
                    {
                        double min = 0, max = 0;
                        _dicomImage.getMinMaxValues(ref min, ref max, 0);
                        _pixelMin = (float)min;
                        _pixelMax = (float)max;
                    }
                }

                if (DefaultWindowLevel == null)
                {
                    CreateWindowLevelList();
                }

                // The VOI LUT, or emulation, takes the place of window settings. With emulation,
                // the window is applied to the 8-bit rendered pixels further down; an image
                // without a window (colour) renders as it is.
                if (_useVoiLut)
                {
                    _dicomImage.setVoiLut(0, EL_BitsPerTableEntry.ELM_IgnoreValue);
                }
                else if (!_emulateWL && CurrentWindowLevel != null)
                {
                    double wc = 0, ww = 0;

                    // Window priority runs from a pending window, to clamped mode with a maximum
                    // above 255, to the image's first stored window. Otherwise the window DCMTK
                    // already holds is kept.
                    if (TempWindowLevel != null)
                    {
                        CurrentWindowLevel.Init(TempWindowLevel.Center, TempWindowLevel.Width, TempWindowLevel.IsShift);
                        _dicomImage.setWindow(CurrentWindowLevel.Center, CurrentWindowLevel.Width);
                        TempWindowLevel = null;
                    }
                    else if (Info.IsClampedMode && _pixelMax > 255f)
                    {
                        // The width is a quarter of the pixel range, so min 0 and max 4095 give
                        // (4095 − 0 + 1) × 0.25 = 1024, centred at 0.
                        CurrentWindowLevel.Init(0, (_pixelMax - _pixelMin + 1) * 0.25f, false);
                        _dicomImage.setWindow(CurrentWindowLevel.Center, CurrentWindowLevel.Width);
                    }
                    else if (_dicomImage.getWindowCount() > 0)
                    {
                        _dicomImage.setWindow(0);
                    }

                    // With no active window, the full range is used. For example, min −1024 and
                    // max 3071 give a centre of (−1024 + 3071 + 1) / 2 = 1024 and a width of 4096.
                    if (_dicomImage.getWindow(ref wc, ref ww) == 0)
                    {
                        wc = (_pixelMin + _pixelMax + 1) / 2;
                        ww = _pixelMax - _pixelMin + 1;
                    }
                    CurrentWindowLevel.Init((float)wc, (float)ww, false);
                }

                var imageData = GetImagePixels(_dicomImage);
                if (imageData != null)
                {
                    // In emulation mode the pending window is applied by ProcessWLPixels to the
                    // already rendered 8-bit pixels, not by DCMTK.
                    if (_emulateWL && TempWindowLevel != null)
                    {
                        CurrentWindowLevel.Init(TempWindowLevel.Center, TempWindowLevel.Width, TempWindowLevel.IsShift);
                        TempWindowLevel = null;
                        ProcessWLPixels(imageData, true, CurrentWindowLevel.Center, CurrentWindowLevel.Width);
                    }
                    // Width and Height come from the rendered image, and the PixelData getter uses
                    // them to size its buffer.
                    Width = imageData.Width;
                    Height = imageData.Height;
                }

                return imageData;
            }
        }

        /// <summary>
        /// Loads annotations only once, whereas LoadAnnotations always clears GraphTools and reads
        /// them again from each storage.
        /// </summary>
        public void CheckAnnotations(List<DicomStorage> storages)
        {
            if (!_annotationsChecked)
                LoadAnnotations(storages);
        }

        public void LoadAnnotations(List<DicomStorage> storages)
        {
            GraphTools.Clear();
            if (storages != null)
            {
                foreach (var storage in storages.ToArray())
                {
                    storage.ReadAnnotations(this);
                }
            }
            _annotationsChecked = true;
        }

        /// <summary>
        /// Releases the cached pixel buffer and the decoded image after the base cleanup, nulling
        /// both fields.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (_pixelData != null)
            {
                _pixelData.Dispose();
                _pixelData = null;
            }
            if (_dicomImage != null)
            {
                _dicomImage.Dispose();
                _dicomImage = null;
            }
        }
    }
}
