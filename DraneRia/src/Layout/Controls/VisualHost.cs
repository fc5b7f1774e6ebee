/*
 * Wraps one DrawingVisual that callers get through dv or GetVisual and draw into directly. It
 * reports that visual as its single visual child but, unlike DrawingCanvas, not as a logical
 * child.
 */
using System.Windows;
using System.Windows.Media;

namespace DraneRia.Layout.Controls
{
    public class VisualHost : FrameworkElement
    {
        public DrawingVisual dv = new DrawingVisual();

        public VisualHost()
        {
            AddVisualChild(dv);
        }
        protected override int VisualChildrenCount
        {
            get { return 1; }
        }
        protected override Visual GetVisualChild(int index)
        {
            return dv;
        }
        public DrawingVisual GetVisual()
        {
            return dv;
        }
    }
}
