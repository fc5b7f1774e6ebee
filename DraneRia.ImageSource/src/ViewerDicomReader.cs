/*
 * Wraps one DICOM file for a WPF viewer: the dataset is loaded lazily through DCMTK.NET, frames
 * are rendered into frozen BitmapSource objects, and window/level state is kept between renders.
 * GetFrame builds a DicomImage for the requested frame, runs the one-time window preset setup,
 * applies any pending window change, copies pixels into a pinned managed buffer and caches the
 * bitmap with its frame index. SetWindowLevel and ResetWindowLevel only queue a TempWindowLevel,
 * which the next GetFrame applies through DCMTK or, in emulated mode, by remapping the 8-bit
 * pixels itself. Stored annotations are turned into GraphTool objects by AnnotationTranslator, and
 * FreeInstances releases the native objects so that the next dataset access reloads the file.
 */
using DCMTK.NET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using DraneRia.ImageSource.Dicom;
using System.Windows.Media;
using DraneRia.ImageSource.Graph;

namespace DraneRia.ImageSource
{
    public class ViewerDicomSource : ViewerImageSource
    {
        private DcmFileFormat _format; 
        /// <summary>
        /// Set once a load fails, after which CreateDataSet returns at once and Dataset keeps
        /// returning null instead of retrying.
        /// </summary>
        private bool _datasetError;
        private DcmDataset _dataset;
        private DicomRegionList _regionList;
        /// <summary>
        /// Makes CreateWindowLevelList run only once for this source.
        /// </summary>
        private bool _wasWLinitialization;
        private DicomImage _dicomImage;
        /// <summary>
        /// Frame index that _image belongs to; it starts at 0 and is updated only after a
        /// successful render.
        /// </summary>
        private int _dicomImageIndex;

        private FrameInfo _frameInfo;
        private SyncReferenceInfo _syncRefInfo;

        /// <summary>
        /// GetFrame and GetDefaultImage lock on this object, so a render never overlaps the
        /// swapping of the cached DicomImage.
        /// </summary>
        private object _syncLock = new object();

        public static void Init()
        {
            Utility.DecodersRegister();
        }
        
        /// <summary>
        /// Consulted only when DCMTK cannot compute a window for the image; true selects the
        /// managed pixel remapping in GetFrame.
        /// </summary>
        public static bool EmulateWindowLevel { get; set; }

        public DicomCalibration Calibration { get; set; }
        
        public List<GraphTool> GraphTools { get; private set; }
        public bool GraphToolNeedSave { get; set; }

        public ViewerDicomSource(string fileName)
            : base(fileName)
        {
            this.CurrentWindowLevel = null;
            this.GraphToolNeedSave = false;
            this.GraphTools = new List<GraphTool>();
        }
        /// <summary>
        /// A failed render of frame 0 is reported through HandleException and replaced by the
        /// FakeBitmap placeholder, so _image is never left unset here.
        /// </summary>
        protected override void CreateImage()
        {
            try
            {
                this._image = this.GetFrame(0);
            }
            catch (Exception ex)
            {
                HandleException(this, ex);
                this._image = FakeBitmap;
            }
        }

        private void CreateDataSet()
        {
            if (this._datasetError)
            {
                return;
            }

            this._format = new DcmFileFormat();

            // loadCondition is cleared after a good load so that the exception text carries
            // DCMTK's message only when the load itself failed.
            OFCondition loadCondition =  null;

            loadCondition = this._format.loadFile(this.FileName);
            if (loadCondition != null && loadCondition.good())
            {
                loadCondition = null;
                this._dataset = this._format.getDataset();

                // An empty dataset counts as no dataset and leads to the exception below.
                if (this._dataset != null && this._dataset.isEmpty())
                {
                    this._dataset = null;
                }
            }

            if (this._dataset == null)
            {
                this._datasetError = true;
                // Only the first failing attempt throws; later calls see _datasetError and return
                // silently.
                throw new Exception("Can't get dataset of Dicom file" + (loadCondition != null ? " - " + loadCondition.text() : ""));
            }
        }

        #region Presets Methods

        /// <summary>
        /// The first access may throw if loading fails; later accesses after such a failure return
        /// null.
        /// </summary>
        public DcmDataset Dataset { get { if (this._dataset == null) this.CreateDataSet(); return this._dataset; } }

        public DicomRegionList RegionList { get { if (this._regionList == null) this._regionList = DicomRegionList.CreateDicomRegionList(this.Dataset); return this._regionList; } }

        public bool IsWindowLevelEmulated { get; private set; }

        public WindowLevelInfo DefaultWindowLevel { get; private set; }
        /// <summary>
        /// The window actually applied to the cached DicomImage; GetFrame refreshes it from DCMTK
        /// after each render.
        /// </summary>
        public WindowLevelInfo CurrentWindowLevel { get; private set; }
        /// <summary>
        /// A pending window change that the next GetFrame applies and then clears.
        /// </summary>
        public WindowLevelTemp TempWindowLevel { get; private set; }

        public WindowLevelItem[] WindowLevelList { get; private set; }

        public ushort LargestPixelValue { get; private set; }

        /// <summary>
        /// Builds presets from the file's multi-valued window tags, pairing entries by index up to
        /// the shorter list; if either of the first two lookups fails, WindowLevelList stays null.
        /// Values are truncated to int, and unnamed entries get "DEFAULT" when there is one and
        /// "DEFAULT 0", "DEFAULT 1" when there are two.
        /// </summary>
        private void CreateWindowLevelPresets()
        {            
            this.WindowLevelList = null;

            string tagValue = null;
            if (this.Dataset.findAndGetString(new DcmTagKey(0x0028, 0x1050), ref tagValue).bad())
            {
                return;
            }
            
            double[] windowCenters = DicomUtils.GetArray(tagValue, 0);

            if (this.Dataset.findAndGetString(new DcmTagKey(0x0028, 0x1051), ref tagValue).bad())
            {
                return;
            }

            double[] windowWidths = DicomUtils.GetArray(tagValue, 0);

            this.Dataset.findAndGetString(new DcmTagKey(0x0028, 0x1055), ref tagValue);
            string[] presetNames = DicomUtils.GetStrValues(tagValue);

            int wcLength = windowCenters != null ? windowCenters.Length : 0;
            int wwLegth = windowWidths != null ? windowWidths.Length : 0;

            int length = Math.Min(wcLength, wwLegth);
            if (length == 0)
            {
                return;
            }

            this.WindowLevelList = new WindowLevelItem[length];

            for (int i = 0; i < length; i++)
            {
                this.WindowLevelList[i] = new WindowLevelItem()
                {
                    WindowCenter = (int)windowCenters[i],
                    WindowWidth = (int)windowWidths[i],
                    PresetName = presetNames != null && presetNames.Length > i
                        ? presetNames[i]
                        : ("DEFAULT" + (this.WindowLevelList.Length > 1 ? " " + i : ""))
                };
            }
        }

        /// <summary>
        /// Needs _dicomImage to exist, which GetFrame guarantees before calling. setMinMaxWindow
        /// also changes the image's current window, but GetFrame sets the window again afterwards.
        /// </summary>
        private void CreateWindowLevelList()
        {
            if (this._wasWLinitialization)
            {
                return;
            }
            
            this.CreateWindowLevelPresets();

            double wc = 0, ww = 0;
            bool attributeWasSet = 
                this._dicomImage.setMinMaxWindow() != 0 &&
                this._dicomImage.getWindow(ref wc, ref ww) == 1;

            // When DCMTK cannot compute a window and emulation is on, any file presets are
            // replaced by one 128/256 entry spanning the 0–255 byte range; with emulation off,
            // file presets are kept and none is invented.
            if (!attributeWasSet || this.WindowLevelList == null)
            {
                if (!attributeWasSet)
                {
                    this.IsWindowLevelEmulated = ViewerDicomSource.EmulateWindowLevel;
                    ww = 256;
                    wc = 128;
                }
                if (attributeWasSet || this.IsWindowLevelEmulated)
                {
                    this.WindowLevelList = new WindowLevelItem[] 
                    {                        
                        new WindowLevelItem() 
                        {   
                            PresetName = "DEFAULT", 
                            WindowCenter = (int)wc, 
                            WindowWidth = (int)ww
                        }
                    };
                }
            }

            if (this.WindowLevelList != null)
            {
                // Two separate objects, so later changes to CurrentWindowLevel leave the default
                // untouched for ResetWindowLevel.
                this.DefaultWindowLevel = new WindowLevelInfo() { Center = this.WindowLevelList[0].WindowCenter, Width = this.WindowLevelList[0].WindowWidth };
                this.CurrentWindowLevel = new WindowLevelInfo() { Center = this.WindowLevelList[0].WindowCenter, Width = this.WindowLevelList[0].WindowWidth };
            }

            ushort tempVal = 0;

            // If the first tag is missing, the second is read as a bit count: 12 gives (1 << 12) -
            // 1 = 4095, and a failed lookup leaves 0, which gives 0.
            if (this.Dataset.findAndGetUint16(new DcmTagKey(0x0028, 0x0107), ref tempVal).bad())
            {
                this.Dataset.findAndGetUint16(new DcmTagKey(0x0028, 0x0101), ref tempVal);
                tempVal = (ushort)((1 << tempVal) - 1);
            }
            this.LargestPixelValue = tempVal;

            this._wasWLinitialization = true;
        }

        /// <summary>
        /// The packed key is split with DicomTags helpers; null comes back when the tag has no
        /// value or the dataset is unavailable after an earlier failed load.
        /// </summary>
        public string GetTagValue(uint tagKey)
        {
            string tagValue = null;
            DcmTagKey tagKeyObj
                = new DcmTagKey(DicomTags.GetTagGroup(tagKey), DicomTags.GetTagElement(tagKey));

            if (this.Dataset != null && this.Dataset.tagExistsWithValue(tagKeyObj))
            {
                this.Dataset.findAndGetString(tagKeyObj, ref tagValue);
            }
            return tagValue;
        }

        #endregion

        #region Get frame method

        /// <summary>
        /// Renders the image's current window into a Gray8 buffer for monochrome images and Bgr24
        /// otherwise. Rows are padded to 32-bit boundaries: width 101 gives (808 + 31 &amp; ~31) /
        /// 8 = 104 bytes for Gray8 and (2424 + 31 &amp; ~31) / 8 = 304 bytes for Bgr24.
        /// </summary>
        private DicomImageData GetImagePixels(DicomImage dicomImage)
        {
            PixelFormat pixelFormat = dicomImage.isMonochrome() != 0 
                ? PixelFormats.Gray8 
                : PixelFormats.Bgr24;
            
            int width = (int)dicomImage.getWidth();
            int height = (int)dicomImage.getHeight();
            int stride = (width * pixelFormat.BitsPerPixel + 31 & ~31) / 8;
            
            uint buffSize = (uint)(stride * height);
            byte[] pixelData = new byte[buffSize];

            uint actualBuffSize = 0;
            
            // The array is pinned so native code can write into it; it is unpinned right after the
            // call.
            GCHandle pixelDataPin = GCHandle.Alloc(pixelData, GCHandleType.Pinned);
            
            IntPtr pixelDataIntPtr = pixelDataPin.AddrOfPinnedObject();
            if (pixelDataIntPtr != IntPtr.Zero)
            {
                try
                {
                    actualBuffSize = dicomImage.createWindowsDIB(
                                        pixelDataIntPtr,
                                        buffSize,
                                        0,
                                        pixelFormat.BitsPerPixel,
                                        0,
                                        1);
                }
                catch (Exception ex)
                {
                    HandleException(this, ex);
                    actualBuffSize = 0;
                }
            }

            pixelDataPin.Free();

            // Null unless the native call reported exactly the computed size, which also covers a
            // failed pin or an exception, where the size stays 0.
            return buffSize != actualBuffSize ? null : new DicomImageData()
            {
                Width = width,
                Height = height,
                Stride = stride,
                PixelFormat = pixelFormat,
                Pixels = pixelData
            };
        }

        private DicomImage GetDicomImage(int index)
        {
            ushort samplesPerPixel = 0;
            this.Dataset.findAndGetUint16(new DcmTagKey(0x0028, 0x0002), ref samplesPerPixel);

            // For images with more than one sample per pixel, the missing tag is inserted into the
            // shared dataset with value 0, so later readers of Dataset see it too.
            if (samplesPerPixel > 1 && !this.Dataset.tagExistsWithValue(new DcmTagKey(0x0028, 0x0006)))
            {
                this.Dataset.putAndInsertUint16(new DcmTag(0x0028, 0x0006), 0);
            }

            // Requests a single frame starting at index, with partial access to the pixel data.
            DicomImage dicomImage = new DicomImage(this.Dataset,
                E_TransferSyntax.EXS_Unknown,
                _const.CIF_UsePartialAccessToPixelData,
                (uint)index, 1);

            return dicomImage.getStatus() == EI_Status.EIS_Normal
                ? dicomImage
                : null;
        }

        /// <summary>
        /// Renders a frame with the first stored window, or the min/max window, without touching
        /// _image, the cached DicomImage or any window state. The DicomImage is disposed before
        /// BitmapSource.Create, as the pixels are already in a managed array.
        /// </summary>
        public BitmapSource GetDefaultImage(int index)
        {
            lock (this._syncLock)
            {
                DicomImage dicomImage = this.GetDicomImage(index);
                if (dicomImage == null)
                {
                    return null;
                }

                try
                {
                    if (dicomImage.getWindowCount() == 0 || dicomImage.setWindow(0) != 1)
                    {
                        dicomImage.setMinMaxWindow();
                    }

                    DicomImageData dicomImageData = this.GetImagePixels(dicomImage);
                    dicomImage.Dispose();

                    return BitmapSource.Create(dicomImageData.Width,
                        dicomImageData.Height,
                        96, 96,
                        dicomImageData.PixelFormat,
                        null,
                        dicomImageData.Pixels,
                        dicomImageData.Stride);
                }
                catch (Exception ex)
                {
                    dicomImage.Dispose();
                    throw ex;
                }
            }
        }

        public BitmapSource GetFrame(int index)
        {
            lock (this._syncLock)
            {
                // Cache hit: same frame, a bitmap exists and no window change is pending.
                if (this._dicomImageIndex == index && this._image != null && this.TempWindowLevel == null)
                {
                    return this._image;
                }

                // Switching frames disposes the previous frame's DicomImage before building the
                // new one.
                if (this._dicomImageIndex != index && this._dicomImage != null)
                {
                    this._dicomImage.Dispose();
                    this._dicomImage = null;
                }

                if (this._dicomImage == null)
                {
                    this._dicomImage = this.GetDicomImage(index);
                }

                if (this._dicomImage == null)
                {
                    HandleException(this, new Exception("Can't create DICOM image"));
                    return FakeBitmap;
                }

                if (this.DefaultWindowLevel == null)
                {
                    this.CreateWindowLevelList();
                }

                if (!this.IsWindowLevelEmulated)
                {
                    bool wlWasSet = false;
                    if (this.TempWindowLevel != null)
                    {   
                        if (this.CurrentWindowLevel != null)
                        {
                            // IsShift makes the pending values relative to the current window:
                            // current 40/400 with a shift of 10/50 sets 50/450.
                            wlWasSet =
                                this._dicomImage.setWindow(
                                    (this.TempWindowLevel.IsShift ? this.CurrentWindowLevel.Center : 0) +
                                        this.TempWindowLevel.Center,
                                    (this.TempWindowLevel.IsShift ? this.CurrentWindowLevel.Width : 0) +
                                        this.TempWindowLevel.Width) == 1;
                        }
                    }
                    else
                    {
                        // Without a pending change, each render re-applies the first stored window
                        // or the min/max window.
                        wlWasSet =
                            (this._dicomImage.getWindowCount() > 0 && this._dicomImage.setWindow(0) == 1)
                            ||
                            this._dicomImage.setMinMaxWindow() != 0;   
                    }

                    this.TempWindowLevel = null;
                    double center = 0, width = 0;

                    // CurrentWindowLevel mirrors what DCMTK reports as actually applied, whatever
                    // was requested.
                    if (this._dicomImage.getWindow(ref center, ref width) == 1)
                    {
                        this.CurrentWindowLevel.Center = (int)center;
                        this.CurrentWindowLevel.Width = (int)width;
                    }

                    // If neither path succeeded, the last known current window is tried again.
                    if (!wlWasSet && this.CurrentWindowLevel != null)
                    {   
                        this._dicomImage.setWindow(
                            this.CurrentWindowLevel.Center,
                            this.CurrentWindowLevel.Width);
                    }
                }

                DicomImageData dicomImageData = this.GetImagePixels(this._dicomImage);

                if (dicomImageData == null)
                {
                    // A DicomImage of a frame other than the cached one is not kept after a
                    // failed render.
                    if (this._dicomImageIndex != index)
                    {
                        this._dicomImage.Dispose();
                        this._dicomImage = null;
                    }
                    HandleException(this, new Exception("Can't get pixel data"));
                    return FakeBitmap;
                }

                // Emulated mode applies the pending window to the 8-bit output itself, and only on
                // a render that has one. With center 100 and width 101, c = 49.5 and c2 = 149: a
                // byte of 49 becomes 0, 150 becomes 255, and 100 becomes (0.5 / 100 + 0.5) * 255,
                // stored as 128.
                if (this.IsWindowLevelEmulated && this.TempWindowLevel != null)
                {
                    this.CurrentWindowLevel.Width = (this.TempWindowLevel.IsShift ? this.CurrentWindowLevel.Width : 0) + this.TempWindowLevel.Width;
                    this.CurrentWindowLevel.Center = (this.TempWindowLevel.IsShift ? this.CurrentWindowLevel.Center : 0) + this.TempWindowLevel.Center;
                    this.TempWindowLevel = null;

                    double c = this.CurrentWindowLevel.Center - 0.5 - (this.CurrentWindowLevel.Width - 1) / 2;
                    int c2 = (int)(this.CurrentWindowLevel.Center - 0.5 + (this.CurrentWindowLevel.Width - 1) / 2);

                    unsafe
                    {
                        fixed (byte* pixelsPtr = dicomImageData.Pixels)
                        {
                            // The loop covers the whole buffer, including row padding and every
                            // colour byte of Bgr24 data.
                            for (int i = 0; i < dicomImageData.Pixels.Length; i++)
                            {
                                if (pixelsPtr[i] <= c)
                                {
                                    pixelsPtr[i] = 0;
                                    continue;
                                }
                                if (pixelsPtr[i] > c2)
                                {
                                    pixelsPtr[i] = 255;
                                    continue;
                                }

                                pixelsPtr[i] =
                                    (byte)(((pixelsPtr[i] - (this.CurrentWindowLevel.Center - 0.5)) / (this.CurrentWindowLevel.Width - 1) + 0.5) * 255 + 0);
                            }
                        }
                    }
                }

                this._image =
                    BitmapSource.Create(
                        dicomImageData.Width,
                        dicomImageData.Height,
                        96, 96,
                        dicomImageData.PixelFormat,
                        null,
                        dicomImageData.Pixels,
                        dicomImageData.Stride);
                
                this.Width = (int)this._image.Width;
                this.Height = (int)this._image.Height;

                // Freezing makes the bitmap read-only so WPF can use it from other threads.
                this._image.Freeze();                
                
                // The index is recorded only after success, so a failed render never marks a frame
                // as cached.
                this._dicomImageIndex = index;

                return this._image;
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Built on first access from Dataset and kept until the source is discarded.
        /// </summary>
        public FrameInfo FrameInfo
        {
            get 
            {
                if (this._frameInfo == null)
                {
                    this._frameInfo = new FrameInfo(this.Dataset);
                }
                return this._frameInfo;
            }
        }

        public SyncReferenceInfo SyncReferenceInfo
        {
            get
            {
                if (this._syncRefInfo == null)
                {
                    this._syncRefInfo = new SyncReferenceInfo(this.Dataset);
                }
                return this._syncRefInfo;
            }
        }
        #endregion

        #region Set Window Level Methods

        /// <summary>
        /// Queues the default as an absolute change only when the current window differs; otherwise
        /// the pending change is cleared and the next GetFrame can return the cached bitmap.
        /// Nothing is redrawn until GetFrame runs.
        /// </summary>
        public void ResetWindowLevel()
        {
            this.TempWindowLevel = null;

            if (this.CurrentWindowLevel != null && this.DefaultWindowLevel != null)
            {
                if (this.CurrentWindowLevel.Center != this.DefaultWindowLevel.Center 
                    || this.CurrentWindowLevel.Width != this.DefaultWindowLevel.Width)
                {
                    this.TempWindowLevel = new WindowLevelTemp()
                    {
                        Center = this.DefaultWindowLevel.Center,
                        Width = this.DefaultWindowLevel.Width,
                        IsShift = false
                    };
                }
            }
        }

        /// <summary>
        /// Returns false when nothing would change, that is, an append of 0/0 or an absolute value
        /// equal to the current window. The pending value is seeded from the current window, so
        /// appends accumulate: from 40/400, appending 5/10 twice gives 50/420.
        /// </summary>
        public bool SetWindowLevel(int center, int width, bool append)
        {
            if ((center == 0 && width == 0 && append != false)
                || (!append && this.CurrentWindowLevel != null && this.CurrentWindowLevel.Center == center && this.CurrentWindowLevel.Width == width))
            {
                return false;
            }            
            if (this.TempWindowLevel == null)
            {
                this.TempWindowLevel = new WindowLevelTemp();

                if (this.CurrentWindowLevel != null)
                {
                    this.TempWindowLevel.Center = this.CurrentWindowLevel.Center;
                    this.TempWindowLevel.Width = this.CurrentWindowLevel.Width;
                    this.TempWindowLevel.IsShift = false;
                }
            }            
            this.TempWindowLevel.Center = (append ? this.TempWindowLevel.Center : 0) + center;
            this.TempWindowLevel.Width = (append ? this.TempWindowLevel.Width : 0) + width;
            // With a current window known, the accumulated value is absolute; IsShift stays true
            // only for appends made before any window exists.
            this.TempWindowLevel.IsShift = this.CurrentWindowLevel != null ? false : append;
            return true;
        }

        #endregion

        #region Annotations

        private bool _annotationsChecked;

        public DicomFileInfo Info { get; set; }

        public void CheckAnnotations(List<DicomStorage> storages)
        {
            // The flag is set even for null or empty storages, so only the first call can load
            // anything; LoadAnnotations can be called directly to reload.
            if (_annotationsChecked)
                return;

            _annotationsChecked = true;

            if (storages != null && storages.Any())
                LoadAnnotations(storages);
        }

        public void LoadAnnotations(List<DicomStorage> storages)
        {
            // Replaces the tool list; each storage reads its annotations from this file's dataset,
            // and object kinds AnnotationTranslator does not know are dropped.
            GraphTools.Clear();

            if (storages != null)
            {
                foreach (var s in storages)
                {
                    var g = AnnotationTranslator.ToTile(s.ReadAnnotations(Dataset), this);
                    if (g.Any())
                        GraphTools.AddRange(g);
                }
            }
        }

        #endregion

        /// <summary>
        /// The cached bitmap, region list and frame info are kept; because _dataset is null again,
        /// the next Dataset access reloads the file.
        /// </summary>
        public void FreeInstances()
        {
            if (this._dataset != null)
            {
                this._dataset.Dispose();
                this._dataset = null;
            }

            if (this._format != null)
            {
                this._format.Dispose();
                this._format = null;
            }

            if (this._dicomImage != null)
            {
                this._dicomImage.Dispose();
                this._dicomImage = null;
            }
        }

        #region Dispose Method

        protected override void Dispose(bool disposing)
        {
            // Native objects are released whatever the value of disposing.
            FreeInstances();
        }
        #endregion
    }

    internal static class AnnotationTranslator
    {
        public static IEnumerable<DicomAnnotationGraphObject> ToDicom(IEnumerable<GraphTool> tools)
        {
            var res = new List<DicomAnnotationGraphObject>();

            // Only annotation tools contribute, and a null result from GetDicomObjects counts as
            // no objects.
            foreach (var tool in tools.Where(t => t.ToolType == ToolType.Annotations))
                res.AddRange(tool.GetDicomObjects() ?? new List<DicomAnnotationGraphObject>());

            return res;
        }

        /// <summary>
        /// Maps the four supported annotation kinds to tools marked with true; any other kind
        /// returns null.
        /// </summary>
        public static GraphTool ToTile(DicomAnnotationGraphObject obj, ViewerDicomSource image)
        {
            if (obj is DicomAnnotationPolyLine)
                return new PolyLineGraphTool(image, (obj as DicomAnnotationPolyLine).Points, true);
            if (obj is DicomAnnotationEllipse)
                return new EllipseGraphTool(image, (obj as DicomAnnotationEllipse).TopLeft, (obj as DicomAnnotationEllipse).BottomRight, true);
            if (obj is DicomAnnotationText)
                return new TextGraphTool(image,
                    (obj as DicomAnnotationText).AnchorPoint,
                    (obj as DicomAnnotationText).AlignmentX,
                    (obj as DicomAnnotationText).AlignmentY,
                    (obj as DicomAnnotationText).TextValue,
                    true);
            if (obj is DicomAnnotationPoint)
                return new PointGraphTool(image, (obj as DicomAnnotationPoint).Point, true);

            return null;
        }

        public static IEnumerable<GraphTool> ToTile(IEnumerable<DicomAnnotationGraphObject> objects, ViewerDicomSource image)
        {
            // The result is lazy, so each enumeration runs the conversion again and creates new
            // tool objects.
            return objects.Select(x => AnnotationTranslator.ToTile(x, image)).Where(x => x != null);
        }
    }
}
