/*
 * Hosts two DrawingVisuals as its only visual children, so callers can render an image layer and a
 * text layer separately. Child order places the text visual, added second, above the image visual.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DraneRia.Layout
{
    public  class VisualHost : FrameworkElement
    {
        /// <summary>
        /// Filled in the constructor; VisualChildrenCount and GetVisualChild read it directly.
        /// </summary>
        private DrawingVisual[] _visuals;

        protected override int VisualChildrenCount
        {
            get { return _visuals.Length; }
        }
        protected override Visual GetVisualChild(int index)
        {
            return _visuals[index];
        }
        public VisualHost() : base()
        {
            _visuals = new DrawingVisual[2];
            for (int i = 0; i < 2; i++)
            {
                _visuals[i] = new DrawingVisual();
                AddVisualChild(_visuals[i]);
            }
        }

        public DrawingVisual GetImageDrawing()
        {
            return _visuals[0];
        }

        public DrawingVisual GetTextDrawing()
        {
            return _visuals[1];
        }
    }

}
