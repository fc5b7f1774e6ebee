/*
 * Draws a playback bar: a filled rectangle from the left edge, whose width is Progress over Total
 * of the control width, and a line across the vertical middle. The user can press and drag on the
 * bar to set Progress. Every change to its dependency properties calls Draw through
 * OnPropertyChanged, and the base class also redraws on resize and when the bar becomes visible.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace DraneRia.Layout.Controls
{
    public class PlaySoundBar: DrawingCanvas
    {
        public static readonly DependencyProperty SoundBrushProperty = DependencyProperty.Register("SoundBrush", typeof(Brush), typeof(PlaySoundBar), new UIPropertyMetadata(Brushes.White, OnPropertyChanged));
        public static readonly DependencyProperty ProgressBrushProperty = DependencyProperty.Register("ProgressBrush", typeof(Brush), typeof(PlaySoundBar), new UIPropertyMetadata(Brushes.Black, OnPropertyChanged));
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register("Progress", typeof(long), typeof(PlaySoundBar), new UIPropertyMetadata(0L, OnPropertyChanged));
        public static readonly DependencyProperty TotalProperty = DependencyProperty.Register("Total", typeof(long), typeof(PlaySoundBar), new UIPropertyMetadata(0L, OnPropertyChanged));

        /// <summary>
        /// Pen for the middle line. If it is still null when Draw runs, Draw creates it from
        /// SoundBrush.
        /// </summary>
        private Pen _soundPen;

        public PlaySoundBar()
        {
        }

        public Brush SoundBrush
        {
            get { return (Brush)GetValue(SoundBrushProperty); }
            set
            {
                SetValue(SoundBrushProperty, value);
                _soundPen = new Pen(SoundBrush, 1.0);
            }
        }
        public Brush ProgressBrush
        {
            get { return (Brush)GetValue(ProgressBrushProperty); }
            set { SetValue(ProgressBrushProperty, value); }
        }
        public long Progress
        {
            get { return (long)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }
        public long Total
        {
            get { return (long)GetValue(TotalProperty); }
            set { SetValue(TotalProperty, value); }
        }

        private static void OnPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            PlaySoundBar self = obj as PlaySoundBar;
            if (self != null)
                self.Draw();
        }
        protected override void Draw()
        {
            // A hidden bar skips rendering. The base class redraws it when it becomes visible
            // again.
            if (Visibility != Visibility.Visible)
                return;
            var dc = _drawing.RenderOpen();
            if (_soundPen == null)
                _soundPen = new Pen(SoundBrush, 1.0);
            // The transparent rectangle covers the whole area so the bar is hit-testable
            // everywhere, letting clicks on the unfilled part reach the mouse handlers.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            // The filled width scales with Progress over Total. For example, Progress 30, Total
            // 120 and width 200 give a fill 50 wide.
            if (Progress > 0.0)
                dc.DrawRectangle(ProgressBrush, null, new Rect(0, 0, Progress * ActualWidth / Total, ActualHeight));
            dc.DrawLine(_soundPen, new Point(0, ActualHeight / 2), new Point(ActualWidth, ActualHeight / 2));
            dc.Close();
        }
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            // Capturing the mouse keeps move events arriving while the button is held, even
            // outside the bar, until the release in OnMouseLeftButtonUp.
            CaptureMouse();
            // Maps the click position to a value: X 50 on a width of 200 with Total 1000 gives
            // Progress 250. Unlike a drag, a click is not clamped to the range.
            Progress = (int)(e.GetPosition(this).X / RenderSize.Width * Total);
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            ReleaseMouseCapture();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.LeftButton == MouseButtonState.Pressed)
                Progress = Math.Max(0L, Math.Min(Total, (int)(e.GetPosition(this).X / RenderSize.Width * Total)));
        }
    }
}
