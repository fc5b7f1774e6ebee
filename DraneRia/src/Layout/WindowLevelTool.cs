/*
 * Mouse drag on a DICOM tile changes its window width (horizontal motion) and centre (vertical
 * motion). For example, with a PixelRange of 4096 the step is 16, so 10 pixels to the right add
 * 160 to the width; with a range of 200 the step stays at 1.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DraneRia.Images;

namespace DraneRia.Layout
{
    /// <summary>
    /// Drag sets the window of a DICOM image: left/right changes the width, up/down the centre.
    /// One pixel of travel moves by 1/256 of the image's pixel range (at least 1), so the whole
    /// range is about 256 pixels away whatever the bit depth.
    /// </summary>
    public class WindowLevelTool : InputTool
    {
        private readonly Cursor _cursor;

        public WindowLevelTool()
        {
            _cursor = new Cursor(Application.GetResourceStream(new Uri("Themes/cr_bright.cur", UriKind.Relative)).Stream);
            ContinuePlaying = true;
        }

        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            base.MouseButtonDown(tileItem, mouseArgs);
            // The brightness cursor is shown from the press on.
            _tileItem.Cursor = _cursor;
        }

        public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            Cancel();
            base.MouseButtonUp(tileItem, mouseArgs);
        }

        public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
        {
            base.MouseTrack(tileItem, mouseArgs);
            if (!_sameTileControl || !IsValidDraw)
            {
                return;
            }
            var position = mouseArgs.GetPosition(tileItem);
            // With no movement there is nothing to apply.
            if (position == _startPoint)
            {
                return;
            }
            var dicom = _tileItem.Image.ImageSource as ViewerDicomSource;
            var step = Math.Max(1f, dicom.PixelRange / 256f);
            var width = (float)(position.X - _startPoint.X) * step;
            // Screen Y grows downward, so moving up gives a positive centre change.
            var center = (float)(_startPoint.Y - position.Y) * step;
            // The start point moves on with each step, so every track applies only the change
            // since the last one.
            _startPoint = position;

            if (AppManager.Instance.ToolbarViewModel.TransformSeries)
            {
                // With TransformSeries, every image of the tile control gets the change, and every
                // item is redrawn whatever SetWindowLevel returns.
                foreach (TileImage image in _tileItem.TileControl.Images)
                {
                    image.SetWindowLevel(center, width, true);
                }
                foreach (TileItem item in _tileItem.TileControl.Items)
                {
                    item.Draw(TileHostLayer.Image | TileHostLayer.Overlay);
                }
            }
            else if (_tileItem.Image.SetWindowLevel(center, width, true))
            {
                // A single tile is redrawn only when SetWindowLevel reports a change.
                _tileItem.Draw(TileHostLayer.Image | TileHostLayer.Overlay);
            }
        }
    }
}
