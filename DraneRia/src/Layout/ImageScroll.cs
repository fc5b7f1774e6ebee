/*
 * Draws a vertical strip in which each image of a series gets an equal-height band. Runs of viewed
 * and unviewed images are shaded, the window of _range images starting at _pos is highlighted, and
 * images whose ViewerDicomSource has a graph get a dot. The owner pushes position, range and
 * series in through SetParams, which redraws the strip or hides it. A click or drag maps the
 * pointer's Y to an image index, clamps it into _pos and raises PositionChanged so the owner can
 * follow.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DraneRia.Images;
using DraneRia.ViewModels;

namespace DraneRia.Layout
{
	[Localizability(LocalizationCategory.NeverLocalize)]
	public class ImageScroll : Control
	{
		#region Dependency properties

		/// <summary>
		/// Paints runs of images whose Viewed flag is false; viewed runs use Background. Its
		/// default is Control.Foreground's default value.
		/// </summary>
		public static readonly DependencyProperty UnviewedBrushProperty = DependencyProperty.Register(
			"UnviewedBrush", typeof(Brush), typeof(ImageScroll),
			new FrameworkPropertyMetadata(Control.ForegroundProperty.DefaultMetadata.DefaultValue, FrameworkPropertyMetadataOptions.None));

		[Category("Appearance")]
		[Bindable(true)]
		public Brush UnviewedBrush
		{
			get { return (Brush)GetValue(UnviewedBrushProperty); }
			set { SetValue(UnviewedBrushProperty, value); }
		}

		#endregion

		private int _pos;
		private int _range;
		private ImageSeriesModel _series;

		static ImageScroll()
		{
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ImageScroll), new FrameworkPropertyMetadata(typeof(ImageScroll)));
		}

		public int Position
		{
			get { return _pos; }
		}

		/// <summary>
		/// Does nothing when all three values equal the stored ones. Unlike mouse input, it never
		/// raises PositionChanged.
		/// </summary>
		public void SetParams(int pos, int range, ImageSeriesModel series)
		{
			if (_pos != pos || _range != range || _series != series)
			{
				_pos = pos;
				_range = range;
				_series = series;

				// When every image fits in the window (Images.Count <= range) there is nothing to
				// scroll, so the strip collapses.
				if (_series == null || series.Images.Count <= _range)
				{
					Visibility = Visibility.Collapsed;
					return;
				}
				Visibility = Visibility.Visible;
				InvalidateVisual();
			}
		}

		public event EventHandler PositionChanged;

		protected override void OnRender(DrawingContext drawingContext)
		{
			if (_series == null)
			{
				return;
			}

			int total = _series.Images.Count;
			if (_series == null || total < 2)
			{
				drawingContext.DrawRectangle(Background, null, new Rect(0, 0, RenderSize.Width, RenderSize.Height));
				return;
			}

			// paint unviewed, viewed and current position
			Rect r = new Rect(0, 0, RenderSize.Width, 0);
			double elemHeight = RenderSize.Height / total;

			// Consecutive images with the same Viewed flag are merged into one rectangle that
			// grows by elemHeight per image and is painted only when the flag flips. For example,
			// with a height of 300 and 30 images each band is 10 px, and viewed, viewed, unviewed
			// gives one 20 px and one 10 px rectangle.
			bool viewed = _series.Images[0].Viewed;
			bool hasGraphs = false;
			foreach (var image in _series.Images)
			{
				if (viewed != image.Viewed)
				{
					drawingContext.DrawRectangle(viewed ? Background : UnviewedBrush, null, r);
					viewed = image.Viewed;

					r.Y += r.Height;
					r.Height = 0;
				}
				r.Height += elemHeight;

				// check if any graphs exist
				if (!hasGraphs && image.ImageSource is ViewerDicomSource && (image.ImageSource as ViewerDicomSource).GraphExists)
				{
					hasGraphs = true;
				}
			}

			if (r.Height > 0)
			{
				// paint the rest
				drawingContext.DrawRectangle(viewed ? Background : UnviewedBrush, null, r);
			}

			r.Y = elemHeight * _pos;
			// The window is cut off at the last image: pos 25, range 10 and total 30 give 5 bands,
			// so 50 px at 10 px each.
			r.Height = elemHeight * (_pos + _range <= total ? _range : total - _pos);
			drawingContext.DrawRectangle(Foreground, null, r);

			if (hasGraphs)
			{
				// paint graph indicators
				int i = 0;
				Point pnt = new Point(r.Width / 2, 0);
				foreach (var image in _series.Images)
				{
					if (image.ImageSource is ViewerDicomSource && (image.ImageSource as ViewerDicomSource).GraphExists)
					{
						// yes, exists, paint
						pnt.Y = elemHeight * (i + 0.5);
						// Each dot is centred in its image's band. It uses Background inside the
						// Foreground window and Foreground outside it, so it always contrasts.
						drawingContext.DrawEllipse(pnt.Y < r.Top || pnt.Y > r.Top + r.Height ? Foreground : Background, null, pnt, 3.5, 3.5);
					}
					i++;
				}
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				ChangeValue(GetValueFromPoint(e.MouseDevice));
			}
		}

		private int GetValueFromPoint(MouseDevice mouse)
		{
			if (_series == null || !_series.Images.Any())
			{
				return 0;
			}
			// Scales Y to an index by proportion and truncates: Y 150, 20 images and height 400
			// give 7.5, so 7.
			return (int)(mouse.GetPosition(this).Y * (double)_series.Images.Count / RenderSize.Height);
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			ChangeValue(GetValueFromPoint(e.MouseDevice));
			// Capturing keeps OnMouseMove receiving a drag even after the pointer leaves the
			// strip, until the button-up releases it.
			CaptureMouse();
			e.Handled = true;
			base.OnMouseLeftButtonDown(e);
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			if (IsMouseCaptured)
			{
				e.Handled = true;
				ReleaseMouseCapture();
			}
			base.OnMouseLeftButtonUp(e);
		}

		/// <summary>
		/// Clamps the index before storing it, so a drag past the end with 10 images stores 9.
		/// Returns whether _pos changed.
		/// </summary>
		private bool ChangeValue(int newValue)
		{
			if (newValue < 0)
			{
				newValue = 0;
			}
			else
			{
				int total = _series != null ? _series.Images.Count : 0;
				if (newValue >= total)
				{
					newValue = total - 1;
				}
			}
			if (_pos != newValue)
			{
				_pos = newValue;
				InvalidateVisual();
				if (PositionChanged != null)
				{
					PositionChanged?.Invoke(this, EventArgs.Empty);
				}
				return true;
			}
			return false;
		}
	}
}
