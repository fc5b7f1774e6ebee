/*
 * Zooms a tile's image by dragging the mouse vertically. Pressing a button sets a magnifier cursor
 * and fixes the zoom anchor. Each vertical move past a small threshold calls Apply, and releasing
 * the button calls Cancel. Apply scales by one fixed step, clamps the result and redraws either
 * one tile or every tile in the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DraneRia.Layout
{
    /// <summary>
    /// Zoom tool
    /// </summary>
    public class ZoomTool : InputTool
    {
        readonly Cursor _cursor;
        private const double ZoomStep = 0.02;
        private const double ZoomSens = 2.0;
        private const double MinZoom = 0.01;
        private const double MaxZoom = 30.0;
        private Point _zoomPoint;

        public ZoomTool()
        {
            _cursor = new Cursor(Application.GetResourceStream(new Uri("Themes/cr_magnify.cur", UriKind.Relative))
                .Stream);
        }
        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            base.MouseButtonDown(tileItem, mouseArgs);

            _tileItem.Cursor = _cursor;
            // The anchor stays fixed for the whole drag, while _startPoint moves after each
            // applied step.
            _zoomPoint = mouseArgs.GetPosition(tileItem);
        }

        public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            Cancel();
            base.MouseButtonUp(tileItem, mouseArgs);
        }

        private void ApplyImage(TileImage image, double width, double height, double scale, Point zoomPoint)
        {
            image.CheckCustomTransformation(width, height);
            // Zoom takes the ratio of target to current scale, so each image reaches the same
            // absolute scale. For example, a target of 1.02 on an image at 0.51 gives a factor of
            // 2.
            image.Transformation.Zoom(scale / image.Scale, zoomPoint);
        }

        public void Apply(TileItem tileItem, double delta, Point zoomPoint)
        {
            if (AppManager.Instance.ToolManager.QuadrantZoomTool.IsChecked)
                return;

            // Only the sign of delta matters. Each call changes the scale by 2 percent, so 1.0
            // becomes 1.02 or 0.98.
            double stepFactor = (delta > 0) ? 1 + ZoomStep : 1 - ZoomStep;

            double scale = tileItem.Image.Scale * stepFactor;
            if (scale < MinZoom)
                scale = MinZoom;
            else if (scale > MaxZoom)
                scale = MaxZoom;

            if (AppManager.Instance.ToolbarViewModel.TransformSeries)
            {
                foreach (TileImage image in tileItem.TileControl.Images)
                {
                    ApplyImage(image, tileItem.CanvasWidth, tileItem.CanvasHeight, scale, zoomPoint);
                }

                foreach (TileItem item in tileItem.TileControl.Items)
                {
                    item.Draw(TileHostLayer.Image | TileHostLayer.Tools | TileHostLayer.Overlay);
                }
            }
            else
            {
                ApplyImage(tileItem.Image, tileItem.CanvasWidth, tileItem.CanvasHeight, scale, zoomPoint);

                tileItem.Draw(TileHostLayer.Image | TileHostLayer.Tools | TileHostLayer.Overlay);
            }
        }

        public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
        {
            base.MouseTrack(tileItem, mouseArgs);

            if (!_sameTileControl || !IsValidTool)
                return;

            Point curPoint = mouseArgs.GetPosition(tileItem);

            // Moving upward gives a positive difference and zooms in. A move of 2 pixels or less
            // does nothing.
            if (Math.Abs(_startPoint.Y - curPoint.Y) > ZoomSens)
            {
                Apply(_tileItem, _startPoint.Y - curPoint.Y, _zoomPoint);

                // Resetting the start point makes each further move past the threshold one more
                // step.
                _startPoint = curPoint;
            }
        }
    }
}
