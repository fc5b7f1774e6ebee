/*
 * Lets the user place a Doppler velocity measurement by pressing inside a spectral Doppler region
 * and dragging. The press creates a DopplerVelocityGraphTool at that original-image point. The
 * ruler is registered in the image's GraphTools and with the typing window's measurement handler,
 * then drawn at once. Each move calls SetPoint and redraws the tools layer. Release finishes a
 * valid ruler or removes an invalid one through Cancel, with Handled marking the gesture in
 * progress.
 */
using System.Windows;
using System.Windows.Input;
using DraneRia.Images;
using DraneRia.Layout.Controls;

namespace DraneRia.Layout.ToolManagment.Tools
{
    public class DopplerVelocityTool : BaseDopplerTool
    {
        /// <summary>
        /// The ruler being placed. It is null when no gesture is active.
        /// </summary>
        DopplerVelocityGraphTool _ruler;

        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            base.MouseButtonDown(tileItem, mouseArgs);
            if (!IsValidDraw)
            {
                return;
            }
            // A ruler is created only when none is in progress.
            if (_ruler == null)
            {
                Point doplerPoint = _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem));
                DicomRegion rg = GetDopplerRegion(doplerPoint);
                if (rg == null)
                {
                    // Outside a Doppler region the press is ignored, and Handled stays false.
                    return;
                }
                _ruler = new DopplerVelocityGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, rg, doplerPoint);
                _ruler.MeasureEventHandler += AppManager.Instance.TypingWindow.MeasurementHandler;
                (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_ruler);
                Handled = true;
                _tileItem.Cursor = DefCursor;
                // The tools layer is redrawn here so the new ruler appears before the mouse moves.
                _tileItem.Draw(TileHostLayer.Tools);
            }
        }

        public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
        {
            base.MouseTrack(tileItem, mouseArgs);
            // Moves over another tile control, or while drawing is not valid, leave the ruler
            // unchanged.
            if (!_sameTileControl || !IsValidDraw)
            {
                return;
            }
            if (_ruler != null)
            {
                // The pointer is converted to original-image coordinates before SetPoint, matching
                // the press point.
                _ruler.SetPoint(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
                _tileItem.Draw(TileHostLayer.Tools);
            }
        }

        public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            // A release with no ruler in progress is ignored, so the base tool's release handling
            // does not run either.
            if(_tileItem == null || _tileItem.Image == null || _ruler == null)
            {
                return;
            }
            if(!_ruler.IsValid)
            {
                // Cancel removes the invalid ruler, because Handled is still true at this point.
                Cancel();
                return;
            }

            _ruler.Finish();
            // The ruler is released only after Finish, so the next press creates a new one.
            _ruler = null;
            AppManager.Instance.AnnotationsVisibleUpdate(false);
            _tileItem.Cursor = null;
            Handled = false;
            base.MouseButtonUp(tileItem, mouseArgs);
        }

        public override void Cancel()
        {
            // Removal is tied to Handled, which is only true after a ruler was added on press.
            if (Handled)
            {
                if (_ruler != null)
                {
                    (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Remove(_ruler);
                    _ruler = null;
                    _tileItem.Draw(TileHostLayer.Tools);
                }
                Handled = false;
                _tileItem.Cursor = null;
            }

            base.Cancel();
        }
    }
}
