/*
 * Multi-click path-length measurement. The first press creates a path graphic at the pointer and
 * adds it to the image source's GraphTools list. Each later single press adds a vertex, and mouse
 * tracking moves the trailing point. A double click finishes the path: it is kept if valid and
 * removed if not. _graphTool holds the path in progress across these calls.
 */
using DraneRia.Images;
using System.Windows;
using System.Windows.Input;
using System;

namespace DraneRia.Layout
{
    public class PathLengthTool : InputTool
    {
        public PathLengthTool()
        {
            // The ruler cursor comes from the application's relative resource Themes/cr_ruler.cur
            // and is shown once drawing starts.
            _cursor = new Cursor(
                System.Windows.Application.GetResourceStream(new Uri("Themes/cr_ruler.cur",
                    UriKind.Relative)).Stream);
        }
        private readonly Cursor _cursor;

        private PathLengthGraphTool _graphTool;

        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            base.MouseButtonDown(tileItem, mouseArgs);
            if (!IsValidDraw)
            {
                return;
            }

            if (_tileItem == null || _tileItem.Image == null)
            {
                return;
            }

            // Points are mapped back to original image coordinates, so vertices stay correct under
            // zoom or pan.
            Point point = _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem));

            if (_graphTool == null)
            {
                _graphTool = new PathLengthGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, point);
                _graphTool.MeasureEventHandler += AppManager.Instance.TypingWindow.MeasurementHandler;
                (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_graphTool);
                _tileItem.Cursor = _cursor;
            }
            else
            {
                // The second press of a double click adds no vertex; the first press has already
                // added it.
                if (mouseArgs.ClickCount != 2)
                {
                    _graphTool.AddPoint(point);
                }
            }

            // A double click with no path in progress creates a path above and finishes it at once
            // here.
            if (mouseArgs.ClickCount == 2 && _graphTool != null)
            {
                _graphTool.Finish();
                if (!_graphTool.IsValid)
                {
                    (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Remove(_graphTool);
                    _tileItem.Draw(TileHostLayer.Tools);
                    Cancel();
                    return;
                }
                // This is cleared before base.Cancel, so the finished path stays in the source
                // list.
                _graphTool = null;
                AppManager.Instance.AnnotationsVisibleUpdate(_tileItem.Image.ImageSource);
                base.Cancel();
            }
        }

        public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
        {
            base.MouseTrack(tileItem, mouseArgs);
            // Tracking over a different tile control than the one drawing started on is ignored.
            if (!_sameTileControl || !IsValidDraw)
            {
                return;
            }
            if (_graphTool != null)
            {
                _graphTool.SetPoint(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
                _tileItem.Draw(TileHostLayer.Tools);
            }
        }

        public override void Cancel()
        {
            if (_graphTool != null)
            {
                if (!_graphTool.IsFinished)
                {
                    (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Remove(_graphTool);
                    _tileItem.Draw(TileHostLayer.Tools);
                }
            }

            // This is always cleared; an unfinished path is also removed from the source, while
            // finished ones stay.
            _graphTool = null;
            base.Cancel();
        }

        /// <summary>
        /// Always allows activation. When measurements count as annotations, it first turns on the
        /// toolbar's annotation display so the new path is visible.
        /// </summary>
        public override bool Activate()
        {
            if (GraphTool.MeasurementAsAnnotation)
            {
                AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked = true;
            }
            return true;
        }
    }
}
