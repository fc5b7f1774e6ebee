/*
 * Pans images by dragging. The press sets a drag cursor for the whole application, and each move
 * shifts the image transformation by the distance since the previous move. Release or Cancel
 * clears the cursor. With series transforms on, all images in the tile control move together, and
 * nothing moves while the quadrant zoom tool is checked.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace DraneRia.Layout
{
    public class PanTool : InputTool
    {
        private readonly Cursor _cursor;

        public PanTool()
        {
            _cursor = new Cursor(Application.GetResourceStream(new Uri("Themes/cr_drag.cur", UriKind.Relative)).Stream);
        }

        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            base.MouseButtonDown(tileItem, mouseArgs);
            // Mouse.OverrideCursor applies application-wide, so Cancel clears it; otherwise the
            // drag cursor would remain after the gesture.
            Mouse.OverrideCursor = _cursor;
        }

        public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            Cancel();
            base.MouseButtonUp(tileItem, mouseArgs);
        }

        private void ApplyImage(TileImage image, double width, double height, double shiftX, double shiftY)
        {
            image.CheckCustomTransformation(width, height);
            image.Transformation.Move(shiftX, shiftY);
        }

        public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
        {
            base.MouseTrack(tileItem, mouseArgs);
            // Panning is suspended while the quadrant zoom tool is checked.
            if (AppManager.Instance.ToolManager.QuadrantZoomTool.IsChecked == true)
                return;
            if (!_sameTileControl || !IsValidTool)
                return;
            Point _currentPoint = mouseArgs.GetPosition(tileItem);
            // The shift is measured from the last position, not from the press: moving from (100,
            // 100) to (104, 97) moves the image by (4, -3).
            double shiftX = _currentPoint.X - _startPoint.X;
            double shiftY = _currentPoint.Y - _startPoint.Y;
            if (_tileItem != null)
            {
                if (AppManager.Instance.ToolbarViewModel.TransformSeries)
                {
                    foreach (TileImage image in _tileItem.TileControl.Images)
                    {
                        this.ApplyImage(image, _tileItem.CanvasWidth, _tileItem.CanvasHeight, shiftX, shiftY);
                    }
                    foreach (TileItem item in _tileItem.TileControl.Items)
                    {
                        // The tool layer is redrawn with the image so that measurements follow the
                        // moved image.
                        item.Draw(TileHostLayer.Image | TileHostLayer.Tools);
                    }
                }
                else
                {
                    this.ApplyImage(_tileItem.Image, _tileItem.CanvasWidth, _tileItem.CanvasHeight, shiftX, shiftY);
                    _tileItem.Draw(TileHostLayer.Image | TileHostLayer.Tools);
                }
                // Resetting the reference point keeps each shift incremental. Without it the
                // offsets would add up and the image would run ahead of the cursor.
                _startPoint = _currentPoint;
            }
        }

        public override void Cancel()
        {
            // Clears the application-wide cursor set on press, including when the gesture is
            // cancelled rather than released.
            Mouse.OverrideCursor = null;
            base.Cancel();
        }
    }
}
