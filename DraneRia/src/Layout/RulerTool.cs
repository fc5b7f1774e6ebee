/*
 * Draws a two-point ruler by press, drag and release. The press creates a RulerGraphTool at the
 * start point, mapped to original image coordinates, and adds it to the DICOM source's GraphTools.
 * Dragging moves its end point. The release finishes the ruler, or removes it when it is invalid.
 * Activate shows annotations only when measurements count as annotations.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DraneRia.Images;

namespace DraneRia.Layout
{
    /// <summary>
    /// Tool class responsible for adding a measurement ruler to the main thumbnail.
    /// </summary>
    public class RulerTool : InputTool
    {
        readonly Cursor _cursor = new Cursor(Application.GetResourceStream(new Uri("Themes/cr_ruler.cur", UriKind.Relative)).Stream);
        RulerGraphTool _graphTool;
        public RulerTool()
        {
        }
        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            base.MouseButtonDown(tileItem, mouseArgs);
            if (!IsValidDraw)
            {
                return;
            }
            // A press while a ruler is in progress adds nothing; a ruler has only two points.
            if (_graphTool == null)
            {
                // Starts from _startPoint rather than reading the event position again.
                var pt = _tileItem.Image.Transformation.OriginalPoint(_startPoint);
                _graphTool = new RulerGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, pt);
                _graphTool.MeasureEventHandler += AppManager.Instance.TypingWindow.MeasurementHandler;
                (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_graphTool);
                _tileItem.Cursor = _cursor;
            }
        }
        public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
        {
            base.MouseTrack(tileItem, mouseArgs);
            if (_sameTileControl && IsValidDraw)
            {
                if (_graphTool != null)
                {
                    // The end is mapped through the image transform the same way as the start.
                    _graphTool.SetEnd(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
                    _tileItem.Draw(TileHostLayer.Tools);
                }
            }
        }
        public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            if (_tileItem == null || _tileItem.Image == null || _graphTool == null)
            {
                return;
            }
            if (!_graphTool.IsValid)
            {
                Cancel();
                return;
            }
            // Finish runs before the reference is dropped, so Cancel can no longer remove the
            // ruler from the source.
            _graphTool.Finish();
            _graphTool = null;
            AppManager.Instance.AnnotationsVisibleUpdate(_tileItem.Image.ImageSource);
            // Only the base input state is reset here; the finished ruler stays.
            base.Cancel();
            base.MouseButtonUp(tileItem, mouseArgs);
        }
        public override void Cancel()
        {
            // Removes only an unfinished ruler and redraws the Tools layer so it disappears.
            if (_graphTool != null && !_graphTool.IsFinished)
            {
                (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Remove(_graphTool);
                _tileItem.Draw(TileHostLayer.Tools);
            }
            _graphTool = null;
            base.Cancel();
        }
        public override bool Activate()
        {
            // Without this setting, activating the ruler leaves annotation visibility as it is.
            if (GraphTool.MeasurementAsAnnotation)
            {
                AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked = true;
            }
            return true;
        }
    }
}
