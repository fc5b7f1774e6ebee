/*
 * Gives derived controls one DrawingVisual to paint into. The element reports it as its only
 * visual child and calls the virtual Draw when its render size changes or its Visibility becomes
 * Visible, so a subclass only overrides Draw and re-renders _drawing.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace DraneRia.Layout
{
    public class DrawingCanvas : FrameworkElement
    {
        /// <summary>
        /// Created in the constructor and never replaced, so subclasses can call RenderOpen on it
        /// without a null check.
        /// </summary>
        protected DrawingVisual _drawing;
        
        public DrawingCanvas()
        {
            this._drawing = new DrawingVisual();
            AddVisualChild(this._drawing);
            AddLogicalChild(this._drawing);
            this.IsVisibleChanged += VisibleChanged;
        }

        private void VisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.Visibility == Visibility.Visible)
                this.Draw();
        }


        #region PRIVILEGED
        protected override Visual GetVisualChild(int index)
        {
            return this._drawing;
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            this.Draw();
        }

        protected virtual void Draw() { }
        #endregion
    }

}
