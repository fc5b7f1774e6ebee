/*
 * Shows one image of a series as a tile: Draw paints a TileImage into four stacked DrawingVisual
 * layers of TileVisualHost (pixels, DICOM tools with orientation letters, text overlay, extra
 * graph tools), picked per call by TileHostLayer flags. Multi-frame DICOM files can be played
 * back: StartPlay gets a GDI device context for DrawControl's window and starts DrawProc on a
 * background thread, which picks frames by elapsed time and blits them straight to that window
 * while the WPF layers stay still. The UI thread and the draw thread share the volatile frame
 * fields. _frameEvent is set whenever the playback loop is not running, so StopPlay can wait on
 * it, and _activeEvent ends the thread. For multi-frame images Draw also renders the overlay layer
 * into a GDI+ image, which DrawFrame lays over each played frame under OverlayImageLock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using DraneRia.Images;
using DraneRia.Layout.Elements;
using DraneRia.Images.Graph;
using System.Linq;
using Zalvovel.Common;
using DraneRia.Adapters;
using DraneRia.ViewModels;
using DraneRia.View;
using DraneRia.Utils;

namespace DraneRia.Layout.Controls
{
	public partial class TileItem : UserControl, INotifyPropertyChanged, IDisposable
	{	
		/// <summary>
		/// Pixel margin used for the gap between overlay text slots, the minimum row height and the
		/// offset of corner texts from the edges.
		/// </summary>
		const double _border = 10;

		public TileItem(TileControl tileControl)
		{
			_tileControl = tileControl;
			_isPlaying = false;
			// Bindings in the control's markup resolve against this instance, which raises
			// PropertyChanged for ProgressText, FrameIndex, IsPlayVisible and the other bound
			// properties.
			this.DataContext = this;
			this.InitializeComponent();
			TileVisualHost.ParentTile = this;
			RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
			RenderOptions.SetEdgeMode(TileVisualHost.VisualList[0], EdgeMode.Aliased);
			DrawControl.ParentTile = this;
        }

		public void Dispose()
		{
			// Setting _activeEvent first makes DrawProc's outer loop end. StopPlay then clears
			// _isPlaying and blocks until the thread sets _frameEvent, so the join below usually
			// succeeds.
			_activeEvent.Set();
			StopPlay(false);
			if (_drawThread != null && _drawThread.IsAlive && !_drawThread.Join(10))
				_drawThread.Abort();
			_drawThread = null;
			// Gives back the device context that StartPlay took from DrawHandle.
			if (_drawDC != IntPtr.Zero)
				Win32.ReleaseDC(DrawHandle, _drawDC);
		}

		/// <summary>
		/// Set while the playback loop in DrawProc is not running. StartPlay resets it and StopPlay
		/// waits on it, so the UI never reads _frameIndex while the thread is still moving it.
		/// </summary>
		private ManualResetEvent _frameEvent = new ManualResetEvent(false);
		/// <summary>
		/// Set only to end the draw thread; DrawProc polls it every 10 ms.
		/// </summary>
		private ManualResetEvent _activeEvent = new ManualResetEvent(false);
		/// <summary>
		/// Window handle of DrawControl, fetched on the first StartPlay and kept for later
		/// playbacks.
		/// </summary>
		public IntPtr DrawHandle = IntPtr.Zero;
		private IntPtr _drawDC = IntPtr.Zero;

		/// <summary>
		/// Extra tools drawn on layer 3 over the image; null until the first AddGraph.
		/// </summary>
		public List<GraphTool> GraphTools { get; private set; }

		public TileControl TileControl
		{
			get { return _tileControl; }
		}

		#region View Item

		private readonly TileControl _tileControl;

		private TileImage _image;

		public double CanvasWidth
		{
			get { return ActualWidth; }
		}

		public double CanvasHeight
		{
			get { return TileVisualHost.ActualHeight; }
		}
        
        public TileImage Image
        {
			get { return _image; }
            set 
            {
                if (_image == value) return;

				// The lock stays on through the swap. It is lifted early only when playback starts
				// right away; otherwise the block at the end lifts it and does a full static draw.
				TileVisualHost.IsLocked = true;
				if (_image != null)
				{
					// Playback is stopped before the old image's data is cleared, because the draw
					// thread reads from Image until StopPlay returns.
					StopPlay(false);
					_image.ClearImages();
				}
                _image = value;
				if (_image != null)
					_image.Initialize();
				// Play controls appear only for DICOM files with more than one frame; every other
				// image hides them.
				if (_image != null && _image.ImageSource is ViewerDicomFile && _image.FrameCount > 1)
				{
					_frameIndex = 0;
					// Speed 1 is stored as 100 in _frameSpeed, which also re-anchors the frame
					// timing at frame 0.
					FrameSpeed = 1;

					OnPropertyChanged("FrameCount");
					UpdateProgressText();
					IsPlayVisible = true;
					if (AppManager.Instance.ToolbarViewModel.MultiAutoStart)
					{
						StartPlay();
						TileVisualHost.IsLocked = false;
					}
				}
				else
					IsPlayVisible = false;
				if (TileVisualHost.IsLocked)
				{
					TileVisualHost.IsLocked = false;
					Draw(TileHostLayer.All);
					// The GDI playback surface is hidden so the freshly drawn WPF layers show.
					DrawControlHost.Visibility = System.Windows.Visibility.Hidden;
				}
			}
        }

		public event PropertyChangedEventHandler PropertyChanged;
		
		protected virtual void OnPropertyChanged(string propertyName)
		{
			var evt = this.PropertyChanged;
			if (evt != null)
				evt(this, new PropertyChangedEventArgs(propertyName));
		}
		
		public bool IsPlayVisible
		{
			get { return _isPlayVisible; }
			set 
			{ 
				if (_isPlayVisible != value)
				{
					_isPlayVisible = value; 
					OnPropertyChanged("IsPlayVisible"); 
				}
			}
		}

		public bool Selected
		{
			get { return _selected; }
			set
			{
				if (_selected != value)
				{
					_selected = value;
					OnPropertyChanged("Selected"); 
				}
			}
		}

		/// <summary>
		/// Skipped while FrameSpeed is being changed, so bindings do not read the frame fields
		/// halfway through the update.
		/// </summary>
		public void UpdateProgressText()
		{
			if (!_frameLock)
			{
				OnPropertyChanged("ProgressText");
				OnPropertyChanged("FrameIndex");
			}
		}

		public string ProgressText
		{
			get
			{
				if (Image == null)
					return "";
				// The 1-based index is padded with zeros to the width of the total: index 4 of 120
				// frames gives "Frame\n005/120".
				string total = Image.FrameCount.ToString() ?? "";
				string index = (_frameIndex + 1).ToString() ?? "";
				for (int i = index.Length; i < total.Length; i++)
					index = "0" + index;
				return "Frame\n" + index + "/" + total;
			}
		}

		/// <summary>
		/// Kept as an int in hundredths for the draw thread: 1.5 is stored as 150, and 0.257
		/// truncates to 25.
		/// </summary>
		public double FrameSpeed
		{
			get
            {
                return _frameSpeed / 100f;
            }
			set
			{
				int speed = (int)(value * 100);
				if (_frameSpeed != speed)
				{
					// _frameLock stops DrawProc from computing a frame while start, begin and
					// speed disagree. Re-anchoring at the current frame and tick lets playback go
					// on from here at the new rate instead of jumping.
					_frameLock = true;
					_frameSpeed = speed;
					_frameStart = _frameIndex;
					_frameBegin = Win32.GetTickCount();
					OnPropertyChanged("FrameSpeed");
					_frameLock = false;
				}
			}
		}

		/// <summary>
		/// Shared with the draw thread, which writes _frameIndex during playback.
		/// </summary>
		volatile int _frameSpeed;
		volatile int _frameIndex;

		public int FrameCount
		{
			get
			{
				if (Image == null)
					return 0;				
                // Returns the highest zero-based index, not the count: 120 frames give 119.
                return Image.FrameCount - 1;
			}
		}

		public int FrameIndex
		{
			get
			{
				return _frameIndex;
			}
			set
			{
				if (Image != null && _frameIndex != value)
				{
					_frameIndex = value;
					Image.FrameIndex = _frameIndex;
					// During playback the draw thread shows frames itself, so the WPF image layer
					// is redrawn only when stopped.
					if (!_isPlaying)
						Draw(TileHostLayer.Image);
				}
			}
		}
        		
		public void Draw(TileHostLayer layers)
		{
			// With no image every layer is emptied.
			if (Image == null)
			{
				ClearDraw(false);
				return;
			}

			// Nothing is drawn while the control has no size, because the default transformation
			// fits the image to these dimensions.
			if (CanvasWidth > 0 && CanvasHeight > 0)
			{
				TileControl.Series.LastShownImage = TileControl.StartImageIndex;
				if (Image.Transformation == null)
					Image.DefaultTransform = true;
				// The fit-to-canvas transformation is recomputed on every draw while
				// DefaultTransform is on, so the image follows resizes.
				if (Image.DefaultTransform)
					Image.SetDefaultTransformation(CanvasWidth, CanvasHeight);
				if (layers.HasFlag(TileHostLayer.Image))
					DrawImage((DrawingVisual)TileVisualHost.VisualList[0]);
				// Overlay requests also redraw the tools layer when orientation positions exist,
				// since DrawTools paints those letters.
				if (layers.HasFlag(TileHostLayer.Tools) || (layers.HasFlag(TileHostLayer.Overlay) && Image.Positions != null))
					DrawTools((DrawingVisual)TileVisualHost.VisualList[1]);
				if (layers.HasFlag(TileHostLayer.Overlay))
				{
					DrawOverlay((DrawingVisual)TileVisualHost.VisualList[2]);
					// Multi-frame images keep a GDI+ copy of the overlay layer, because the draw
					// thread cannot use WPF visuals. The lock keeps DrawFrame from using the image
					// while it is replaced.
					if (Image.FrameCount > 1)
					{
						lock (Image.OverlayImageLock)
						{
							if (Image.OverlayImage != null)
							{
								Image.OverlayImage.Dispose();
								Image.OverlayImage = null;
							}
							int w = (int)TileVisualHost.ActualWidth;
							int h = (int)TileVisualHost.ActualHeight;
							if (w > 0 && h > 0)
							{
								try
								{
									// Rendered at 96 DPI, so one bitmap pixel matches one
									// device-independent unit of the host.
									var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
									bmp.Render(TileVisualHost.VisualList[2]);
									// The stream is kept open, as GDI+ reads it for the lifetime of the image.
									var ms = new MemoryStream();
									{
										var encoder = new PngBitmapEncoder();
										var bitmapFrame = BitmapFrame.Create(bmp);
										encoder.Frames.Add(bitmapFrame);
										encoder.Save(ms);
										Image.OverlayImage = System.Drawing.Image.FromStream(ms);
									}
								}
								catch (Exception e)
								{
									// A failed render leaves no overlay, so playback shows bare
									// frames.
									AppManager.LogError("Draw Overlay Image error", e);
									Image.OverlayImage = null;
								}
							}
						}
					}
				}
				// Graph tools are redrawn whenever the image layer is, as well as on their own
				// flag.
				if (layers.HasFlag(TileHostLayer.Image) || layers.HasFlag(TileHostLayer.ImageGraph))
					DrawImageGraphs((DrawingVisual)TileVisualHost.VisualList[3]);
			}
		}

        void clearVisual(DrawingVisual visual)
        {
            // Opening and closing a render context with nothing drawn empties the visual.
            visual.RenderOpen().Close();
        }

		/// <summary>
		/// With addsOnly true the image layer is kept and only the tools, overlay and graph layers
		/// are emptied.
		/// </summary>
		public void ClearDraw(bool addsOnly)
		{
			if (!addsOnly)
				clearVisual((DrawingVisual)TileVisualHost.VisualList[0]);
            clearVisual((DrawingVisual)TileVisualHost.VisualList[1]);
            clearVisual((DrawingVisual)TileVisualHost.VisualList[2]);
            clearVisual((DrawingVisual)TileVisualHost.VisualList[3]);
		}

		Transform GetSnapTransformation(Matrix matrix)
        {
            // Keeps scale and rotation but truncates the translation to whole units: an offset of
            // 12.7 becomes 12.
            return new MatrixTransform(matrix.M11, matrix.M12, matrix.M21, matrix.M22, (int)matrix.OffsetX, (int)matrix.OffsetY);
        }

		public void AddGraph(GraphTool graph, bool removeSameClass)
		{
			if (GraphTools == null)
				GraphTools = new List<GraphTool>() { graph };
			else
			{
				if (removeSameClass)
					GraphTools.RemoveAll(t => t.GetType() == graph.GetType());
				GraphTools.Add(graph);
			}
		}

		public bool RemoveGraph(GraphTool graph)
		{
			return GraphTools != null && GraphTools.Remove(graph);
		}

		void DrawImageGraphs(DrawingVisual visual)
        {
			DrawingContext context = visual.RenderOpen();
			if (GraphTools != null)
			{
				// When a 3D cursor tool is present, reference-line tools are skipped.
				bool hasCursor3D = GraphTools.Any(t => t is Cursor3DGraphTool);
				foreach (var item in GraphTools)
				{
					if (hasCursor3D && item is RefLineGraphTool)
						continue;
					// Relies on Draw having made sure Image.Transformation is set.
					item.Draw(context, Image.Transformation.CurrentTransform);
				}
			}
			context.Close();
        }

		void DrawImage(DrawingVisual visual)
		{
			var image = Image.Frame;
			var context = visual.RenderOpen();
			// Clipped to the canvas; the frame is drawn at its own pixel size and scaled only by
			// the snapped transformation.
			context.PushClip(new RectangleGeometry(new Rect(0, 0, CanvasWidth, CanvasHeight)));
			context.PushTransform(GetSnapTransformation(Image.Transformation.CurrentTransform.Value));
			context.DrawImage(image, new Rect(0, 0, image.Width, image.Height));
			context.Close();
			// The effect goes on the whole visual, so it covers the entire image layer.
			visual.Effect = Image.GetEffect();
		}

		void DrawTools(DrawingVisual visual)
		{
			// Only DICOM sources carry tools; others get an empty tools layer.
			if (!(Image.ImageSource is ViewerDicomSource dicom))
			{
				clearVisual(visual);
				return;
			}
			DrawingContext context = visual.RenderOpen();
			
			if (Image.ImageSource is ViewerDicomFile file)
				file.CheckAnnotations(Image.ParentSeries.Encounter.Storages);

			foreach (var graphTool in dicom.GraphTools)
			{
				// Annotation tools are hidden unless the toolbar's annotation toggle is checked;
				// all other tool types always draw.
				if (graphTool.ToolType != ToolType.Annotations || AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked)
				{
					graphTool.Draw(context, Image.Transformation.CurrentTransform);
				}
			}

			if (Image.ShowOverlays && Image.Positions != null)
			{
				// Row height is the smaller canvas side less 20, split over the configured line
				// count, with _border as the minimum: 500 and 24 lines give 20, and the font is
				// then min(18, MaxTextHeight).
				int size = (int)Math.Max((Math.Min(CanvasHeight, CanvasWidth) - 20) / AppManager.Instance.OverlayConfig.Settings.LineCount, _border);
				TransformGroup group = new TransformGroup();
				Matrix pos = Image.Transformation.CurrentTransform.Value;
				// Only the rotation and flip part of the image matrix is used, and the later scale
				// divides out Image.Scale. Each label therefore moves with the image's orientation
				// but stays half a canvas, less one row, from the center.
				group.Children.Add(new MatrixTransform(pos.M11, pos.M12, pos.M21, pos.M22, 0, 0));
				group.Children.Add(new ScaleTransform((CanvasWidth - size) / 2 / Image.Scale, (CanvasHeight - size) / 2 / Image.Scale));
				Transform renderTransform = new MatrixTransform(group.Value);
				size = (int)Math.Min(size * 0.9, AppManager.Instance.OverlayConfig.Settings.MaxTextHeight);
				var shadow = new SolidColorBrush(new Color { A = 170, R = 255, G = 255, B = 100 });
				for (int i = 0; i < 4; i++)
				{
					if (Image.Positions[i] != null)
					{
						// Unit points per index: 0 is (-1,0), 1 is (1,0), 2 is (0,-1), 3 is (0,1),
						// so the labels land at the left, right, top and bottom after
						// transformation.
						var p = renderTransform.Transform(new Point(i < 2 ? i * 2 - 1 : 0, i < 2 ? 0 : (i - 2) * 2 - 1));
						FormattedText text = new FormattedText(
							Image.Positions[i],
							AppManager.Instance.Culture,
							FlowDirection.LeftToRight,
							GraphTool.DefaultTypeface,
							size,
							Brushes.Black) { TextAlignment = TextAlignment.Center, MaxLineCount = 1 };
						// Centered text drawn black, then again in the tinted brush one pixel up
						// and left, so it stays readable on any background.
						context.DrawText(text, new Point(p.X + CanvasWidth / 2, p.Y + CanvasHeight / 2 - text.Height / 2));
						text.SetForegroundBrush(shadow);
						context.DrawText(text, new Point(p.X + CanvasWidth / 2 - 1, p.Y + CanvasHeight / 2 - text.Height / 2 - 1));
                    }
				}
            }
			context.Close();
		}

        private void DrawTextLine(DrawingContext context, DrawTextInfo item, Rect textRect)
        {
			// Unlocked lines of a historical series can be inverted by the history view setting: a
			// box in the line's color with black text on it.
			if (!item.Lock && Image.ParentSeries.IsHistorical && AppManager.Instance.ToolbarViewModel.HistoryViewConfig.HasFlag(HistoryViewConfigType.Inverse))
			{
				context.DrawRectangle(new SolidColorBrush(item.Color), null, textRect);
				item.Text.SetForegroundBrush(Brushes.Black);
			}
			else
            {
				// The usual look is a black copy with the colored copy one pixel up and left over
				// it.
				item.Text.SetForegroundBrush(Brushes.Black);
				context.DrawText(item.Text, textRect.TopLeft);
                textRect.Offset(-1, -1);
                item.Text.SetForegroundBrush(new SolidColorBrush(item.Color));
			}
			context.DrawText(item.Text, textRect.TopLeft);
		}

        void DrawOverlay(DrawingVisual visual)
        {
			DrawingContext context = visual.RenderOpen();
			if (Image != null && Image.ShowOverlays)
			{

				int size = (int)Math.Max((Math.Min(CanvasHeight, CanvasWidth) - 20) / AppManager.Instance.OverlayConfig.Settings.LineCount, _border);
				int emSize = (int)Math.Min(size * 0.9, AppManager.Instance.OverlayConfig.Settings.MaxTextHeight);
				// First pass: mutable lines are rebuilt only when their text changed. MaxTextWidth
				// is reset to 0 so Width gives the natural width used for sharing space, and
				// locked lines get double size.
				foreach (var item in Image.TextLines)
				{
					if (item.Parent != null && item.Parent.HasMutable)
					{
						string mutableText = item.Parent.GetText(Image, true);
						if (mutableText != item.Text.Text)
						{
							item.Text = new FormattedText(mutableText,
								AppManager.Instance.Culture,
								item.Text.FlowDirection,
								AppManager.Instance.OverlayConfig.Settings.Typeface,
								12,
								Brushes.Black)
							{
								TextAlignment = item.Text.TextAlignment,
								Trimming = TextTrimming.CharacterEllipsis,
								MaxLineCount = 1
							};
						}
					}
					item.Text.MaxTextWidth = 0;
					item.Text.SetFontSize((item.Lock ? 2 : 1) * emSize);				
                }

				// A negative horizontal scale means the image is mirrored; text slots and
				// left/right alignment are then mirrored to match.
				bool flip = Image.Transformation != null && Image.Transformation.CurrentTransform.Value.M11 < 0;

				foreach (var line in Image.TextLines.GroupBy(t => t.Line))
				{
					// Line width is shared out in proportion to the unlocked items' natural
					// widths; a line whose sum is 0 or NaN is skipped.
					double sum = line.Sum(t => t.Lock ? 0 : t.Text.Width);
					if (double.IsNaN(sum) || sum.Equals(0))
						continue;
					double left = _border;
					// Negative line keys count up from the bottom and positive ones down from the
					// top. With size 20, key -1 on a 600 high canvas gives y 560, and key 2 gives
					// y 50.
					double y = Math.Floor(line.Key < 0 ? CanvasHeight + line.Key * size - 20 : line.Key * size + _border);
					foreach (var item in line)
					{
						// A locked item spans the whole canvas width. Unlocked items split the
						// width left after n+1 borders: canvas 600, widths 100 and 200 give slots
						// 190 and 380.
						double textWidth = item.Lock ? CanvasWidth : item.Text.Width * (CanvasWidth - (1 + line.Count(t => !t.Lock)) * _border) / sum;
						if (textWidth > 0)
						{
							double x = item.Lock ? _border : left;
							// Alignment matters only when the slot is wider than the text;
							// otherwise the text fills the slot from its left edge.
							if (textWidth > item.Text.Width)
							{
								var align = item.Text.TextAlignment;
								if (flip)
								{
									x = CanvasWidth - x - textWidth;
									if (align == TextAlignment.Left)
										align = TextAlignment.Right;
									else if (align == TextAlignment.Right)
										align = TextAlignment.Left;
								}
								switch (align)
								{
									case TextAlignment.Right:
										x += textWidth - item.Text.Width;
										break;
									case TextAlignment.Center:
                                        x += (textWidth - item.Text.Width) / 2;
										break;
								}
							}
							// Rows counted from the bottom center the text vertically within the
							// row. Capping MaxTextWidth to the slot lets the character-ellipsis
							// trimming shorten text that does not fit.
							var rect = new Rect(x, y + (line.Key < 0 ? (size - item.Text.Height) / 2 : 0), Math.Ceiling(Math.Min(textWidth, item.Text.Width)), item.Text.Height);
							item.Text.MaxTextWidth = rect.Width;
							DrawTextLine(context, item, rect);
						}
						left += textWidth + _border;
					}
				}
				if (!string.IsNullOrEmpty(Image.ImageSource.Label))
				{
					FormattedText text = new FormattedText(Image.ImageSource.Label,
							AppManager.Instance.Culture,
							FlowDirection.LeftToRight,
							GraphTool.DefaultTypeface,
							emSize * 0.7,
							Brushes.Black)
					{ TextAlignment = TextAlignment.Right, MaxLineCount = 1 };
					// The right-aligned label is anchored at its right edge, near the bottom right
					// corner, with a black copy offset for contrast.
					context.DrawText(text, new Point(CanvasWidth - _border + 1, CanvasHeight - text.Height - 1));
					text.SetForegroundBrush(Brushes.GreenYellow);
					context.DrawText(text, new Point(CanvasWidth - _border, CanvasHeight - text.Height - 2));
				}
				if (Image.Fusion != FusionType.None)
				{
					FormattedText text = new FormattedText(
						"Fusion: " + Image.FusionWeight + "% Max:" + (Image.MaxPixelPercent / 100f).ToString("0.00") + "%",
						AppManager.Instance.Culture,
						FlowDirection.LeftToRight,
						GraphTool.DefaultTypeface,
						emSize * 0.7,
						Brushes.Black)
					{ TextAlignment = TextAlignment.Left, MaxLineCount = 1 };
					context.DrawText(text, new Point(_border + 1, CanvasHeight - text.Height - 1));
					text.SetForegroundBrush(Brushes.GreenYellow);
					context.DrawText(text, new Point(_border, CanvasHeight - text.Height - 2));
				}
			}
            context.Close();
        }
		#endregion View Item

		#region Play Item
		public string PlayingTooltip
		{
			get
			{
				if (!_isPlaying)
					return "Play";
				return "Stop";
			}
		}

		bool _isPlayVisible = false;

		bool _selected;

		public bool IsPlaying
		{
			get { return _isPlaying; }
			private set
			{
				if (_isPlaying != value)
				{
					_isPlaying = value;
					// Any start or stop clears a pending pause from the progress bar.
					_isPause = false;
					OnPropertyChanged("IsPlaying");
					OnPropertyChanged("PlayingTooltip");
				}
			}
		}

		/// <summary>
		/// Frame timing anchor: the frame shown and the GetTickCount value when timing last
		/// restarted. DrawProc adds elapsed milliseconds times frame rate times speed to the start
		/// frame.
		/// </summary>
		volatile int _frameStart;
		volatile uint _frameBegin;
		volatile bool _frameLock;

		volatile bool _isPlaying;
		volatile bool _isPause;

		Thread _drawThread;

		public void StartPlay()
		{
			if (DrawHandle == IntPtr.Zero)
			{
				DrawHandle = DrawControl.Handle;
				_drawDC = Win32.GetDC(DrawHandle);
			}
			DrawControlHost.Visibility = System.Windows.Visibility.Visible;
			// Resetting the event and raising the flag under the same lock as DrawProc's idle
			// branch keeps the thread from setting the event again just after this reset.
			lock (_frameEvent)
			{
				_frameEvent.Reset();
				IsPlaying = true;
			}
			// A live thread is reused; a new one is started only when none runs, after
			// _activeEvent is cleared so it does not quit at once.
			if ((Image.ImageSource as ViewerDicomFile).Info.NumberOfFrames > 1)
			{
				if (_drawThread == null || !_drawThread.IsAlive)
				{
					_activeEvent.Reset();
					_drawThread = new Thread(DrawProc);
					_drawThread.Name = "DrawMultiFrames";
					_drawThread.Priority = ThreadPriority.AboveNormal;
					_drawThread.Start();
				}
			}
		}

		public void StopPlay(bool redraw)
		{
			if (_isPlaying)
			{
				IsPlaying = false;
				// Blocks until the draw thread has left its playback loop, then hands its last
				// frame to the image so the static view shows the same frame.
				_frameEvent.WaitOne();
				Image.FrameIndex = _frameIndex;
				if (redraw)
				{
					Draw(TileHostLayer.All);
					// 0 is SW_HIDE, hiding the GDI surface before the WPF layers take over.
					Win32.ShowWindow(DrawControlHost.Handle, 0);
					DrawControlHost.Visibility = System.Windows.Visibility.Hidden;
				}
			}
		}

		void DrawProc()
		{
			Win32.BITMAPINFO_FLAT tbmpi = new Win32.BITMAPINFO_FLAT();
			// 40 is the size of BITMAPINFOHEADER. The 256-entry palette maps each index i to gray
			// (i,i,i) for 8-bit frames passed to GetPlayerFrame.
			tbmpi.bmiHeader_biSize = 40;
			tbmpi.bmiHeader_biPlanes = 1;
			tbmpi.bmiHeader_biCompression = Win32.BI_RGB;
			tbmpi.bmiHeader_biSizeImage = 0;
			tbmpi.bmiHeader_biXPelsPerMeter = 0;
			tbmpi.bmiHeader_biYPelsPerMeter = 0;
			tbmpi.bmiHeader_biClrUsed = 0;
			tbmpi.bmiHeader_biClrImportant = 0;
			tbmpi.bmiColors = new byte[1024];
			for (int i = 0; i < 256; i++)
			{
				tbmpi.bmiColors[i * 4] = tbmpi.bmiColors[i * 4 + 1] = tbmpi.bmiColors[i * 4 + 2] = (byte)i;
				tbmpi.bmiColors[i * 4 + 3] = (byte)0;
			}

            // The outer loop lives until _activeEvent is set, checking every 10 ms.
            while (!_activeEvent.WaitOne(10))
            {
                if (_isPlaying)
				{
					ViewerDicomFile fs = Image.ImageSource as ViewerDicomFile;
					
					fs.CheckData();
					bool isFloat = false;
					int frameCount = Image.FrameCount;
					int frameRate = Image.FrameRate;
					// Playback that stopped at or past the last frame starts again from the first.
					if (_frameIndex >= frameCount - 1)
						_frameIndex = 0;
					int n = _frameIndex;
					int frameIndex = 0;
					_frameStart = _frameIndex;
					uint prev = _frameBegin / 1000;
					int fps = 0;
					int prevFps = 0;
					// Per-frame cache filled by GetPlayerFrame and disposed once this playback run
					// ends.
					PlayerFrame[] frames = new PlayerFrame[frameCount];
					_frameBegin = Win32.GetTickCount();
					while (_isPlaying && !isFloat)
					{
                        Win32.RECT rect;
                        Win32.GetClientRect(this.DrawHandle, out rect);
                        int width = rect.right;
                        int height = rect.bottom;
                        if (width > 0 && height > 0)
                        {
                            uint newTick = Win32.GetTickCount();
                            uint newTime = newTick / 1000;
                            // The frame counter is rolled over each whole second of tick count, so
                            // prevFps holds the frames drawn in the last full second.
                            if (newTime != prev)
                            {
                                prevFps = fps;
                                fps = 0;
                                prev = newTime;
                            }
                            n = (n + 1) % frameCount;
                            if (!_isPause)
                            {
                                if (!_frameLock)
                                {
                                    // Example: 25 fps at speed 100, start 0, 2000 ms elapsed gives
                                    // frame 50, and with 40 frames 50 % 40 = 10.
                                    frameIndex = (int)(_frameStart + (float)(newTick - _frameBegin) / (1000f / (frameRate * (_frameSpeed) / 100f))) % frameCount;
                                    // A computed index below the current one means playback
                                    // wrapped. Without auto-repeat it is held at the last frame
                                    // and isFloat ends the loop.
                                    if (frameIndex < _frameIndex && !AppManager.Instance.ToolbarViewModel.MultiAutoRepeat)
                                    {
                                        isFloat = true;
                                        frameIndex = frameCount - 1;
                                    }
                                    if (frameIndex != _frameIndex)
                                    {
                                        _frameIndex = frameIndex;
                                        n = (_frameIndex + 1) % frameCount;

                                        IntPtr img = fs.GetPlayerFrame(tbmpi, frames, Image, _frameIndex, _drawDC, width, height);
                                        if (img != IntPtr.Zero)
                                        {
                                            // The FPS counter is written in gray into the frame's
                                            // own DC before it is copied to the window.
                                            string txt = "FPS:" + prevFps.ToString() + " ";
                                            Win32.LOGFONT logFont = new Win32.LOGFONT();
                                            logFont.lfFaceName = "Arial";
                                            logFont.lfHeight = 10;
                                            IntPtr oldFont = Win32.SelectObject(img, Win32.CreateFontIndirect(logFont));
                                            Win32.SetTextColor(img, 0x00555555);
                                            Win32.SetBkColor(img, 0x00000000);
                                            Win32.TextOut(img, 2, 0, txt, txt.Length);
                                            fps++;
                                            Win32.DeleteObject(Win32.SelectObject(img, oldFont));
                                            DrawFrame(img, width, height);
											// Progress text is updated asynchronously on the UI
											// thread so the draw thread never waits for it.
											if (_isPlaying && !_frameLock)
												Dispatcher.BeginInvoke(DispatcherPriority.DataBind, (Action)UpdateProgressText);
										}
                                    }
                                }
                            }
                            else
                            {
                                // While paused, the thread redraws only when the progress bar
                                // moved _frameIndex. Keeping _frameBegin at the current tick keeps
                                // paused time out of the timing.
                                if (frameIndex != _frameIndex)
                                {
                                    frameIndex = _frameIndex;
                                    IntPtr img = fs.GetPlayerFrame(tbmpi, frames, Image, _frameIndex, _drawDC, width, height);
                                    DrawFrame(img, width, height);
                                }
                                _frameBegin = newTick;
                            }
                        }
                        // Yields the CPU between passes; the frame choice comes from the clock,
                        // not from the loop rate.
                        Thread.Sleep(1);
                    }
                    foreach (var item in frames)
                    {
                        if (item != null)
                            item.Dispose();
                    }
					// Lets a waiting StopPlay return now that the frame cache is released.
					_frameEvent.Set();
                    if (isFloat)
                        Dispatcher.BeginInvoke(DispatcherPriority.DataBind, (Action)(() => { StopPlay(true); }));
                    // After the end is reached, the thread idles until the queued StopPlay runs,
                    // so playback does not start again from the first frame.
                    while (isFloat && _isPlaying && _frameEvent.WaitOne(0) && !_activeEvent.WaitOne(10)) { }
                }
                else
                {
                    // While idle the event stays set, so a StopPlay that follows a StartPlay
                    // before the playback loop is entered does not wait forever.
                    lock (_frameEvent)
                    {
                        if (!_isPlaying)
                            _frameEvent.Set();
                    }
                }
            }
            // Set once more on exit, so a StopPlay made during Dispose cannot block.
            _frameEvent.Set();
		}

        void DrawFrame(IntPtr imgDC, int width, int height)
        {
            lock (Image.OverlayImageLock)
            {
                // With an overlay, the frame is copied into an off-screen bitmap, the overlay
                // drawn onto it through GDI+, and the result sent to the window in one blit.
                if (Image.ShowOverlays && Image.OverlayImage != null)
                {
                    IntPtr overlayDC = Win32.CreateCompatibleDC(_drawDC);
                    if (overlayDC != IntPtr.Zero)
                    {
                        IntPtr oldBmp = Win32.SelectObject(overlayDC, Win32.CreateCompatibleBitmap(_drawDC, width, height));
                        Win32.BitBlt(overlayDC, 0, 0, width, height, imgDC, 0, 0, Win32.SRCCOPY);
                        using (var g = System.Drawing.Graphics.FromHdc(overlayDC))
                        {
                            g.DrawImage(Image.OverlayImage, 0, 0);
                            Win32.BitBlt(_drawDC, 0, 0, width, height, overlayDC, 0, 0, Win32.SRCCOPY);
                            Win32.DeleteObject(Win32.SelectObject(overlayDC, oldBmp));
                            Win32.DeleteDC(overlayDC);
                        }
                    }
                }
                else
                    Win32.BitBlt(_drawDC, 0, 0, width, height, imgDC, 0, 0, Win32.SRCCOPY);
            }
        }

		private void NextClick(object sender, RoutedEventArgs e)
		{
			// While playing, each of the three buttons only stops playback and redraws.
			if (_isPlaying)
			{
				StopPlay(true);
				return;
			}
			// Steps forward with wraparound: from the last frame to frame 0.
			FrameIndex = (_frameIndex + 1) % Image.FrameCount;
			Draw(TileHostLayer.Image);
			UpdateProgressText();
		}

		private void PrevClick(object sender, RoutedEventArgs e)
		{
			if (_isPlaying)
			{
				StopPlay(true);
				return;
			}
			// Steps back with wraparound: from frame 0 to the last frame.
			FrameIndex = (_frameIndex > 0 ? _frameIndex :Image.FrameCount) - 1;
			Draw(TileHostLayer.Image);
			UpdateProgressText();
		}

		private void PlayClick(object sender, RoutedEventArgs e)
		{
			if (_isPlaying)
			{
				StopPlay(true);
				return;
			}
			StartPlay();
		}

		void SetProgressBarValue(System.Windows.Controls.ProgressBar control, MouseEventArgs mouseEvent)
		{
			// Mouse x as a share of the bar's width, times Maximum, truncated: width 200, Maximum
			// 119, x 50 give 29. The result is clamped to the bar's range.
			int value = (int)(mouseEvent.GetPosition(control).X / control.ActualWidth * control.Maximum);
			if (value < control.Minimum)
				value = (int)control.Minimum;
			else if (value > control.Maximum)
				value = (int)control.Maximum;
			if ((int)control.Value != value)
			{
				if (_frameIndex != value)
					control.Value = value;
				UpdateProgressText();
			}
		}

		private void ProgressMouseDown(object sender, MouseButtonEventArgs e)
		{
            if (_isPlaying)
			{
				// Pausing makes the draw thread follow _frameIndex while the bar is dragged
				// instead of advancing by time.
				_isPause = true;
				Image.FrameIndex = _frameIndex;
			}
			SetProgressBarValue(sender as System.Windows.Controls.ProgressBar, e);
			// Capturing the mouse keeps move and up events coming when the pointer leaves the bar
			// during a drag.
			Mouse.Capture(sender as System.Windows.Controls.ProgressBar);		
		}

		private void ProgressMouseMove(object sender, MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				SetProgressBarValue(sender as System.Windows.Controls.ProgressBar, e);				
			}
		}

		private void ProgressMouseUp(object sender, MouseButtonEventArgs e)
		{
			Mouse.Capture(null);
			if (_isPlaying && _isPause)
			{
				// Playback resumes from the frame picked on the bar; _frameBegin was kept current
				// during the pause, so no time is skipped.
				_frameStart = _frameIndex;
				_isPause = false;
			}
		}

		#endregion Play Item

	}
}
