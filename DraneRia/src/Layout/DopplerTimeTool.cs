/*
 * Runs a Doppler time measurement as a press, drag and release. A press inside a Doppler region
 * creates a DopplerTimeGraphTool anchored there and adds it to the image source's GraphTools, and
 * dragging moves its end. Release finishes it, or removes it through Cancel when IsValid is false.
 * The measurement in progress is held in _graphTool across these calls and is cleared once it is
 * finished or discarded.
 */
using System.Windows;
using System.Windows.Input;


using DraneRia.Forms;
using DraneRia.Images;

namespace DraneRia.Layout
{
    public class DopplerTimeTool : BaseDopplerTool
    {
        /// <summary>
        /// Null between gestures, so a press starts a new measurement only when none is pending.
        /// </summary>
        private DopplerTimeGraphTool _graphTool;

        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            base.MouseButtonDown(tileItem, mouseArgs);
            if (!IsValidDraw)
                return;
            if (_tileItem == null || _tileItem.Image == null)
                return;
            if (_graphTool == null)
            {
                // The screen position is mapped to original image coordinates, so the region
                // lookup and the graph tool ignore zoom and pan.
                Point originalPoint = _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem));
                DicomRegion region = this.CheckDopplerRegion(originalPoint);
                if (region == null)
                    return;
                _graphTool = new DopplerTimeGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, region, originalPoint);
                // Measurement results are routed to the typing window's handler.
                _graphTool.MeasureEventHandler += AppManager.Instance.TypingWindow.MeasurementHandler;
                (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_graphTool);

                _tileItem.Cursor = _cursor;
            }
        }

        public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
        {
            base.MouseTrack(tileItem, mouseArgs);
            if (!_sameTileControl || !IsValidDraw)
                return;
            if (_graphTool != null)
            {
                // Only the end moves; the start stays at the press point.
                _graphTool.SetEnd(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
                _tileItem.Draw(TileHostLayer.Tools);
            }
        }

        public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            if (_tileItem == null || _tileItem.Image == null || _graphTool == null)
                return;
            if (!_graphTool.IsValid)
            {
                this.Cancel();
                return;
            }
            // Finish is called before the field is cleared. base.Cancel then resets the shared
            // input state without this class's removal step, so the finished measurement stays in
            // GraphTools.
            _graphTool.Finish();
            _graphTool = null;
            AppManager.Instance.AnnotationsVisibleUpdate(_tileItem.Image.ImageSource);
            base.Cancel();
            base.MouseButtonUp(tileItem, mouseArgs);
        }

        /// <summary>
        /// Removal applies only to an unfinished measurement, so finished ones are never taken out
        /// of GraphTools here.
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
