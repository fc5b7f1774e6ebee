/*
 * Draws a segmented level meter of bars 2 pixels wide, one every 4 pixels across the width. Bars
 * up to the pixel that Level over Maximum maps to use BrushOn, and the rest use BrushOff. A change
 * to any of its four dependency properties redraws it, and the base class redraws it on resize and
 * visibility changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DraneRia.Layout.Controls
{
    public class RecordLevelBar: DrawingCanvas
    {
        public static readonly DependencyProperty BrushOffProperty = DependencyProperty.Register("BrushOff", typeof(Brush), typeof(RecordLevelBar), new UIPropertyMetadata(Brushes.White, OnPropertyChanged));
        public static readonly DependencyProperty BrushOnProperty = DependencyProperty.Register("BrushOn", typeof(Brush), typeof(RecordLevelBar), new UIPropertyMetadata(Brushes.Black, OnPropertyChanged));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(int), typeof(RecordLevelBar), new UIPropertyMetadata(100, OnPropertyChanged));
        public static readonly DependencyProperty LevelProperty = DependencyProperty.Register("Level", typeof(int), typeof(RecordLevelBar), new UIPropertyMetadata(0, OnPropertyChanged));

        public RecordLevelBar()
        {
        }

        public Brush BrushOff
        {
            get { return (Brush)GetValue(BrushOffProperty); }
            set { SetValue(BrushOffProperty, value); }
        }
        public Brush BrushOn
        {
            get { return (Brush)GetValue(BrushOnProperty); }
            set { SetValue(BrushOnProperty, value); }
        }
        private static void OnPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            RecordLevelBar self = obj as RecordLevelBar;
            if (self != null)
                self.Draw();
        }

        public int Maximum
        {
            get { return (int)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }
        public int Level
        {
            get { return (int)GetValue(LevelProperty); }
            set { SetValue(LevelProperty, value); }
        }

        protected override void Draw()
        {
            var dc = _drawing.RenderOpen();
            var x = 0;
            // lv is the lit length in pixels. For example, Level 50, Maximum 100 and width 200
            // give 100, so the bars starting at 0, 4, …, 100 are lit.
            var lv = (int)((double)Level * (double)(ActualWidth) / Maximum);
            // x + 2 < width keeps every bar fully inside. For a width of 10, bars start at 0 and
            // 4, and the loop stops at 8 because 8 + 2 is not below 10.
            for (; x + 2 < ActualWidth; x += 4)
                dc.DrawRectangle((x <= lv) ? BrushOn : BrushOff, null, new Rect(x, 0, 2, ActualHeight));
            dc.Close();
        }
    }
}
