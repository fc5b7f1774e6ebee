/*
 * Drag tool that draws a deceleration graphic inside a Doppler region of an image. A press creates
 * the graphic, but only when the point maps into a Doppler region. The graphic is then added to
 * the source's GraphTools list and wired to the typing window's measurement handler. Mouse
 * tracking moves its end point. On release the graphic is finished if it is valid and cancelled if
 * not. _graphTool holds the graphic in progress across these calls, and null means nothing is
 * being drawn.
 */
using DraneRia.Images;
using System.Windows;
using System.Windows.Input;

namespace DraneRia.Layout
{
    public class DopplerDecelerationTool : BaseDopplerTool
    {
        DopplerDecelerationGraphTool _graphTool;

        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            base.MouseButtonDown(tileItem, mouseArgs);
            // IsValidDraw comes from the base press handling; when it is false, nothing is
            // created.
            if (!IsValidDraw)
            {
                return;
            }

            // A press while a graphic is already in progress does not start a second one.
            if (_graphTool == null)
            {
                // The mouse position is mapped back to original image coordinates, so the graphic
                // stays correct under zoom or pan.
                Point point = _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem));
                DicomRegion dopplerDecelerationRegion = CheckDopplerRegion(point);
                // A press outside any Doppler region creates nothing, and later tracking and
                // release then do nothing.
                if (dopplerDecelerationRegion == null)
                {
                    return;
                }

                _graphTool = new DopplerDecelerationGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, dopplerDecelerationRegion,
                    point);
                _graphTool.MeasureEventHandler += AppManager.Instance.TypingWindow.MeasurementHandler;
                (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_graphTool);
                _tileItem.Cursor = _cursor;

                _tileItem.Draw(TileHostLayer.Tools);
            }
        }

        public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
        {
            base.MouseTrack(tileItem, mouseArgs);
            // Tracking is ignored when the pointer is over a different tile control from the one
            // the drag started on.
            if (!_sameTileControl || !IsValidDraw)
            {
                return;
            }
            if (_graphTool != null)
            {
                _graphTool.SetEnd(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
                _tileItem.Draw(TileHostLayer.Tools);
            }
        }

        public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            // A release with no graphic in progress is ignored.
            if (_tileItem == null || _tileItem.Image == null || _graphTool == null)
            {
                return;
            }

            if (!_graphTool.IsValid)
            {
                // The overridden Cancel removes the unfinished, invalid graphic from the source
                // and redraws.
                Cancel();
                return;
            }

            _graphTool.Finish();
            _graphTool = null;
            AppManager.Instance.AnnotationsVisibleUpdate(_tileItem.Image.ImageSource);
            // The base Cancel is called instead of the override, so the finished graphic stays in
            // the source list.
            base.Cancel();
            base.MouseButtonUp(tileItem, mouseArgs);
        }

        public override void Cancel()
        {
            if (_graphTool != null)
            {
                // Finished graphics are never removed here; only an in-progress one is discarded.
                if (!_graphTool.IsFinished)
                {
                    (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Remove(_graphTool);
                    _graphTool = null;
                    _tileItem.Draw(TileHostLayer.Tools);
                }
            }
            base.Cancel();
        }

    }
}
