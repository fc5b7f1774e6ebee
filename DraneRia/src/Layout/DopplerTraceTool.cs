/*
 * Builds a Doppler trace from several clicks. The first press inside a Doppler region creates a
 * DopplerTraceGraphTool, each later single press adds a point, and mouse movement passes the
 * cursor position to it. A double click finishes it. Release is not handled, so the trace stays
 * open between presses. An invalid trace is removed after finishing, and a valid one stays in
 * GraphTools with annotations refreshed.
 */
using System.Windows;
using System.Windows.Input;


using DraneRia.Forms;
using DraneRia.Images;

namespace DraneRia.Layout
{
    public class DopplerTraceTool : BaseDopplerTool
    {
        private DopplerTraceGraphTool _graphTool;

        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            base.MouseButtonDown(tileItem, mouseArgs);
            if (!IsValidDraw)
                return;
            if (_tileItem == null || _tileItem.Image == null)
                return;
            // Original-image point used both as the trace's start and as any added point.
            Point _startPoint = _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem));
            if (_graphTool == null)
            {
                DicomRegion region = this.CheckDopplerRegion(_startPoint);
                if (region == null)
                    return;
                _graphTool = new DopplerTraceGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, region, _startPoint);
                _graphTool.MeasureEventHandler += AppManager.Instance.TypingWindow.MeasurementHandler;
                (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_graphTool);

                _tileItem.Cursor = _cursor;
            }
            else if (mouseArgs.ClickCount != 2)
            {
                // Presses with ClickCount 2 add nothing. The first press of a double click arrives
                // with ClickCount 1 and has already added its point.
                _graphTool.AddPoint(_startPoint);
            }

            // A double click on the very first press creates and finishes the trace in the same
            // call.
            if (mouseArgs.ClickCount == 2 && _graphTool != null)
            {
                _graphTool.Finish();
                // A trace that does not check out as valid after Finish is removed
                // rather than kept.
                if (!_graphTool.IsValid)
                {
                    (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Remove(_graphTool);
                    _graphTool = null;
                    _tileItem.Draw(TileHostLayer.Tools);
                    // _graphTool is already null, so base.Cancel only resets the input state.
                    base.Cancel();
                    return;
                }
                _graphTool = null;
                AppManager.Instance.AnnotationsVisibleUpdate(_tileItem.Image.ImageSource);
                base.Cancel();
            }
        }

        public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
        {
            base.MouseTrack(tileItem, mouseArgs);
            if (!_sameTileControl || !IsValidDraw)
                return;
            if (_graphTool != null)
            {
                // The current cursor position, in original coordinates, is handed to the trace on
                // every move, and the tool layer is redrawn.
                _graphTool.SetPoint(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
                _tileItem.Draw(TileHostLayer.Tools);
            }
        }

        /// <summary>
        /// Only an unfinished trace is discarded; finished traces remain on the image.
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
