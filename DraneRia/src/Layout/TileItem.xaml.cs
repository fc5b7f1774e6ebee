/*
 * Shows one image of a tile as four stacked WPF drawing layers (image, measurement tools and
 * orientation markers, text overlay, image graphs) and plays multi-frame DICOM images on a
 * background thread that copies frames straight into a hosted native window with GDI. Setting
 * Image stops playback of the previous image, initializes the new one, and then either starts
 * autoplay or does a full WPF redraw. While playing, the UI thread and the draw thread share the
 * frame index, timing fields and pause/lock flags, and StopPlay blocks until the thread signals
 * that it has left its drawing loop. For multi-frame images the overlay layer is also rendered to
 * a GDI+ image, so the native path can composite it over each frame. Dispose ends the thread and
 * releases the window DC.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NLog;
using DraneRia.DataAccess;
using DraneRia.Images;
using DraneRia.Utils;
using DraneRia.ViewModels;
using Cursor = System.Windows.Input.Cursor;

namespace DraneRia.Layout
{
    /// <summary>
    /// TileItem.xaml 的交互逻辑
    /// </summary>
    public partial class TileItem : UserControl, System.ComponentModel.INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Raster operation passed to every BitBlt here, so source pixels are copied unchanged into
        /// the destination.
        /// </summary>
        private const uint SrcCopy = 0x00CC0020;

        private readonly TileControl _tileControl;
        /// <summary>
        /// Current frame, written by both the UI thread (progress bar, buttons) and the draw
        /// thread; volatile so each side sees the other's writes.
        /// </summary>
        private volatile int _frameIndex;
        /// <summary>
        /// Frame at which the current timing segment began; the draw thread computes the next frame
        /// as _frameStart plus the frames elapsed since _frameBegin.
        /// </summary>
        private volatile int _frameStart;
        /// <summary>
        /// Tick count (ms) at which the current timing segment began; FrameSpeed and the paused
        /// branch of DrawProc reset it, so playback continues from there without a jump.
        /// </summary>
        private volatile uint _frameBegin;

        /// <summary>
        /// Raised by FrameSpeed while it rebases _frameStart and _frameBegin; the draw thread
        /// computes no new frame and the progress text is not refreshed while it is set.
        /// </summary>
        private volatile bool _frameLock;

        /// <summary>
        /// Playback speed in percent: 100 plays at the image's frame rate and 200 at double speed;
        /// FrameSpeed exposes it as a factor.
        /// </summary>
        private volatile int _frameSpeed = 100;
        private TileImage _image;
        private System.Threading.Thread _drawThread;
        /// <summary>
        /// Reset by StartPlay and set by the draw thread whenever it is not inside its drawing
        /// loop; StopPlay waits on it before touching the image.
        /// </summary>
        private readonly ManualResetEvent _frameEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set only by Dispose; the draw thread polls it every 10 ms and exits its outer loop once
        /// it is set.
        /// </summary>
        private readonly ManualResetEvent _activeEvent = new ManualResetEvent(false);
        /// <summary>
        /// Window handle of the native draw control, taken lazily on the first StartPlay; _drawDC
        /// is its device context and is kept until Dispose.
        /// </summary>
        public IntPtr DrawHandle = IntPtr.Zero;
        private IntPtr _drawDC = IntPtr.Zero;
        private volatile bool _isPlaying;
        private volatile bool _isPause;

        private bool _isPlayVisible;
        private bool _selected;

        public List<GraphTool> GraphTools { get; private set; }

        /// <summary>
        /// The image shown in this tile; setting it also decides whether the play controls are
        /// visible and whether playback starts automatically.
        /// </summary>
        public TileImage Image
        {
            get => _image;
            set
            {
                if (_image==value) return;

                // Raised for the whole swap and cleared either right after autoplay starts or just
                // before the full redraw below, so that branch runs only when autoplay did not
                // start.
                TileVisualHost.IsLocked = true;

                // The previous image's playback is stopped without a redraw before its cached
                // images are cleared, so the draw thread is no longer reading them.
                if (_image != null) {
                    StopPlay(false);
                    _image.ClearImages();
                }

                // The neighbour is looked up by the old image's alignment before the swap; once
                // this tile changes, that neighbour must redraw its overlay because DrawOverlay's
                // grouping depends on this tile's alignment.
                TileItem neighbor = null;
                if (_image != null && AppManager.Instance.OverlayConfig.Settings.AutoGroup) {
                    neighbor = AppManager.Instance.GetNeighbour(this, _image.ImageAlign);
                }

                _image = value;
                if (_image != null) {
                    _image.Init();
                    if (Image.ParentSeries.Encounter != null && _image.ImageSource is ViewerDicomImage)
                       (_image.ImageSource as ViewerDicomImage).CheckAnnotations(Image.ParentSeries.Encounter.Storages);
                }
                // Only DICOM images with more than one frame get playback; the frame index
                // restarts at 0 and the bound frame count and progress text are refreshed.
                if (_image != null && _image.ImageSource is ViewerDicomImage && _image.FrameCount > 1) {
                    _frameIndex = 0;
                    OnPropertyChanged("FrameCount");
                    UpdateProgressText();

                    IsPlayVisible = true;
                    if (AppManager.Instance.ToolbarViewModel.MultiAutoStart) {
                        StartPlay();
                        // StartPlay already made the native host visible, so the WPF redraw below
                        // is skipped and the draw thread paints the frames.
                        TileVisualHost.IsLocked = false;
                    }
                }
                else
                    IsPlayVisible = false;

                // No autoplay: draw every WPF layer and hide the native host that may still show
                // frames of the previous image.
                if (TileVisualHost.IsLocked) {
                    TileVisualHost.IsLocked = false;
                    Draw(TileHostLayer.All);
                    DrawControlHost.Visibility = Visibility.Collapsed;
                }

                if (neighbor != null)
                    neighbor.Draw(TileHostLayer.Overlay);
                // The neighbour for the new image's alignment may be another tile than the old
                // one, so it is looked up again and its overlay redrawn.
                if (_image != null && AppManager.Instance.OverlayConfig.Settings.AutoGroup) {
                    neighbor = AppManager.Instance.GetNeighbour(this, _image.ImageAlign);
                    if (neighbor != null)
                        neighbor.Draw(TileHostLayer.Overlay);
                }
            }
        }

        public TileItem(TileControl tileControl)
        {
            _tileControl = tileControl;
            _isPlaying = false;
            // DataContext is set to the control itself before InitializeComponent, so the XAML
            // bindings (progress text, frame index, play state) resolve against these properties.
            DataContext = this;
            InitializeComponent();
            TileVisualHost.ParentTile = this;
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
            // Layer 0 holds the image; aliased edges together with the whole-pixel offsets from
            // GetSnapTransformation keep its pixels aligned to the screen.
            RenderOptions.SetEdgeMode(TileVisualHost.VisualList[0], EdgeMode.Aliased);
            DrawControl.ParentTile = this;
        }

        public void Dispose()
        {
            // The active event is set first so the draw thread leaves its outer loop and sets
            // _frameEvent, which lets StopPlay below return instead of waiting.
            _activeEvent.Set();
            StopPlay(false);
            // The thread gets 10 ms to finish before it is aborted.
            if (_drawThread != null &&
                _drawThread.IsAlive &&
                !_drawThread.Join(10))
                _drawThread.Abort();
            _drawThread = null;
            // Releases the DC taken by GetDC in StartPlay, on the same window handle.
            if (_drawDC != IntPtr.Zero)
                Win32.ReleaseDC(DrawHandle, _drawDC);
        }

        /// <summary>
        /// Copies one decoded frame from imgDC to the native window; when overlays are shown and an
        /// overlay image exists, the frame is first copied into a memory bitmap, the overlay is
        /// drawn over it with GDI+, and the result is copied to the window in one step.
        /// </summary>
        private void DrawFrame(IntPtr imgDC, int width, int height)
        {
            // The lock keeps Draw on the UI thread from disposing and replacing OverlayImage while
            // it is being drawn here.
            lock (Image.OverlayImageLock) {
                if (_image.ShowOverlays &&
                    _image.OverlayImage != null) {
                    IntPtr memDC = Win32.CreateCompatibleDC(_drawDC);
                    // If no memory DC can be created, this frame is not drawn at all.
                    if (memDC != IntPtr.Zero) {
                        IntPtr obj = Win32.CreateCompatibleBitmap(_drawDC, width, height);
                        IntPtr oldBmp = Win32.SelectObject(memDC, obj);
                        Win32.BitBlt(memDC, 0, 0, width, height, imgDC, 0, 0, SrcCopy);

                        using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHdc(memDC)) {
                            graphics.DrawImage(_image.OverlayImage, 0, 0);
                            Win32.BitBlt(_drawDC, 0, 0, width, height, memDC, 0, 0, SrcCopy);
                            // The original bitmap is selected back into memDC before the temporary
                            // bitmap is deleted, then memDC itself is deleted.
                            Win32.DeleteObject(Win32.SelectObject(memDC, oldBmp));
                            Win32.DeleteDC(memDC);
                        }
                        return;
                    }
                }
                else
                    Win32.BitBlt(_drawDC, 0, 0, width, height, imgDC, 0, 0, SrcCopy);
            }
        }

        /// <summary>
        /// Body of the playback thread: it idles while not playing, and during each play session it
        /// picks the frame from elapsed time, speed and frame rate, draws it into the native window
        /// and queues progress updates to the UI thread.
        /// </summary>
        private void DrawProc()
        {
            // Header for 8-bit palette bitmaps passed to GetPlayerFrame; the 1024-byte colour
            // table holds 256 four-byte entries.
            Win32.BITMAPINFO_FLAT bi =new Win32.BITMAPINFO_FLAT { // Grayscale 8Bit Image
                bmiHeader_biSize = 40,
                bmiHeader_biPlanes = 1,
                bmiHeader_biCompression = 0,
                bmiHeader_biSizeImage = 0,
                bmiHeader_biXPelsPerMeter = 0,
                bmiHeader_biYPelsPerMeter = 0,
                bmiHeader_biClrUsed = 0,
                bmiHeader_biClrImportant = 0,
                bmiColors = new Byte[1024]
            };
            // Grey palette: entry n has blue, green and red all equal to n, so pixel value 128
            // shows as mid grey.
            for (int index = 0; index < 256; index++) {
                bi.bmiColors[index * 4 + 0] = (Byte)index;
                bi.bmiColors[index * 4 + 1] = (Byte)index;
                bi.bmiColors[index * 4 + 2] = (Byte)index;
                bi.bmiColors[index * 4 + 3] = 0;
            }

            while (!_activeEvent.WaitOne(10))
            {
                // Signalling here is what releases a StopPlay waiting on _frameEvent once the
                // thread is idle.
                if (!_isPlaying)
                    _frameEvent.Set();
                else {
                    ViewerDicomImage vimg = _image.ImageSource as ViewerDicomImage;
                    vimg.File.CheckData(false);
                    bool repeatFinish = false;
                    int frameCount = _image.FrameCount;
                    int frameRate = _image.FrameRate;
                    // A session that starts on or past the last frame starts over from frame 0.
                    if ((_frameIndex >= frameCount - 1)) _frameIndex = 0;
                    int fi = _frameIndex;
                    int fj = 0;
                    _frameStart = _frameIndex;
                    // FPS bookkeeping: fcc counts frames drawn in the current second and lfps
                    // holds the previous second's count, which is painted into each frame.
                    uint lastSecond = _frameBegin / 1000;
                    int fcc = 0, lfps = 0;
                    // One slot per frame for GetPlayerFrame; all of them are disposed when the
                    // session ends.
                    var frameReader = new PlayerFrame[frameCount];
                    _frameBegin = Win32.GetTickCount();
                    while (_isPlaying && !repeatFinish) {
                        Win32.RECT rect;
                        Win32.GetClientRect(DrawHandle, out rect);
                        int width = rect.right;
                        int height = rect.bottom;
                        // A window with no client area (minimised or collapsed) draws nothing, but
                        // the loop keeps running.
                        if (width > 0 && height > 0) {
                            uint nowTicks = Win32.GetTickCount();
                            uint second = nowTicks / 1000;
                            if (second != lastSecond) {
                                lfps = fcc;
                                fcc = 0;
                                lastSecond = second;
                            }
                            fi = (fi + 1) % frameCount;
                            if (!_isPause) {
                                if (!_frameLock) {
                                    // Frames elapsed = elapsed ms / (1000 / (frameRate * speed /
                                    // 100)). Example: rate 25 and speed 100 give 40 ms per frame,
                                    // so 200 ms after a start at frame 3 the frame is 8; at speed
                                    // 200 it is 13. The result wraps modulo frameCount.
                                    fj = (int)(_frameStart + (nowTicks - _frameBegin) / (1000.0f / ((frameRate * _frameSpeed) / 100.0f))) % frameCount;
                                    // A computed frame below the current one means playback
                                    // wrapped; without auto-repeat the session ends on the last
                                    // frame instead of starting over.
                                    if (fj < _frameIndex && !AppManager.Instance.ToolbarViewModel.MultiAutoRepeat) {
                                        repeatFinish = true;
                                        fj = frameCount-1;
                                    }
                                    if (fj != _frameIndex) {
                                        _frameIndex = fj;
                                        fi = (_frameIndex + 1) % frameCount;
                                        // If GetPlayerFrame returns no DC, playback is stopped
                                        // through the dispatcher with a redraw.
                                        IntPtr img = _isPlaying ? vimg.GetPlayerFrame(bi, frameReader, _image, _frameIndex, _drawDC, width, height) : IntPtr.Zero;
                                        if (img != IntPtr.Zero) {
                                            {
                                                var fps = "FPS:" + lfps + " ";
                                                Win32.LOGFONT lf = new Win32.LOGFONT();
                                                lf.lfFaceName = "Arial";
                                                lf.lfHeight = 10;
                                                // The FPS text is drawn into the frame's own DC
                                                // before it is copied, and the created font is
                                                // deleted after the old one is reselected.
                                                var oldFont = Win32.SelectObject(img, Win32.CreateFontIndirect(lf));
                                                Win32.SetTextColor(img, 0x555555);
                                                Win32.SetBkColor(img, 0);
                                                Win32.TextOut(img, 2, 0, fps, fps.Length);
                                                fcc++;
                                                Win32.DeleteObject(Win32.SelectObject(img, oldFont));
                                            }
                                            if (_isPlaying)
                                            {
                                                DrawFrame(img, width, height);
                                                // Progress updates are queued asynchronously at
                                                // DataBind priority, so the draw thread never waits
                                                // on the UI thread.
                                                if (!_frameLock && _isPlaying)
                                                    Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(UpdateProgressText));
                                            }
                                        }
                                        else
                                            Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() => StopPlay(true)));
                                    }
                                }
                            }
                            else
                            {
                                // Paused while the user drags the progress bar: the frame is
                                // redrawn only when _frameIndex changed, and _frameBegin follows
                                // the clock so timing resumes from the release point rather than
                                // jumping ahead.
                                if (fj != _frameIndex) {
                                    fj = _frameIndex;
                                    DrawFrame(vimg.GetPlayerFrame(bi, frameReader, _image, _frameIndex, _drawDC, width, height), width, height);
                                }
                                _frameBegin = nowTicks;
                            }
                        }
                        // Yields between iterations so the loop does not spin a core at full
                        // speed.
                        Thread.Sleep(1);
                    }

                    foreach(var frame in frameReader)
                        if (frame!=null)
                            frame.Dispose();
                    // Lets a waiting StopPlay continue now that this session has stopped drawing.
                    _frameEvent.Set();
                    if (repeatFinish)
                        Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() => StopPlay(true)));
                    // After the end the thread idles until the queued StopPlay, or a new StartPlay,
                    // runs, so playback does not start again from the first frame.
                    while (repeatFinish && _isPlaying && _frameEvent.WaitOne(0) && !_activeEvent.WaitOne(10)) { }
                }
            }
            // A StopPlay from Dispose that follows a StartPlay not yet taken up does not wait forever.
            _frameEvent.Set();
        }

        /// <summary>
        /// The owning tile control, whose series and start index Draw uses.
        /// </summary>
        public TileControl TileControl
        {
            get { return _tileControl; }
        }

        /// <summary>
        /// The whole control's width is used, but only the visual host's height, so the play
        /// controls around the host are not counted as canvas.
        /// </summary>
        public double CanvasWidth => ActualWidth;

        public double CanvasHeight => TileVisualHost.ActualHeight;

        #region PropertyChanged
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public bool IsPlayVisible {
            get { return _isPlayVisible; }
            set { if (_isPlayVisible != value) {
                    _isPlayVisible = value;
                    OnPropertyChanged("IsPlayVisible");
                }
            }
        }

        public bool Selected {
            get { return _selected; }
            set
            {
                if (_selected != value) {
                    _selected = value;
                    OnPropertyChanged("Selected");
                }
            }
        }

        /// <summary>
        /// Raises change notifications for the progress text and frame index, except while
        /// FrameSpeed holds _frameLock.
        /// </summary>
        public void UpdateProgressText()
        {
            if (!_frameLock)
            {
                OnPropertyChanged("ProgressText");
                OnPropertyChanged("FrameIndex");
            }
        }

        /// <summary>
        /// The index is one-based and zero-padded to the width of the count; with 120 frames and
        /// index 4 the text is "Frame" then a line break and "005/120"; with no image it is empty.
        /// </summary>
        public string ProgressText => Image != null ? "Frame\n" + (_frameIndex + 1).ToString().PadLeft(Image.FrameCount.ToString().Length, '0') + "/" + Image.FrameCount : "";

        /// <summary>
        /// Exposed as a factor: setting 1.5 stores 150. Start frame and start time are rebased
        /// under _frameLock, so the new speed applies from the current frame onward.
        /// </summary>
        public double FrameSpeed
        {
            get { return _frameSpeed/100F; }
            set
            {
                int newspeed = (int) (value*100);
                if (_frameSpeed != newspeed)
                {
                    _frameLock = true;
                    _frameSpeed = newspeed;
                    _frameStart = _frameIndex;
                    _frameBegin = Win32.GetTickCount();
                    OnPropertyChanged("FrameSpeed");
                    _frameLock = false;
                }
            }
        }

        /// <summary>
        /// The last valid frame index (count minus one), or 0 with no image.
        /// </summary>
        public int FrameCount => Image != null ? Image.FrameCount - 1 : 0;

        /// <summary>
        /// Setting the index also sets the image's frame index and, when not playing, redraws the
        /// image layer; while playing, the draw thread picks the new index up itself.
        /// </summary>
        public int FrameIndex
        {
            get { return _frameIndex; }
            set
            {
                if (Image != null && _frameIndex != value)
                {
                    _frameIndex = value;
                    Image.FrameIndex = _frameIndex;
                    if (!_isPlaying)
                        Draw(TileHostLayer.Image);
                }
            }
        }

        /// <summary>
        /// Redraws the chosen layers into the host's visuals: 0 image, 1 tools and orientation
        /// markers, 2 text overlay, 3 image graphs. With no image, all layers are cleared.
        /// </summary>
        public void Draw(TileHostLayer layers)
        {
            if (Image == null)
            {
                ClearDraw(false);
                return;
            }

            if (CanvasWidth > 0 && CanvasHeight > 0)
            {
                // Records this tile control's start image index as the series' last shown image on
                // each draw with a non-empty canvas.
                TileControl.Series.LastShownImage = TileControl.StartImageIndex;

                // An image without a transformation is switched to the default one; while
                // DefaultTransform stays set, each draw refits it to the current canvas size, for
                // example after a resize.
                if (Image.Transformation == null)
                {
                    Image.DefaultTransform = true;
                }
                if (Image.DefaultTransform)
                {
                    Image.SetDefaultTransformation(CanvasWidth, CanvasHeight);
                }

                if (layers.HasFlag(TileHostLayer.Image))
                    DrawImage((DrawingVisual)TileVisualHost.VisualList[0]);
                // Layer 1 also holds the orientation markers, so an overlay redraw must redraw it
                // whenever the image has position labels.
                if (layers.HasFlag(TileHostLayer.Tools) ||
                    (layers.HasFlag(TileHostLayer.Overlay) && Image.Positions != null))
                    DrawTools((DrawingVisual)TileVisualHost.VisualList[1]);
                if (layers.HasFlag(TileHostLayer.Overlay))
                {
                    DrawOverlay((DrawingVisual)TileVisualHost.VisualList[2]);
                    // For multi-frame images, the overlay visual is rendered to a 32-bit bitmap
                    // and PNG-encoded into a GDI+ image that DrawFrame draws over each played
                    // frame; the old image is disposed first, under the same lock the draw thread
                    // uses.
                    if (Image.FrameCount > 1)
                    {
                        lock (Image.OverlayImageLock)
                        {
                            if (Image.OverlayImage!=null)
                            {
                                Image.OverlayImage.Dispose();
                                Image.OverlayImage = null;
                            }
                            var width = (int)TileVisualHost.ActualWidth;
                            var height = (int)TileVisualHost.ActualHeight;
                            if (width > 0 && height > 0)
                            {
                                try
                                {
                                    RenderTargetBitmap source = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                                    source.Render(TileVisualHost.VisualList[2]);
                                    // The stream is kept open, as GDI+ reads it for the lifetime of the image.
                                    var memStream = new MemoryStream();
                                    {
                                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                                        BitmapFrame bFrame = BitmapFrame.Create(source);
                                        encoder.Frames.Add(bFrame);
                                        encoder.Save(memStream);
                                        Image.OverlayImage = System.Drawing.Image.FromStream(memStream);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // On failure the overlay image stays null, so DrawFrame copies
                                    // frames without an overlay.
                                    AppManager.LogError("Draw Overlay Image error", e);
                                    Image.OverlayImage = null;
                                }
                            }
                        }
                    }
                }

                // Image graphs depend on the image transform, so they are redrawn whenever the
                // image layer is.
                if (layers.HasFlag(TileHostLayer.Image) ||
                    layers.HasFlag(TileHostLayer.ImageGraph))
                    DrawImageGraphs((DrawingVisual)TileVisualHost.VisualList[3]);
            }
        }

        /// <summary>
        /// Opening and closing a render context with no drawing commands empties the visual.
        /// </summary>
        private void clearVisual(DrawingVisual visual)
        {
            visual.RenderOpen().Close();
        }

        /// <summary>
        /// With addsOnly set, the image layer is kept and only the three upper layers are emptied.
        /// </summary>
        public void ClearDraw(bool addsOnly)
        {
            if (!addsOnly)
                clearVisual((DrawingVisual) TileVisualHost.VisualList[0]);
            clearVisual((DrawingVisual) TileVisualHost.VisualList[1]);
            clearVisual((DrawingVisual) TileVisualHost.VisualList[2]);
            clearVisual((DrawingVisual) TileVisualHost.VisualList[3]);
        }

        /// <summary>
        /// Keeps the linear part of the matrix and truncates the offsets toward zero to whole
        /// pixels, so an offset of 10.7 becomes 10.
        /// </summary>
        Transform GetSnapTransformation(Matrix matrix)
        {
            return new MatrixTransform(matrix.M11, matrix.M12, matrix.M21, matrix.M22, (int)matrix.OffsetX, (int)matrix.OffsetY);
        }

        /// <summary>
        /// Draws this tile's graph tools with the image transform; while any 3D cursor tool is
        /// present, reference-line tools are not drawn.
        /// </summary>
        private void DrawImageGraphs(DrawingVisual visual)
        {
            DrawingContext context = visual.RenderOpen();
            if (GraphTools!=null)
            {
                bool hasCursor = GraphTools.Any(t => t is Cursor3DGraphTool);
                foreach (var graph in GraphTools)
                {
                    if (hasCursor && graph is RefLineGraphTool) continue;
                    graph.Draw(context, Image.Transformation.CurrentTransform);
                }
            }
            context.Close();
        }

        private void DrawImage(DrawingVisual visual)
        {
            var src = Image.Frame;
            DrawingContext context = visual.RenderOpen();
            // Clipped to the canvas so a zoomed or panned image does not spill over neighbouring
            // tiles.
            context.PushClip(new RectangleGeometry(new Rect(0,0,CanvasWidth,CanvasHeight)));
            context.PushTransform(
                GetSnapTransformation(Image.Transformation.CurrentTransform.Value)
                );
            context.DrawImage(src, new Rect(0,0,src.Width,src.Height));
            context.Close();
            // The image's effect is set on the whole visual after drawing, replacing any previous
            // effect.
            visual.Effect = Image.GetEffect();
        }

        /// <summary>
        /// Draws the source's measurement and annotation tools, then the four orientation labels at
        /// the canvas edges.
        /// </summary>
        private void DrawTools(DrawingVisual visual)
        {
            ViewerDicomSource vimg = Image.ImageSource as ViewerDicomSource;
            DrawingContext context = visual.RenderOpen();
            if (vimg != null)
            {
                foreach (var graph in vimg.GraphTools)
                {
                    // A tool is drawn when annotations are shown, or when measurements are not
                    // treated as annotations and the tool is not an annotation.
                    if ((!GraphTool.MeasurementAsAnnotation && graph.ToolType != ToolType.Annotations) || AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked)
                        graph.Draw(context, Image.Transformation.CurrentTransform);
                }

                if (Image.ShowOverlays &&
                    Image.Positions!=null)
                {
                    // Margin is 3% of the shorter canvas side; on a 400x300 canvas it is 9, giving
                    // font size 8.
                    int mgn = (int)(Math.Min(CanvasHeight, CanvasWidth) / 100.0 * 3.0);
                    TransformGroup transformGroup = new TransformGroup();
                    Matrix matrix = Image.Transformation.CurrentTransform.Value;
                    // Only the rotation and flip part of the current matrix is kept (offset
                    // dropped), then scaled to half the canvas minus the margin, divided by
                    // Image.Scale.
                    transformGroup.Children.Add(new MatrixTransform(matrix.M11, matrix.M12, matrix.M21, matrix.M22, 0.0, 0.0));
                    transformGroup.Children.Add(new ScaleTransform((CanvasWidth - mgn) / 2.0 / Image.Scale, (CanvasHeight - mgn) / 2.0 / Image.Scale));
                    Transform transform = new MatrixTransform(transformGroup.Value);

                    int fontSize = GetFontSize(mgn);
                    for (int index = 0; index < 4; ++index)
                        if (Image.Positions[index] != null)
                        {
                            // Unit points per index: 0 is (-1,0) left, 1 is (1,0) right, 2 is
                            // (0,-1) top, 3 is (0,1) bottom; the transform rotates or flips them
                            // with the image before they are moved to the canvas centre.
                            Point point = transform.Transform(new Point(index < 2 ? 2 * index - 1 : 0, index < 2 ? 0 : 2 * (index - 2) - 1));
                            FormattedText text = new FormattedText(Image.Positions[index], AppManager.Instance.Culture, FlowDirection.LeftToRight, GraphTool.DefaultTypeface, fontSize, Brushes.Black)
                            {
                                TextAlignment = TextAlignment.Center,
                                MaxLineCount = 1
                            };
                            // The black copy is drawn first and the coloured copy one pixel up and
                            // left, which gives each label a drop shadow.
                            context.DrawText(text, new Point(point.X + CanvasWidth / 2.0, point.Y + CanvasHeight / 2.0 - text.Height / 2.0));
                            text.SetForegroundBrush(AppManager.Instance.OverlayConfig.Settings.PColor);
                            context.DrawText(text, new Point(point.X + CanvasWidth / 2.0 - 1.0, point.Y + CanvasHeight / 2.0 - text.Height / 2.0 - 1));
                        }
                }
            }
            context.Close();
        }

        /// <summary>
        /// Draws one overlay text in its rectangle. Unlocked text of a historical series in inverse
        /// mode gets a filled box in the item's colour with black text; other text gets a black
        /// shadow under the coloured text, moved one pixel up and left.
        /// </summary>
        private void DrawTextLine(DrawingContext context, DrawTextInfo item, Rect textRect)
        {
            if (!item.Lock && Image.ParentSeries.IsHistorical && AppManager.Instance.OverlayConfig.Settings.HistoryView.HasFlag(HistoryViewConfigType.Inverse))
            {
                context.DrawRectangle(item.Color, null, textRect);
                item.Text.SetForegroundBrush(Brushes.Black);
            }
            else
            {
                item.Text.SetForegroundBrush(Brushes.Black);
                context.DrawText(item.Text, textRect.TopLeft);
                textRect.Offset(-1, -1);
                item.Text.SetForegroundBrush(item.Color);
            }
            context.DrawText(item.Text, textRect.TopLeft);
        }

        /// <summary>
        /// Font size is 90% of the row height truncated and clamped to 6..30: row 20 gives 18, row
        /// 5 gives 6 and row 40 gives 30.
        /// </summary>
        private int GetFontSize(int rowHeight)
        {
            int fontSize = (int)(rowHeight * 0.9);
            if (fontSize > 30) return 30;
            if (fontSize < 6) return 6;
            return fontSize;
        }

        /// <summary>
        /// Lays out the text overlay: rows of text along the top and bottom edges, each row sharing
        /// the canvas width between its items in proportion to their natural widths, plus a source
        /// label at bottom right and fusion info at bottom left.
        /// </summary>
        private void DrawOverlay(DrawingVisual visual)
        {
            DrawingContext context = visual.RenderOpen();
            if (Image != null && Image.ShowOverlays)
            {
                var overlaySettings = AppManager.Instance.OverlayConfig.Settings;

                const int fontSize = 12;
                var widthScale = overlaySettings.FontSize / 100.0;
                // Row height is 3% of the shorter canvas side scaled by the configured font size
                // percent; on 400x300 at 100% it is 9, so p_2 is 1.8 and fSize is 8.
                var rowHeight = (int)(Math.Min(CanvasHeight, CanvasWidth) / 100.0 * 3.0 * widthScale);
                double p_2 = 0.2 * rowHeight;
                int fSize = GetFontSize(rowHeight);
                foreach (var tl in Image.TextLines)
                {
                    // Texts marked mutable are regenerated from the overlay config on each draw,
                    // and replaced only when the text changed.
                    if (tl.Parent!=null && tl.Parent.HasMutable)
                    {
                        string t = AppManager.Instance.OverlayConfig.GetText(tl.Parent, Image);
                        if (t!=tl.Text.Text)
                            tl.Text = new FormattedText(t, AppManager.Instance.Culture, tl.Text.FlowDirection, overlaySettings.Typeface, fontSize, Brushes.Black, 1)
                            {
                                TextAlignment = tl.Text.TextAlignment,
                                Trimming = TextTrimming.CharacterEllipsis,
                                MaxLineCount = 1
                            };
                    }
                    // A max width of 0 lifts the previous draw's limit, so Width below measures
                    // the natural width; locked lines then get double the font size.
                    tl.Text.MaxTextWidth = 0;
                    tl.Text.SetFontSize((tl.Lock?2:1) * fSize);
                }

                // Grouping applies to an image aligned left or right, either always or, with
                // AutoGroup, only when the neighbouring image is aligned to the other side.
                var useGrouping = false;
                if (Image.ImageAlign!=TileImageAlign.None)
                {
                    if (AppManager.Instance.OverlayConfig.Settings.AutoGroup)
                    {
                        var neighbor = AppManager.Instance.GetNeighbour(this, Image.ImageAlign);
                        useGrouping = neighbor != null && neighbor.Image != null && neighbor.Image.ImageAlign != TileImageAlign.None &&
                                      neighbor.Image.ImageAlign != Image.ImageAlign;
                    }
                    else
                        useGrouping = true;
                }

                // A negative horizontal scale means the image is mirrored, so slots and left/right
                // alignment are mirrored too.
                var mirror = Image.Transformation != null && Image.Transformation.CurrentTransform.Value.M11 < 0;

                // With grouping, lines aligned to the same side as the image are hidden; without
                // it, laterality-only lines are hidden. The rest are grouped into rows by line
                // number.
                foreach (var row in Image.TextLines.Where(t => {
                    if (!useGrouping)
                        return !t.LateralityOnly;
                    var align = t.Text.TextAlignment == TextAlignment.Left ? TileImageAlign.Left : t.Text.TextAlignment == TextAlignment.Right ? TileImageAlign.Right : TileImageAlign.None;
                    return !((align == Image.ImageAlign));
                }).GroupBy(t => t.Line))
                {
                    // Total natural width of the unlocked items; a row where it is zero or NaN is
                    // skipped, which also avoids dividing by zero below.
                    var left = row.Sum(t => t.Lock ? 0 : t.Text.Width);
                    if (double.IsNaN(left) || left.Equals(0.0)) continue;

                    var xStart = 2 * p_2;
                    // Non-negative line numbers count down from the top; negative ones count up
                    // from the bottom, and their text is bottom-aligned within the row.
                    var y = row.Key < 0 ? CanvasHeight + (row.Key-1) * rowHeight : row.Key * rowHeight;
                    foreach (var item in row)
                    {
                        // Locked items span the canvas; unlocked ones share the width minus (3 +
                        // unlocked count) gaps. Example: widths 100 and 50, canvas 400, p_2 2
                        // leave 390, so the slots are 260 and 130, starting at x 4 and 266.
                        var w = item.Lock ? CanvasWidth : (item.Text.Width * (CanvasWidth - (3 + row.Count(t=>!t.Lock)) * p_2) / left);
                        if (w > 0)
                        {
                            var x = item.Lock ? p_2 : xStart;
                            // Only a slot wider than its text needs alignment inside the slot;
                            // right adds the spare width and center adds half of it.
                            if (w > item.Text.Width)
                            {
                                TextAlignment imalign = item.Text.TextAlignment;
                                if (mirror)
                                {
                                    x = CanvasWidth - x - w;
                                    switch (imalign)
                                    {
                                        case TextAlignment.Left:
                                            imalign = TextAlignment.Right;
                                            break;
                                        case TextAlignment.Right:
                                            imalign = TextAlignment.Left;
                                            break;
                                    }
                                }
                                switch (imalign)
                                {
                                    case TextAlignment.Right:
                                        x += w - item.Text.Width;
                                        break;

                                    case TextAlignment.Center:
                                        x += (w - item.Text.Width) / 2.0;
                                        break;
                                }
                            }

                            var textRect = new Rect(x, y + (row.Key < 0 ? rowHeight-item.Text.Height : 0), Math.Ceiling(Math.Min(w, item.Text.Width)), item.Text.Height);
                            // Limiting the text to the slot width makes a narrower slot trim the
                            // text with an ellipsis.
                            item.Text.MaxTextWidth = textRect.Width;
                            DrawTextLine(context, item, textRect);
                        }
                        xStart += w + p_2;
                    }
                }

                // Both corner labels use 90% of the row font and are drawn twice, black one pixel
                // below and right of the coloured copy.
                if (!string.IsNullOrEmpty(Image.ImageSource.Label))
                {
                    var label = new FormattedText(Image.ImageSource.Label, AppManager.Instance.Culture, FlowDirection.LeftToRight, GraphTool.DefaultTypeface, fSize*0.9, Brushes.Black)
                    {
                        TextAlignment = TextAlignment.Right,
                        MaxLineCount = 1
                    };
                    context.DrawText(label, new Point(CanvasWidth - 2 * p_2+1, CanvasHeight - label.Height-1));
                    label.SetForegroundBrush(overlaySettings.IColor);
                    context.DrawText(label, new Point(CanvasWidth - 2 * p_2, CanvasHeight - label.Height-2));
                }
                if (Image.Fusion!=FusionLut.None)
                {
                    // MaxPixelPercent is divided by 100 and shown with two decimals, so 2550
                    // appears as 25.50.
                    var label = new FormattedText("Fusion: " + Image.FusionWeight.ToString() + "% Max:" + (Image.MaxPixelPercent / 100.0f).ToString("0.00") + "%", AppManager.Instance.Culture, FlowDirection.LeftToRight, GraphTool.DefaultTypeface, fSize*0.9, Brushes.Black)
                    {
                        TextAlignment = TextAlignment.Left,
                        MaxLineCount = 1
                    };
                    context.DrawText(label, new Point(2 * p_2+1, CanvasHeight - label.Height-1));
                    label.SetForegroundBrush(overlaySettings.IColor);
                    context.DrawText(label, new Point(2 * p_2, CanvasHeight - label.Height-2));
                }
            }
            context.Close();
        }

        public string PlayingTooltip => !_isPlaying ? "Play" : "Stop";

        /// <summary>
        /// Each change of the play state also clears the pause flag and refreshes the tooltip
        /// binding.
        /// </summary>
        public bool IsPlaying {
            get { return _isPlaying; }
            private set
            {
                if (_isPlaying != value)
                {
                    _isPlaying = value;
                    _isPause = false;
                    OnPropertyChanged("IsPlaying");
                    OnPropertyChanged("PlayingTooltip");
                }
            }
        }

        /// <summary>
        /// Starts or resumes playback. The window DC is taken once and reused by the thread until
        /// Dispose.
        /// </summary>
        public void StartPlay()
        {
            if (DrawHandle == IntPtr.Zero)
            {
                DrawHandle = DrawControl.Handle;
                _drawDC = Win32.GetDC(DrawHandle);
            }
            DrawControlHost.Visibility = Visibility.Visible;
            // _frameEvent is reset before IsPlaying is raised, so a later StopPlay waits for the
            // thread to acknowledge the stop instead of returning on an old signal.
            _frameEvent.Reset();
            IsPlaying = true;
            // A thread that is still alive is reused; it notices _isPlaying on its next 10 ms
            // poll.
            if (_drawThread == null || !_drawThread.IsAlive)
            {
                _activeEvent.Reset();
                _drawThread = new System.Threading.Thread(DrawProc) { Name = "DrawMultiFrames", Priority = ThreadPriority.AboveNormal};
                _drawThread.Start();
            }
        }

        /// <summary>
        /// Ends playback and blocks until the draw thread stops drawing, then hands the last played
        /// frame to the image so the WPF layers show the same frame.
        /// </summary>
        public void StopPlay(bool redraw)
        {
            if (_isPlaying)
            {
                IsPlaying = false;
                _frameEvent.WaitOne();
                Image.FrameIndex = _frameIndex;
                if (redraw)
                {
                    Draw(TileHostLayer.All);
                    // With redraw, the WPF layers are drawn first and then the native host window
                    // is hidden, so the image stays on screen throughout.
                    Win32.ShowWindow(DrawControlHost.Handle, 0);
                    DrawControlHost.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void PlayClick(object sender, RoutedEventArgs e)
        {
            if (_isPlaying)
                StopPlay(true);
            else
                StartPlay();
        }

        /// <summary>
        /// While playing, the button stops playback; otherwise it steps forward and wraps, so with
        /// 10 frames index 9 goes to 0.
        /// </summary>
        private void NextClick(object sender, RoutedEventArgs e)
        {
            if (_isPlaying) {
                StopPlay(true);
            } else {
                FrameIndex = (_frameIndex + 1) % Image.FrameCount;
                Draw(TileHostLayer.Image);
                UpdateProgressText();
            }
        }

        /// <summary>
        /// While playing, the button stops playback; otherwise it steps back and wraps, so with 10
        /// frames index 0 goes to 9.
        /// </summary>
        private void PrevClick(object sender, RoutedEventArgs e)
        {
            if (_isPlaying) {
                StopPlay(true);
            } else {
                FrameIndex = (_frameIndex > 0 ? _frameIndex : Image.FrameCount) - 1;
                Draw(TileHostLayer.Image);
                UpdateProgressText();
            }
        }

        /// <summary>
        /// Maps the mouse x position to a bar value in proportion to the width and clamps it to the
        /// bar's range: x 150 on a 300-wide bar with maximum 19 gives 9 (9.5 truncated).
        /// </summary>
        private void SetProgressBarValue(ProgressBar control, MouseEventArgs mouseEvent)
        {
            int value = (int)(mouseEvent.GetPosition(control).X / control.ActualWidth * control.Maximum);
            if (value < control.Minimum)
                value = (int)control.Minimum;
            else if (value > control.Maximum)
                value = (int)control.Maximum;
            if ((int) control.Value != value) {
                if (_frameIndex != value) {
                    control.Value = value;
                }
                UpdateProgressText();
            }
        }

        #region ProgressMouse events
        /// <summary>
        /// During playback, pressing the bar pauses the draw thread, which then redraws whatever
        /// frame the drag selects; the capture keeps move events coming while the pointer is
        /// outside the bar.
        /// </summary>
        private void ProgressMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_isPlaying) {
                _isPause = true;
                Image.FrameIndex = _frameIndex;
            }
            SetProgressBarValue(sender as ProgressBar, e);
            Mouse.Capture(sender as ProgressBar);
        }
        private void ProgressMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                SetProgressBarValue(sender as ProgressBar, e);
        }
        private void ProgressMouseUp(object sender, MouseButtonEventArgs e)
        {
            Mouse.Capture(null);
            // On release, playback resumes from the dragged frame; the thread has kept _frameBegin
            // at the current time while paused, so no frames are skipped.
            if (_isPlaying && _isPause) { 
                _frameStart = _frameIndex;
                _isPause = false;
            }
        }
        #endregion

        /// <summary>
        /// Adds an image graph, creating the list on first use; with removeSameClass, graphs of
        /// exactly the same runtime type are removed first.
        /// </summary>
        public void AddGraph(GraphTool graph,bool removeSameClass)
        {
            if (GraphTools==null)
            {
                GraphTools = new List<GraphTool>(){graph};
            }
            else
            {
                if (removeSameClass)
                    GraphTools.RemoveAll(t => t.GetType() == graph.GetType());
                GraphTools.Add(graph);
            }
        }

        /// <summary>
        /// Returns false when there is no list or the graph is not in it.
        /// </summary>
        public bool RemoveGraph(GraphTool graph)
        {
            return GraphTools != null && GraphTools.Remove(graph);
        }
    }
}
