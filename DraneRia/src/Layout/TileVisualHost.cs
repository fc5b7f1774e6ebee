/*
 * A canvas that draws its tile through four DrawingVisual layers exposed as its visual children.
 * It passes each mouse event, together with ParentTile, to the tool manager, and it redraws the
 * tile whenever its size changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DraneRia.ViewModels;

namespace DraneRia.Layout
{
    public class TileVisualHost : Canvas
    {
        public VisualCollection VisualList { get; private set; }
        public TileItem ParentTile { get; set; }
        public bool IsLocked { get; set; }
        public TileVisualHost()
        {
            VisualList = new VisualCollection(this);
            for (int i = 0; i < 4; ++i)
                VisualList.Add(new DrawingVisual());
        }

        protected override int VisualChildrenCount => VisualList.Count;
        protected override Visual GetVisualChild(int index) => VisualList[index];

        protected override void OnMouseMove(MouseEventArgs e)
        {
            AppManager.Instance.ToolManager.MouseMove(ParentTile, e);
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            AppManager.Instance.ToolManager.MouseUp(ParentTile, e);
            ReleaseMouseCapture();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            // Capturing before dispatch keeps move and up events arriving here while the button is
            // held, even outside the canvas; OnMouseUp releases the capture.
            CaptureMouse();
            AppManager.Instance.ToolManager.MouseDown(ParentTile, e);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            AppManager.Instance.ToolManager.MouseWheel(ParentTile, e);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // A resize redraws every layer unless IsLocked is set or there is no parent tile or
            // image.
            if (!IsLocked && ParentTile != null && ParentTile.Image != null)
                ParentTile.Draw(TileHostLayer.All);
        }
    }
}
