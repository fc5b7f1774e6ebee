/*
 * Lays out every page of a PDF document as centred rows of scaled pages and renders them, acting
 * as its own IScrollInfo inside a ScrollViewer. Open frees any previous document, loads the new
 * one under PDFData.PdfLock, and InitDocument then loads every page and records its size and the
 * largest width and height. InternalCalcPagesSizes derives _scale from the ScaleMode, wraps pages
 * into rows through FillRow to set each paint rectangle, then computes the extent and clamps the
 * scroll offsets. OnRender renders the visible pages at the current offsets into one 24-bit
 * bitmap, swaps or inverts channels, draws it and adds page borders. Scale setters and size
 * changes recompute layout; scrolling only invalidates.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DraneRia.Images;

namespace DraneRia.Layout
{
	public class PdfPanel : FrameworkElement, IScrollInfo
	{
		/// <summary>
		/// Multiplier from page units to pixels. It is recomputed in the fit modes and kept as set
		/// in smScale, with a floor of 0.08.
		/// </summary>
		private float _scale;
		private pdfium.PdfDocument _document;
		/// <summary>
		/// _pages and _sizes are parallel arrays indexed by page number.
		/// </summary>
		private pdfium.PdfPage[] _pages;
		private PageSize[] _sizes;
		/// <summary>
		/// Pins the array passed to Open(byte[]). FreeDocument releases it.
		/// </summary>
		private GCHandle _dataHandle;

		private Size _extent = new Size(0, 0);
		private Size _viewport = new Size(0, 0);

		private ScaleMode _scaleMode;

		/// <summary>
		/// Largest unscaled page width and height, used by both fit modes.
		/// </summary>
		private int _maxWidth;
		private int _maxHeight;

		private int _pagesPerWidth;
		private int _pagesPerHeight;

		/// <summary>
		/// Integer pixel offsets, kept within 0 and extent minus viewport.
		/// </summary>
		private int _scrollX;
		private int _scrollY;

		private SolidColorBrush _background;
		private Pen _penBorder;

		/// <summary>
		/// DrawOffset is the margin around the layout and between pages in a row. PagesGap only
		/// enters the smPages scale formula.
		/// </summary>
		private const int DrawOffset = 5;
		private const int PagesGap = 5;

		/// <summary>
		/// smPageWidth fits the widest page to the panel width, smScale keeps the scale from
		/// ScalePercent, and smPages fits a grid of the largest page, _pagesPerWidth by
		/// _pagesPerHeight, into the panel.
		/// </summary>
		public enum ScaleMode
			{ smPageWidth, smScale, smPages }

		/// <summary>
		/// Width and Height are the unscaled page size truncated to int. The Paint fields are the
		/// scaled rectangle in layout coordinates, before scrolling.
		/// </summary>
		public class PageSize
		{
			public int Width;
			public int Height;
			public int PaintX;
			public int PaintY;
			public int PaintWidth;
			public int PaintHeight;
		}

		public PdfPanel()
		{
			_background = (SolidColorBrush)TryFindResource("Text.Background") ?? Brushes.DarkGray;
			_penBorder = new Pen(new SolidColorBrush(Color.FromArgb(255, 200, 200, 200)), 1);
		}

		/// <summary>
		/// Reads _sizes[0] first, so it expects at least one page.
		/// </summary>
		private void CalcMaxSizes()
		{
			_maxWidth = _sizes[0].Width;
			_maxHeight = _sizes[0].Height;
			for (int i = 1; i < _sizes.Length; i++)
			{
				if (_maxWidth < _sizes[i].Width)
				{
					_maxWidth = _sizes[i].Width;
				}
				if (_maxHeight < _sizes[i].Height)
				{
					_maxHeight = _sizes[i].Height;
				}
			}
		}

		public float Scale
		{
			get { return _scale; }
		}

		private void Update()
		{
			InvalidateVisual();
		}

		public void SetPagesPerHeight(int value)
		{
			// Ignored for zero, negative or unchanged values, so re-sending the same count while
			// in another mode does not switch to smPages.
			if (_pagesPerHeight != value && value > 0)
			{
				_pagesPerHeight = value;
				_scaleMode = ScaleMode.smPages;
				InternalCalcPagesSizes();
				Update();
			}
		}

		public void SetPagesPerWidth(int value)
		{
			if (_pagesPerWidth != value && value > 0)
			{
				_pagesPerWidth = value;
				_scaleMode = ScaleMode.smPages;
				InternalCalcPagesSizes();
				Update();
			}
		}

		public ScaleMode ModeScale
		{
			get { return _scaleMode; }
			set {
				if (_scaleMode != value)
				{
					_scaleMode = value;
					InternalCalcPagesSizes();
					Update();
				}
			}
		}

		public int ScalePercent
		{
			get { return (int)(_scale * 100); }
			set
			{
				// Clamps to 30..500 percent: 25 becomes a scale of 0.30. Repeating the current
				// value still switches the mode to smScale.
				int newScale = value;
				if (value < 30)
				{
					newScale = 30;
				}
				else if (value > 500)
				{
					newScale = 500;
				}
				if ((int)(_scale * 100) != newScale || _scaleMode != ScaleMode.smScale)
				{
					_scale = newScale / 100f;
					_scaleMode = ScaleMode.smScale;
					InternalCalcPagesSizes();
					Update();
				}
			}
		}

		private void FillRow(int B, int E, ref int x, ref int y, ref int maxPW, int maxPH)
		{
			// On entry x is the right edge the row reached. Halving the leftover width centres the
			// row: with a width of 800 and x of 305, the row starts at 250 and ends near 550. It
			// never starts left of the margin.
			x = (int)((RenderSize.Width - x + DrawOffset) / 2);
			if (x < DrawOffset)
			{
				x = DrawOffset;
			}
			for (int i = B; i <= E; i++)
			{
				var p = _sizes[i];

				p.PaintX = x;
				p.PaintY = y;
				p.PaintWidth = (int)(_scale * p.Width);
				p.PaintHeight = (int)(_scale * p.Height);
				x += DrawOffset + p.PaintWidth;
			}
			if (maxPW < x - DrawOffset)
			{
				maxPW = x - DrawOffset;
			}
			// Rows are as tall as their tallest page (maxPH). maxPW keeps the widest row's right
			// edge for the extent.
			y += maxPH + DrawOffset;
		}

		private void InternalCalcPagesSizes()
		{
			PageSize p;
			int x;
			int y;
			int numH;
			int maxPW;

			if (_document == null)
			{
				return;
			}

			switch (_scaleMode)
			{
			case ScaleMode.smPageWidth:
				// Render width minus both margins, divided by the widest unscaled page.
				_scale = (float)((RenderSize.Width - DrawOffset * 2) / _maxWidth);
				break;
			case ScaleMode.smPages:
				// Takes the tighter of the width and height fits. For a 1000x800 panel, 2 pages
				// across, 1 down and a 600x800 largest page: (1000-10-5)/1200 ≈ 0.82 against
				// (800-10)/800 ≈ 0.99, so 0.82.
				_scale = (float)Math.Min((RenderSize.Width - DrawOffset * 2 - (_pagesPerWidth - 1) * PagesGap) / (_maxWidth * _pagesPerWidth),
										 (RenderSize.Height - DrawOffset * 2 - (_pagesPerHeight - 1) * PagesGap) / (_maxHeight * _pagesPerHeight));
				break;
			}
			if (_scale < 0.08)
			{
				_scale = 0.08f;
			}

			p = _sizes[0];
			x = DrawOffset + (int)(_scale * p.Width);
			y = DrawOffset;
			numH = (int)(_scale * p.Height);
			maxPW = x;
			int first = 0;

			// Page 0 always opens the first row. Each later page starts a new row when it would
			// overflow the width, or in smPages once the row holds _pagesPerWidth pages. numH
			// follows the tallest page of the current row.
			for (int i = 1; i < _sizes.Length; i++)
			{
				p = _sizes[i];
				int w = (int)(_scale * p.Width);
				if (RenderSize.Width < x + DrawOffset + w ||
					_scaleMode == ScaleMode.smPages && i - first == _pagesPerWidth)
				{
					// new row needed
					FillRow(first, i - 1, ref x, ref y, ref maxPW, numH);
					x = DrawOffset + w;
					first = i;
					numH = 0;
				}
				else
				{
					x += w + DrawOffset;
				}
				int h = (int)(_scale * p.Height);
				if (numH < h)
				{
					numH = h;
				}
			}
			// The last row is never closed inside the loop, so it is filled here.
			FillRow(first, _sizes.Length - 1, ref x, ref y, ref maxPW, numH);

			// max extent
			_extent.Width = maxPW + DrawOffset;
			_extent.Height = y - DrawOffset + DrawOffset;
			_viewport = new Size(ActualWidth, ActualHeight);
			// Shrinking the layout can leave offsets past the new end, so they are pulled back
			// into range before the ScrollViewer refreshes its bars.
			if (ScrollOwner != null)
			{
				if (_scrollX > _extent.Width - _viewport.Width)
				{
					_scrollX = (int)(_extent.Width - _viewport.Width);
					if (_scrollX < 0)
					{
						_scrollX = 0;
					}
				}
				if (_scrollY > _extent.Height - _viewport.Height)
				{
					_scrollY = (int)(_extent.Height - _viewport.Height);
					if (_scrollY < 0)
					{
						_scrollY = 0;
					}
				}
				ScrollOwner.InvalidateScrollInfo();
			}
		}

		public void RealSize()
		{
			// Page sizes are in 1/72-inch units, so a DpiX of 96 gives 133 percent.
			ScalePercent = (int)(100 * ViewerPdfSource.DpiX / 72);
		}

		public void WholePage()
		{
			_pagesPerHeight = 1;
			_pagesPerWidth = 1;
			_scaleMode = ScaleMode.smPages;
			InternalCalcPagesSizes();
			Update();
		}

		public void PageWidth()
		{
			_scaleMode = ScaleMode.smPageWidth;
			InternalCalcPagesSizes();
			Update();
		}

		public void ManyPages(int perHeight, int perWidth)
		{
			// Caps columns at the page count and rows at the number needed. 5 pages, 2 across and
			// 4 down: 4 exceeds 5/2 = 2, so rows become ceil(2.5) = 3. It needs an open document
			// and a positive perWidth.
			_pagesPerWidth = perWidth > _pages.Length ? _pages.Length : perWidth;
			_pagesPerHeight = perHeight > _pages.Length / _pagesPerWidth ? (int)Math.Ceiling(_pages.Length / (float)_pagesPerWidth) : perHeight;
			_scaleMode = ScaleMode.smPages;
			InternalCalcPagesSizes();
			Update();
		}

		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			if (Keyboard.Modifiers == ModifierKeys.Control)
			{
				// One standard wheel notch (Delta 120) zooms by 10 percent. Without Ctrl, the
				// wheel goes to the base handler.
				ScalePercent += e.Delta / 12;
				e.Handled = true;
			}
			else
			{
				base.OnMouseWheel(e);
			}
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			// Re-lays out and returns without calling base when the size really changed and a
			// document is open.
			if (_document != null && !sizeInfo.PreviousSize.Equals(sizeInfo.NewSize))
			{
				InternalCalcPagesSizes();
				InvalidateVisual();
				return;
			}
			base.OnRenderSizeChanged(sizeInfo);
		}

		[SuppressMessage("Microsoft.Interoperability", "CA1404:CallGetLastErrorImmediatelyAfterPInvoke",
			Justification = "<Pending>")]
		protected override unsafe void OnRender(DrawingContext dc)
		{
			Rect rectAll = new Rect(0, 0, RenderSize.Width, RenderSize.Height);

			if (_document != null)
			{
				// get stride
				int W = ((int)rectAll.Width * 3 + 3) / 4 * 4;
				int w = (int)rectAll.Width;
				int h = (int)rectAll.Height;

				// front render
				lock (PDFData.PdfLock)
				{
					using (pdfium.PdfBitmap bmp = new pdfium.PdfBitmap(w, h, IntPtr.Zero, W))
					{
						// draw background
						bmp.Fill((uint)((_background.Color.A << 24) | (_background.Color.R << 16) | (_background.Color.G << 8) | _background.Color.B));

						IntPtr buffer = IntPtr.Zero;

						// draw pages
						for (int i = 0; i < _sizes.Length; i++)
						{
							var p = _sizes[i];

							// check if it is visible at all
							Rect rect = new Rect(p.PaintX - _scrollX, p.PaintY - _scrollY, p.PaintWidth, p.PaintHeight);
							if (rect.IntersectsWith(rectAll))
							{
								int left = (int)rect.X;
								int top = (int)rect.Y;
								int right = (int)rect.Right;
								int bottom = (int)rect.Bottom;

								// render the page
								buffer = bmp.Render(_pages[i], left, top, right - left, bottom - top, 1);

								// Read per visible page from the toolbar state, so a toggle takes
								// effect on the next render.
								bool invert = AppManager.Instance.ToolbarViewModel.InvertDocumentImages;

								// copy to WriteableBitmap from left, top to right, bottom
								if (left < 0)
								{
									left = 0;
								}
								if (top < 0)
								{
									top = 0;
								}
								if (right > w)
								{
									right = w;
								}
								if (bottom > h)
								{
									bottom = h;
								}

								// Walks the clamped rectangle row by row, W bytes apart. Each
								// pixel swaps bytes 0 and 2 to match Rgb24, and with invert also
								// complements all three channels.
								byte* after = (byte*)buffer + top * W + left * 3;
								for (int y = top; y < bottom; y++)
								{
									byte* after2 = after;

									for (int x = left; x < right; x++)
									{
										byte a = after2[2]; // B
										if (invert)
										{
											after2[2] = (byte)(255 - after2[0]);
											after2[1] = (byte)(255 - after2[1]);
											*after2 = (byte)(255 - a); // B
										}
										else
										{
											after2[2] = *after2; // B
											*after2 = a; // B
										}
										after2 += 3;
									}

									after += W;
								}
							}
						}

						// get bitmap data
						if (buffer != IntPtr.Zero)
						{
							// copy bitmap contents
							WriteableBitmap bm = new WriteableBitmap(w, h, 96, 96, PixelFormats.Rgb24, null);
							bm.WritePixels(new Int32Rect(0, 0, w, h), buffer, W * h, W);

							// paint that
							dc.DrawImage(bm, rectAll);

							// paint borders
							for (int i = 0; i < _sizes.Length; i++)
							{
								var p = _sizes[i];
								// The half-pixel shift with a 1 px pen puts each border line
								// exactly on the pixel row outside the page.
								Rect rect = new Rect(p.PaintX - _scrollX - 0.5, p.PaintY - _scrollY - 0.5, p.PaintWidth + 1, p.PaintHeight + 1);
								if (rect.IntersectsWith(rectAll))
								{
									dc.DrawRectangle(Brushes.Transparent, _penBorder, rect);
								}
							}
						}

						return;
					}
				}
			}

			dc.DrawRectangle(_background, null, rectAll);
		}

		/// <summary>
		/// Disposes pages, then the document, then the pinned data, all under the library lock.
		/// _document becomes null, which layout and rendering check before doing anything.
		/// </summary>
		public void FreeDocument()
		{
			if (_document != null)
			{
				lock (PDFData.PdfLock)
				{
					foreach (var page in _pages)
					{
						GC.SuppressFinalize(page);
						page.Dispose();
					}

					_document.Dispose();
					if (_dataHandle.IsAllocated)
					{
						_dataHandle.Free();
					}
				}
				_document = null;
			}
		}

		private void InitDocument()
		{
			int numPages = _document.GetPageCount();

			_pages = new pdfium.PdfPage[numPages];
			_sizes = new PageSize[numPages];

			for (int i = 0; i < numPages; i++)
			{
				var page = _document.LoadPage(i);
				GC.KeepAlive(page);
				_pages[i] = page;
				_sizes[i] = new PageSize
				{
					Width = (int)page.GetWidth(),
					Height = (int)page.GetHeight()
				};
			}
			CalcMaxSizes();

			// A newly opened document always starts scrolled to the top-left.
			_scrollX = 0;
			_scrollY = 0;

			InternalCalcPagesSizes();
		}

		[SuppressMessage("Microsoft.Interoperability",
			"CA1404:CallGetLastErrorImmediatelyAfterPInvoke",
			Justification = "<Pending>")]
		public unsafe bool Open(byte[] data, int size)
		{
			FreeDocument();

			// On failure _document returns to null and the pinned handle is freed, so no state is
			// left behind. Update redraws in either case.
			_document = new pdfium.PdfDocument();

			// The array stays pinned until the document is freed.
			_dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
			fixed (byte* temp = data)
			{
				bool result;
				lock (PDFData.PdfLock)
				{
					result = _document.LoadMemory((IntPtr)temp, size);
					if (result)
					{
						InitDocument();
					}
					else
					{
						_document = null;
						_dataHandle.Free();
					}
				}
				Update();
				return result;
			}
		}

		/// <summary>
		/// Loads from a path, so nothing has to be pinned. Otherwise it follows the same steps as
		/// the byte-array overload.
		/// </summary>
		public bool Open(string fileName)
		{
			FreeDocument();

			_document = new pdfium.PdfDocument();

			bool result;
			lock (PDFData.PdfLock)
			{
				result = _document.LoadFile(fileName);
				if (result)
				{
					InitDocument();
				}
				else
				{
					_document = null;
				}
			}
			Update();
			return result;
		}

		#region IScrollInfo impl

		public ScrollViewer ScrollOwner { get; set; }
		public bool CanVerticallyScroll { get; set; }
		public bool CanHorizontallyScroll { get; set; }

		public double ExtentWidth { get { return _extent.Width; } }
		public double ExtentHeight { get { return _extent.Height; } }
		public double ViewportWidth { get { return _viewport.Width; } }
		public double ViewportHeight { get { return _viewport.Height; } }
		public double HorizontalOffset { get { return _scrollX; } }
		public double VerticalOffset { get { return _scrollY; } }

		/// <summary>
		/// Line steps move a tenth of the viewport, page steps a whole viewport.
		/// </summary>
		public void LineUp()
		{
			SetVerticalOffset(VerticalOffset - _viewport.Height / 10);
		}

		public void LineDown()
		{
			SetVerticalOffset(VerticalOffset + _viewport.Height / 10);
		}

		public void LineLeft()
		{
			SetHorizontalOffset(HorizontalOffset - _viewport.Width / 10);
		}

		public void LineRight()
		{
			SetHorizontalOffset(HorizontalOffset + _viewport.Width / 10);
		}

		public Rect MakeVisible(Visual visual, Rect rectangle)
		{
			SetHorizontalOffset(rectangle.X + _scrollX);
			SetVerticalOffset(rectangle.Y + _scrollY);
			return new Rect(-_scrollX, -_scrollY, ViewportWidth, ViewportHeight);
		}

		public void MouseWheelUp()
		{
			// The wheel scrolls horizontally when there is no vertical scroll bar or Shift is
			// held. This reads ScrollOwner, so that must be set.
			if (ScrollOwner.ComputedVerticalScrollBarVisibility != Visibility.Visible  ||
				Keyboard.Modifiers == ModifierKeys.Shift)
			{
				SetHorizontalOffset(HorizontalOffset - _viewport.Width / 10);
			}
			else
			{
				SetVerticalOffset(VerticalOffset - _viewport.Height / 10);
			}
		}

		public void MouseWheelDown()
		{
			if (ScrollOwner.ComputedVerticalScrollBarVisibility != Visibility.Visible ||
				Keyboard.Modifiers == ModifierKeys.Shift)
			{
				SetHorizontalOffset(HorizontalOffset + _viewport.Width / 10);
			}
			else
			{
				SetVerticalOffset(VerticalOffset + _viewport.Height / 10);
			}
		}

		public void MouseWheelLeft()
		{
			SetHorizontalOffset(HorizontalOffset - _viewport.Width / 10);
		}

		public void MouseWheelRight()
		{
			SetHorizontalOffset(HorizontalOffset + _viewport.Height / 10);
		}

		public void PageUp()
		{
			SetVerticalOffset(VerticalOffset - _viewport.Height);
		}

		public void PageDown()
		{
			SetVerticalOffset(VerticalOffset + _viewport.Height);
		}

		public void PageLeft()
		{
			SetHorizontalOffset(HorizontalOffset - _viewport.Width);
		}

		public void PageRight()
		{
			SetHorizontalOffset(HorizontalOffset + _viewport.Width);
		}

		public void SetVerticalOffset(double offset)
		{
			int newY = 0;
			// Clamps into [0, extent - viewport] and truncates to int. With an extent of 2000, a
			// viewport of 500 and an offset of 1800, the result is 1500. It only redraws when the
			// value actually changes.
			if (offset < 0 || _viewport.Height >= _extent.Height)
			{
				newY = 0;
			}
			else if (offset + _viewport.Height >= _extent.Height)
			{
				newY = (int)(_extent.Height - _viewport.Height);
			}
			else
			{
				newY = (int)offset;
			}
			if (newY != _scrollY)
			{
				_scrollY = newY;
				InvalidateVisual();
				if (ScrollOwner != null)
				{
					ScrollOwner.InvalidateScrollInfo();
				}
			}
		}

		public void SetHorizontalOffset(double offset)
		{
			int newX = 0;
			if (offset < 0 || _viewport.Width >= _extent.Width)
			{
				newX = 0;
			}
			else if (offset + _viewport.Width >= _extent.Width)
			{
				newX = (int)(_extent.Width - _viewport.Width);
			}
			else
			{
				newX = (int)offset;
			}
			if (newX != _scrollX)
			{
				_scrollX = newX;
				InvalidateVisual();
				if (ScrollOwner != null)
				{
					ScrollOwner.InvalidateScrollInfo();
				}
			}
		}

		#endregion 
	}
}
