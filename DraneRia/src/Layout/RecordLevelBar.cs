/*
 * Draws a segmented level meter. The width is split into 2-pixel bars with 2-pixel gaps. Bars up
 * to the point that is Level / Maximum of the width use BrushOn, and the rest use BrushOff. Any
 * change to the brushes, Level or Maximum repaints it through OnPropertyChanged.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace DraneRia.Layout
{
    public class RecordLevelBar : DrawingCanvas
    {
        #region DESIGN PROPERTIES
        public static readonly DependencyProperty BrushOffProperty = DependencyProperty.Register("BrushOff", typeof(Brush), typeof(RecordLevelBar), new UIPropertyMetadata(Brushes.White, OnPropertyChanged));
        public Brush BrushOff
        {
            get { return (Brush)this.GetValue(BrushOffProperty); }
            set { this.SetValue(BrushOffProperty, value); }
        }
        public static readonly DependencyProperty BrushOnProperty = DependencyProperty.Register("BrushOn", typeof(Brush), typeof(RecordLevelBar), new UIPropertyMetadata(Brushes.Black, OnPropertyChanged));
        public Brush BrushOn
        {
            get { return (Brush)this.GetValue(BrushOnProperty); }
            set { this.SetValue(BrushOnProperty, value); }
        }
        private static void OnPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            RecordLevelBar bar = obj as RecordLevelBar;
            if (bar != null)
                bar.Draw();
        }
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(int), typeof(RecordLevelBar), new UIPropertyMetadata(100, OnPropertyChanged));
        public int Maximum
        {
            get { return (int)this.GetValue(MaximumProperty); }
            set { this.SetValue(MaximumProperty, value); }
        }
        public static readonly DependencyProperty LevelProperty = DependencyProperty.Register("Level", typeof(int), typeof(RecordLevelBar), new UIPropertyMetadata(0, OnPropertyChanged));
        public int Level
        {
            get { return (int)this.GetValue(LevelProperty); }
            set { this.SetValue(LevelProperty, value); }
        }
        #endregion
        public RecordLevelBar() : base()
        {
        }
    
       #region PRIVILEGED
        /// <summary>
        /// Unlike PlaySoundBar, this repaints whatever the Visibility, including while hidden.
        /// </summary>
        protected override void Draw()
        {
            DrawingContext drawingContext = this._drawing.RenderOpen();
            int end = 0;
            // Level scaled to pixels: Level 30 of Maximum 100 on a 100-wide bar gives 30.
            int value = (int)((double)this.Level * this.ActualWidth / this.Maximum);
            // Bars start every 4 pixels, and only while a full 2-pixel bar fits; on a 100-wide bar
            // the last one starts at 96.
            for (int i = end; i + 2 < this.ActualWidth; i += 4)
            {
                // A bar is lit when its left edge is at or before value, so with value 30 the bars
                // at 28 and below use BrushOn and the one at 32 uses BrushOff.
                Brush brush = (i > value ? this.BrushOff : this.BrushOn);
                drawingContext.DrawRectangle(brush, null, new Rect(i, 0, 2, this.ActualHeight));
            }
            drawingContext.Close();
        }

        #endregion

    }
}
