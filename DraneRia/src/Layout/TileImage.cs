/*
 * Holds the display state of one series image in a viewer tile: its source, trimming, view
 * transform, brightness, contrast, negative and fusion settings, and the overlay texts drawn over
 * it. The constructor only copies cheap values from the series image, and Init, which runs once
 * because of the Initialized flag, checks the image and builds frame counts, patient-orientation
 * labels, alignment and TextLines through InitOverlays. Frame serves either a cached fused bitmap
 * or the plain frame, and never returns null. The transform is filled in lazily by the Check… and
 * SetDefaultTransformation methods through StartupTranformartor. OverlayImage is released under
 * OverlayImageLock by ClearImages and Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using DraneRia.Images;
using DraneRia.ViewModels;
using DraneRia.Layout.Elements;

namespace DraneRia.Layout
{
    public class TileImage : IDisposable
    {
        public float FusionWidth;
        public System.Drawing.Image OverlayImage { get; set; }
        public int ImageIndex { get; private set; }
        public int SeriesCount { get; private set; }
        public ViewerImageSource ImageSource { get; private set; }
        public DateTime CreateDate { get; private set; }
        public List<DrawTextInfo> TextLines { get; private set; }
        public string[] Positions { get; private set; }
        public TileImageAlign ImageAlign { get; private set; }
        public bool Trimming { get; private set; }
        public int TrimX { get; private set; }
        public int TrimY { get; private set; }
        public int TrimWidth { get; private set; }
        public int TrimHeight { get; private set; }
        public bool Initialized { get; private set; }
        /// <summary>
        /// Indicates that the image has been initialized with a default transform
        /// </summary>
        public bool DefaultTransform { get; set; }
        public ImageTransformation Transformation { get; set; }
        /// <summary>
        /// Calls CheckImage first in every case. The transform is rebuilt only when one already
        /// exists and the source reports its image as not yet created: a startup transform is
        /// computed for the given size, the current matrix is applied on top of it, and
        /// DefaultTransform is cleared.
        /// </summary>
        public void CheckTempTransformation(double @width, double @height)
        {
            ImageSource.CheckImage();
            if (Transformation != null)
            {
                if (!ImageSource.IsImageCreated)
                {
                    var newTransform = StartupTranformartor.CalculateTransformation(this, @width, @height);
                    newTransform.ApplyTransform(Transformation.CurrentTransform); //only to get the initial slice thickness scaling applied. not the user transforms at the moment
                    Transformation = newTransform;
                    DefaultTransform = false;
                }
            }
        }
        /// <summary>
        /// A transform flagged as default is thrown away, so a fresh one is computed for the new
        /// width and height. For example, a flagged transform with size 800x600 is set to null, and
        /// SetDefaultTransformation then recomputes it for 800x600.
        /// </summary>
        public void CheckCustomTransformation(double width, double height)
        {
            if (DefaultTransform)
            {
                Transformation = null;
            }
            // Cleared even when a custom transform is kept, so after this call the transform never
            // counts as default.
            DefaultTransform = false;
            if (Transformation == null)
            {
                SetDefaultTransformation(width, height);
            }
        }
        /// <summary>
        /// Sets the transform to the default transform for that image
        /// </summary>
        public void SetDefaultTransformation(double width, double height)
        {
            Transformation = StartupTranformartor.CalculateTransformation(this, width, height);
        }
        public bool ShowOverlays { get; set; }

        int _brightness = 0;
        /// <summary>
        /// Values are clamped to the range -255 to 255, so 300 becomes 255 and -400 becomes -255.
        /// </summary>
        public int Brightness
        {
            get { return _brightness; }
            set
            {
                if (value < -255)
                {
                    _brightness = -255;
                }
                else if (value > 255)
                {
                    _brightness = 255;
                }
                else
                {
                    _brightness = value;
                }
            }
        }

        int _contrast = 0;
        /// <summary>
        /// Clamped the same way as Brightness: setting 1000 stores 255.
        /// </summary>
        public int Contrast
        {
            get { return _contrast; }
            set
            {
                if (value < -255)
                {
                    _contrast = -255;
                }
                else if (value > 255)
                {
                    _contrast = 255;
                }
                else
                {
                    _contrast = value;
                }
            }
        }

        public bool Negative { get; set; }

        public FusionLut Fusion { get; private set; }
        public byte FusionWeight { get; private set; }
        public short MaxPixelPercent { get; private set; }
        /// <summary>
        /// Returns false and drops the cache for FusionLut.None. It also returns false for
        /// non-DICOM sources and when no fusion mask is found, and in those cases Fusion is left
        /// unchanged. Weight is capped at 100 and maxPixelPercent at 10000. The cache is cleared
        /// only when one of the three stored values actually changes, so repeating the same call
        /// keeps the cached bitmap.
        /// </summary>
        public bool SetFusion(FusionLut fusion, byte weight, short maxPixelPercent)
        {
            if (fusion == FusionLut.None)
            {
                Fusion = FusionLut.None;
                _fusionCache = null;
                return false;
            }
            if (ImageSource is ViewerDicomSource)
            {
                FusionImage = FusionTool.GetFusionMask(ImageSource as ViewerDicomSource);
                if (FusionImage != null)
                {
                    if (weight > 100)
                    {
                        weight = 100;
                    }
                    if (maxPixelPercent > 10000)
                    {
                        maxPixelPercent = 10000;
                    }
                    if (Fusion != fusion || FusionWeight != weight || MaxPixelPercent != maxPixelPercent)
                    {
                        Fusion = fusion;
                        FusionWeight = weight;
                        MaxPixelPercent = maxPixelPercent;
                        _fusionCache = null;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The fused bitmap reused by Frame. It is cleared by SetFusion on a change or on None, and
        /// by Dispose.
        /// </summary>
        private BitmapSource _fusionCache;

        /// <summary>
        /// A single effect instance that GetEffect refills and hands out on every call.
        /// </summary>
        private BrightContrastEffect _brightContrastEffect = new BrightContrastEffect();

        public int FrameCount { get; private set; }

        public int FrameRate { get; private set; }

        public int FrameIndex { get; set; }

        /// <summary>
        /// The colored image used for fusing
        /// </summary>
        public ViewerDicomSource FusionImage { get; private set; }

        //The new  image
        public BitmapSource Frame
        {
            // The fused path is taken only for DICOM sources with a fusion LUT and a weight above
            // zero. While the source has a TempWindowLevel, the fused image is rebuilt on every
            // read, so the temporary level shows. Without a temporary level, the cached image is
            // reused.
            get
            {
                if (ImageSource is ViewerDicomSource && Fusion != FusionLut.None && FusionWeight > 0)
                {
                    var dicom = ImageSource as ViewerDicomSource;
                    if (_fusionCache == null || dicom.TempWindowLevel != null)
                    {
                        if (FusionImage == null)
                        {
                            FusionImage = FusionTool.GetFusionMask(dicom); //use the 8 bit image not a 16 bit one
                            if (FusionImage == null)
                            {
                                // Switching fusion off here makes later reads skip the fused path
                                // instead of searching for the mask again.
                                Fusion = FusionLut.None;
                            }
                        }
                        if (FusionImage != null)
                        {
                            _fusionCache = dicom.GetFusionImage(Fusion, FusionWeight, FusionImage, MaxPixelPercent);
                        }
                    }

                    if (_fusionCache != null) //can fail if window is lvl out of bounds and other stuff
                    {
                        return _fusionCache;
                    }
                }
                return GetFrame(this.FrameIndex);
            }
        }

        /// <summary>
        /// The attribute lets the catch also receive corrupted-state exceptions raised inside the
        /// source. Any failure is logged and turned into null. Non-DICOM sources ignore the index
        /// and return their single Image.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private BitmapSource GetImage(int index)
        {
            try
            {
                if (this.ImageSource is ViewerDicomSource)
                {
                    var res= (ImageSource as ViewerDicomSource).GetFrame(index);

                    return res;
                }
                return this.ImageSource.Image;
            }
            catch (Exception ex)
            {
                AppManager.LogError("Init Image Frame", ex);
                return null;
            }
        }

        /// <summary>
        /// Replaces a null result with ViewerImageSource.FakeBitmap, so callers always get a
        /// bitmap.
        /// </summary>
        private BitmapSource GetFrame(int index)
        {
            return this.GetImage(index) ?? ViewerImageSource.FakeBitmap;
        }

        /// <summary>
        /// The length of the (M11, M21) vector of the matrix, which stays equal to a uniform zoom
        /// under rotation. For a zoom of 2 rotated 90°, M11 = 0 and M21 = -2, which gives 2.
        /// Returns 0 when no transform is set.
        /// </summary>
        public double Scale
        {
            get
            {
                if (this.Transformation == null)
                {
                    return 0;
                }
                else
                {
                    var m = this.Transformation.CurrentTransform;
                    return Math.Sqrt(m.Value.M11 * m.Value.M11 + m.Value.M21 * m.Value.M21);
                }
            }
        }

        public ImageSeriesModel ParentSeries { get; private set; }

        /// <summary>
        /// ClearImages disposes OverlayImage only while holding this lock.
        /// </summary>
        public object OverlayImageLock = new object();

        /// <summary>
        /// Copies trimming and the creation date from the series image, and takes ShowOverlays from
        /// the toolbar toggle. Negative starts on for dataset sources whose info requests default
        /// inversion. Initialized stays false until Init runs.
        /// </summary>
        public TileImage(ImageSeriesModel series, int index)
        {
            var image = series.Images[index];
            ImageIndex = index;
            SeriesCount=series.Images.Count;
            ParentSeries = series;
            ImageSource = image.ImageSource;
            this.CreateDate = image.CreateDate;

            ShowOverlays = AppManager.Instance.ToolbarViewModel.IsShowOverlayChecked;

            Trimming = image.Trimming;
            TrimX = image.TrimX;
            TrimY = image.TrimY;
            TrimWidth = image.TrimWidth;
            TrimHeight = image.TrimHeight;
            
            Initialized = false;

            Negative = image.ImageSource is ViewerDatasetSource && (image.ImageSource as ViewerDatasetSource).Info.IsDefaultInvert;
        }

        /// <summary>
        /// Pairs of labels for the x, y and z axes. Index xyz*2 gives the label for a positive
        /// direction, and the next index gives the label for a negative one.
        /// </summary>
        static String[] PatientPositions = new String[] { "RL", "LR", "AP", "PA", "IS", "SI" };

        /// <summary>
        /// Rounds the row and column direction cosines to whole numbers, so a component counts only
        /// when its magnitude exceeds about 0.5. Each axis then yields two characters, or two
        /// spaces when every component rounds to 0. For example, row (1,0,0) and column (0,-1,0)
        /// give "RL" + "PA" = "RLPA".
        /// </summary>
        private String GetPosition(ViewerDicomSource image)
        {
            int[] iop = new int[]{
            (int)Math.Round(image.Dicom3DInfo.RowIOP.X),
            (int)Math.Round(image.Dicom3DInfo.RowIOP.Y),
            (int)Math.Round(image.Dicom3DInfo.RowIOP.Z),
            (int)Math.Round(image.Dicom3DInfo.ColIOP.X),
            (int)Math.Round(image.Dicom3DInfo.ColIOP.Y),
            (int)Math.Round(image.Dicom3DInfo.ColIOP.Z)};

            string result = "";
            for (int axis = 0; axis < 2; ++axis)
            {
                string axisResult = null;
                for (int xyz = 0; xyz < 3; xyz++)
                {
                    int d = iop[axis * 3 + xyz];
                    if (d != 0)
                    {
                        if (axisResult != null)
                        {
                            // The first nonzero component wins. A second one stops the scan
                            // instead of replacing the label.
                            break;
                        }
                        else
                        {
                            axisResult = PatientPositions[xyz * 2 + (d < 0 ? 1 : 0)];
                        }
                    }
                }
                result += axisResult ?? "  ";
            }
            return result;
        }

        /// <summary>
        /// Text comes from OverlayConfig.GetText for this tile, and empty or null results are
        /// skipped. Each line is measured at size 12 with a black brush, while the real colour is
        /// stored separately in Color. Lines are limited to one line with ellipsis trimming.
        /// Entries are appended to TextLines, which must already exist.
        /// </summary>
        void FillTextLines(IEnumerable<OverlayLine> lines, TextAlignment textAlignment, Brush textColor, Typeface textTypeface)
        {
            var invariant = AppManager.Instance.Culture;
            foreach (var l in lines)
            {
                var p = AppManager.Instance.OverlayConfig.GetText(l, this);
                if (!String.IsNullOrEmpty(p))
                {
                    TextLines.Add(new DrawTextInfo()
                    {
                        Text = new FormattedText(
                        p,
                        invariant,
                        FlowDirection.LeftToRight,
                        textTypeface,
                        12,
                        Brushes.Black, 1)
                        {
                            TextAlignment = textAlignment,
                            Trimming = TextTrimming.CharacterEllipsis,
                            MaxLineCount = 1
                        },
                        Color = textColor,
                        Line = l.Line,
                        Lock = false,
                        Parent = l,
                        LateralityOnly = l.LateralityOnly
                    });
                }
            }
        }

        /// <summary>
        /// Calculates all necessary information about the overlay texts to be drawn
        /// Does not update any images. This is done when the image in the tile is refreshed
        /// </summary>
        public void InitOverlays()
        {
            // FrameRate is read only for multi-frame DICOM, so single-frame images keep their
            // previous value. Positions is set only when the source has position data. Each
            // character of the four-character label becomes a one-letter string, or null for a
            // space.
            var c = AppManager.Instance.OverlayConfig.Settings;
            if (ImageSource is ViewerDicomSource)
            {
                var dicom = ImageSource as ViewerDicomSource;
                FrameCount = dicom.Info.NumberOfFrames;
                if (FrameCount > 1)
                {
                    FrameRate = dicom.Info.FPS;
                }
                if (dicom.Dicom3DInfo.HasPositions)
                {
                    Positions = this.GetPosition(ImageSource as ViewerDicomSource).Select(t => (t !=  ' ' ? t.ToString() : null)).ToArray();
                }
                // Alignment is reset first, so it stays None unless the modality passes the group
                // filter. The left-laterality list is checked first and gives Right, so a
                // laterality found in both lists ends up Right.
                this.ImageAlign = TileImageAlign.None;
                if (ToolbarViewModel.CheckFilterItem(c.GroupModality, dicom.Info.Modality))
                {
                    if (ToolbarViewModel.CheckFilterItem(c.LeftAlignLaterality, dicom.Info.Laterality))
                    {
                        ImageAlign = TileImageAlign.Right;
                    }
                    else if (ToolbarViewModel.CheckFilterItem(c.RightAlignLaterality, dicom.Info.Laterality))
                    {
                        ImageAlign = TileImageAlign.Left;
                    }
                }
            }
            // Recreated on each call, so calling InitOverlays again does not duplicate lines.
            TextLines = new List<DrawTextInfo>();
            FillTextLines(c.Left, TextAlignment.Left, c.TColor, c.Typeface);
            FillTextLines(c.Right, TextAlignment.Right, c.TColor, c.Typeface);
            // The year line for historical series is centred, uses Line -1, is marked Lock, and
            // has no Parent.
            if (this.ParentSeries.IsHistorical && AppManager.Instance.OverlayConfig.Settings.HistoryView.HasFlag(HistoryViewConfigType.Year))
            {
                TextLines.Add(new DrawTextInfo() { Text = new FormattedText(
                    CreateDate.Year.ToString(),
                    AppManager.Instance.Culture,
                    FlowDirection.LeftToRight,
                    c.Typeface,
                    12,
                    c.YColor)
                { TextAlignment = TextAlignment.Center}, Color = c.YColor, Line = -1, Lock = true});
            }
        }

        public void Init()
        {
            if (!Initialized)
            {
                ImageSource.CheckImage();
                FrameIndex = 0;
                // Set to 1 before InitOverlays, which overwrites it for DICOM sources. Other
                // sources keep 1.
                FrameCount = 1;

                InitOverlays();

                Initialized = true;
            }
        }

        /// <summary>
        /// Returns the same shared instance every time, loaded with the current brightness,
        /// contrast and negative values.
        /// </summary>
        public ShaderEffect GetEffect()
        {
            _brightContrastEffect.Brightness = Brightness;
            _brightContrastEffect.Contrast = Contrast;
            _brightContrastEffect.Invert = Negative;
            return _brightContrastEffect;
        }

        public bool SetWindowLevel(float center, float width, bool append = false)
        {
            // Always false for non-DICOM sources. For DICOM sources the result comes from the
            // source.
            return ImageSource is ViewerDicomSource && (ImageSource as ViewerDicomSource).SetWindowLevel(center, width, append);
        }

        public bool HasWindowLevel()
        {
            var img = ImageSource as ViewerDicomSource;
            // True only for a DICOM source that has a File and a window level list.
            return img != null && img.File != null && img.Info.WindowLevelList != null;
        }
        /// <summary>
        /// Does nothing for non-DICOM sources.
        /// </summary>
        public void ResetWindowLevel()
        {
            var img = ImageSource as ViewerDicomSource;
            if (img != null)
            {
                img.ResetWindowLevel();
            }

        }

        /// <summary>
        /// Disposes the overlay bitmap and sets it to null, so repeated calls do no harm.
        /// </summary>
        public void ClearImages()
        {
            lock (OverlayImageLock)
            {
                if (OverlayImage != null)
                {
                    OverlayImage.Dispose();
                    OverlayImage = null;
                }
            }

        }

        public void Dispose()
        {
            // The cached bitmap is only dereferenced, because WPF bitmaps are not IDisposable.
            _fusionCache = null;
            ClearImages();
        }
    }

    /// <summary>
    /// One overlay text entry. Line comes from the overlay configuration, or is -1 for the centred
    /// year line, which is also the only entry created with Lock set.
    /// </summary>
    public class DrawTextInfo
    {
        public FormattedText Text;
        public Brush Color;
        public Int32 Line;
        public Boolean Lock;
        public OverlayLine Parent;
        public bool LateralityOnly;

    }

}
