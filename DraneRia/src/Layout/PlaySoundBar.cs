/*
 * Draws a seekable playback bar: a filled rectangle for the played share of Total and a line
 * across the middle, and lets the user click or drag to set Progress. Every dependency property
 * change goes through OnPropertyChanged to Draw. A binding on Progress therefore both repaints the
 * bar and receives the position the user picks.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;

namespace DraneRia.Layout
{
    public class PlaySoundBar : DrawingCanvas
    {
        public static readonly DependencyProperty SoundBrushProperty = DependencyProperty.Register("SoundBrush", typeof(Brush), typeof(PlaySoundBar), new UIPropertyMetadata(Brushes.White, OnPropertyChanged));
        public static readonly DependencyProperty ProgressBrushProperty = DependencyProperty.Register("ProgressBrush", typeof(Brush), typeof(PlaySoundBar), new UIPropertyMetadata(Brushes.Black, OnPropertyChanged));
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register("Progress", typeof(long), typeof(PlaySoundBar), new UIPropertyMetadata(0L, OnPropertyChanged));
        public static readonly DependencyProperty TotalProperty = DependencyProperty.Register("Total", typeof(long), typeof(PlaySoundBar), new UIPropertyMetadata(0L, OnPropertyChanged));

        #region PROPERTIES

        public Brush SoundBrush
        {
            get { return (Brush)this.GetValue(SoundBrushProperty); }
            set
            {
                this.SetValue(SoundBrushProperty, value);
                this._soundPen = new Pen(this.SoundBrush, 1D);
            }
        }

        public Brush ProgressBrush
        {
            get { return (Brush)this.GetValue(ProgressBrushProperty); }
            set { this.SetValue(ProgressBrushProperty, value); }
        }

        public long Progress
        {
            get { return (long)this.GetValue(ProgressProperty); }
            set { this.SetValue(ProgressProperty, value); }
        }
        public long Total
        {
            get { return (long)this.GetValue(TotalProperty); }
            set { this.SetValue(TotalProperty, value); }
        }
        #endregion

        /// <summary>
        /// Cached pen for the centre line; null means Draw must rebuild it from SoundBrush.
        /// </summary>
        private Pen _soundPen;

        private static void OnPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            PlaySoundBar bar = obj as PlaySoundBar;
            if (bar != null)
            {
                // A new brush invalidates the cached pen, and Draw recreates it on its next pass.
                if (e.Property == SoundBrushProperty)
                    bar._soundPen = null;
                bar.Draw();
            }
        }

        protected override void Draw()
        {
            if (this.Visibility != Visibility.Visible)
                return;

            DrawingContext drawingContext = this._drawing.RenderOpen();
            if (this._soundPen == null)
                this._soundPen = new Pen(this.SoundBrush, 1D);
            // A transparent fill over the whole area makes every point hit-testable, so clicks
            // reach the mouse handlers even away from the line and the progress fill.
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(0.0, 0.0, this.ActualWidth, this.ActualHeight));
            // The fill width is Progress / Total of the width: Total 200 and Progress 50 on a
            // 400-wide bar give 100.
            if (Progress > 0)
                drawingContext.DrawRectangle(this.ProgressBrush, null, new Rect(0.0, 0.0, (double)Progress * this.ActualWidth / (double)Total, this.ActualHeight));
            drawingContext.DrawLine(this._soundPen, new Point(0.0, this.ActualHeight / 2.0), new Point(this.ActualWidth, this.ActualHeight / 2.0));
            drawingContext.Close();
        }
        #region PRIVILEGED
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Capturing the mouse keeps move events arriving while the user drags outside the bar,
            // until the button is released.
            this.CaptureMouse();
            // Position maps linearly onto Total: a click at x 100 on a 400-wide bar with Total 200
            // sets Progress to 50.
            this.Progress = (int)(e.GetPosition(this).X / this.RenderSize.Width * Total);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            this.ReleaseMouseCapture();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Dragging past either end clamps Progress to 0 or Total.
                this.Progress = Math.Max(0L, Math.Min(Total, (int)(e.GetPosition(this).X / this.RenderSize.Width * Total)));
            }
        }
        #endregion


    }
}
