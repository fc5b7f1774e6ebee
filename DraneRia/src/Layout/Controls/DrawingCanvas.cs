/*
 * Hosts one DrawingVisual as its only visual and logical child, and calls the virtual Draw
 * whenever the element is resized or becomes visible. Subclasses override Draw and render into
 * _drawing.
 */
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;

namespace DraneRia.Layout.Controls
{
    public class DrawingCanvas : FrameworkElement
    {
        protected DrawingVisual _drawing;

        public DrawingCanvas()
        {
            _drawing = new DrawingVisual();
            AddVisualChild(_drawing);
            AddLogicalChild(_drawing);

            IsVisibleChanged += VisibleChanged;
        }
        private void VisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Visibility == Visibility.Visible)
                Draw();
        }
        /// <summary>
        /// The index is ignored because VisualChildrenCount is always 1, so WPF only ever asks for
        /// index 0.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            return _drawing;
        }
        protected override int VisualChildrenCount
        {
            get { return 1; }
        }
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            Draw();
        }
        protected virtual void Draw()
        {
        }
    }
}
