/*
 * Hosts one DrawingVisual in the WPF visual tree. The constructor registers dv as a visual child,
 * and the overrides report exactly one child and return it, so whatever is drawn into dv renders
 * inside this element.
 */
using System.Windows;
using System.Windows.Media;



namespace DraneRia.Panels
{
    public class VisualHost : FrameworkElement
    {
        public DrawingVisual dv = new DrawingVisual();

        public VisualHost()
        {
            this.AddVisualChild(dv);
        }

        protected override int VisualChildrenCount => 1;


        /// <summary>
        /// Returns dv for any index; WPF asks only for indexes below VisualChildrenCount, which
        /// here means 0.
        /// </summary>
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
