/*
 * Pans tile images while the mouse is dragged. On each move it shifts the image transformation by
 * the distance moved since the last event. In series mode the shift is applied to every image of
 * the tile control. The drag cursor overrides the global mouse cursor from press until release or
 * cancel.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DraneRia.Layout.Controls;
using DraneRia.Layout.Elements;

namespace DraneRia.Layout.ToolManagment.Tools
{

    public class PanTool : InputTool
    {
        public PanTool() : base()
        {
            // Different cursors are used at rest and while dragging.
            DownCursor = new Cursor(Application.GetResourceStream(new Uri("Themes/cr_drag.cur", UriKind.Relative)).Stream);
            DefCursor = new Cursor(Application.GetResourceStream(new Uri("Themes/cr_scroll.cur", UriKind.Relative)).Stream);
        }

        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            base.MouseButtonDown(tileItem, mouseArgs);
            // The override shows the drag cursor everywhere during the drag. It stays in place
            // until it is cleared on release or cancel.
            Mouse.OverrideCursor = DownCursor;
        }

        public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            base.MouseButtonUp(tileItem, mouseArgs);
            Mouse.OverrideCursor = null;
        }

        private void ApplyImage(TileImage image, double width, double height, double shiftX, double shiftY)
        {
            // The transformation is checked against the canvas size before the move is applied.
            image.CheckCustomTransformation(width, height);
            image.Transformation.Move(shiftX, shiftY);
        }

        public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
        {
            base.MouseTrack(tileItem, mouseArgs);
            // Panning is suppressed while the quadrant zoom tool is checked.
            if(AppManager.Instance.ToolManager.QuadrantZoomTool.IsChecked)
            {
                return;
            }
            if (!_sameTileControl || !IsValidTool)
            {
                return;
            }
            Point movePoint = mouseArgs.GetPosition(tileItem);
            // The shift is measured in tile coordinates from the last processed point. For
            // example, going from (100, 50) to (110, 45) gives a move of (10, -5).
            double shiftX = movePoint.X - _startPoint.X;
            double shiftY = movePoint.Y - _startPoint.Y;
            

            if (_tileItem != null)
            {
                if (AppManager.Instance.ToolbarViewModel.TransformSeries)
                {
                    foreach (TileImage image in _tileItem.TileControl.Images)
                    {
                        // Every image in the control receives the same shift, and each uses the
                        // dragged tile's canvas size.
                        ApplyImage(image, _tileItem.CanvasWidth, _tileItem.CanvasHeight, shiftX, shiftY);
                    }
                    foreach (TileItem itm in _tileItem.TileControl.Items)
                    {
                        itm.Draw(TileHostLayer.Image | TileHostLayer.Tools);
                    }
                }
                else
                {
                    ApplyImage(_tileItem.Image, _tileItem.CanvasWidth, _tileItem.CanvasHeight, shiftX, shiftY);
                    _tileItem.Draw(TileHostLayer.Image | TileHostLayer.Tools);
                }
                // Resetting the start point makes each event apply only its own increment. Without
                // it the shifts would add up on every move.
                _startPoint = movePoint;
            }
        }

        public override void Cancel()
        {
            // Clears the override so an interrupted drag does not leave the drag cursor in place.
            Mouse.OverrideCursor = null;
            base.Cancel();
        }
    }
}
