/*
 * Places a Doppler velocity measurement with a press, drag and release. The press creates a
 * DopplerVelocityGraphTool at a point inside a Doppler region, and dragging passes the cursor
 * position to SetPoint. Release finishes the measurement, or drops it through Cancel when IsValid
 * is false. Unlike the time tool, the press redraws the tool layer at once, so the new measurement
 * shows before any movement.
 */
using System.Windows;
using System.Windows.Input;


using DraneRia.Forms;
using DraneRia.Images;

namespace DraneRia.Layout
{
    public class DopplerVelocityTool : BaseDopplerTool
    {
        private DopplerVelocityGraphTool _graphTool;

        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            base.MouseButtonDown(tileItem, mouseArgs);
            // IsActive is set before the IsValidDraw check, so it is set even on presses that
            // start nothing.
            this.IsActive = true;
            if (!IsValidDraw)
                return;
            if (_graphTool == null)
            {
                Point _startPoint = _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem));
                DicomRegion region = CheckDopplerRegion(_startPoint);
                if (region == null)
                    return;
                _graphTool = new DopplerVelocityGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, region, _startPoint);
                _graphTool.MeasureEventHandler += AppManager.Instance.TypingWindow.MeasurementHandler;
                (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_graphTool);

                _tileItem.Cursor = _cursor;
                _tileItem.Draw(TileHostLayer.Tools);
            }
        }

        public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
        {
            base.MouseTrack(tileItem, mouseArgs);
            if (!_sameTileControl || !IsValidDraw)
                return;
            if (_graphTool != null)
            {
                // Each move sends the cursor in original image coordinates and redraws only the
                // tool layer.
                _graphTool.SetPoint(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
                _tileItem.Draw(TileHostLayer.Tools);
            }
        }

        public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            if (_tileItem == null || _tileItem.Image == null || _graphTool == null)
                return;
            // An invalid measurement is still unfinished, so Cancel removes it from GraphTools.
            if (!_graphTool.IsValid)
            {
                this.Cancel();
                return;
            }
            // The field is cleared after Finish, so the following base.Cancel leaves the finished
            // measurement in place.
            _graphTool.Finish();
            _graphTool = null;
            AppManager.Instance.AnnotationsVisibleUpdate(_tileItem.Image.ImageSource);
            base.Cancel();
            base.MouseButtonUp(tileItem, mouseArgs);
        }

        /// <summary>
        /// Removes only an unfinished measurement and redraws; finished ones stay in GraphTools.
        /// </summary>
        public override void Cancel()
        {
            // 確定してないものを削除すればいいっぽい
            if (_graphTool != null && !_graphTool.IsFinished)
            {
                (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Remove(_graphTool);
                _graphTool = null;
                _tileItem.Draw(TileHostLayer.Tools);
            }
            base.Cancel();
        }
    }
}
