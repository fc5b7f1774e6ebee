/*
 * Builds an area-volume measurement from press, drag and release gestures that all feed one
 * AreaVolumeGraphTool. The first press creates the tool at the pressed point, hooks its
 * measurement event and adds it to the image source's GraphTools. Drags with the button held add
 * points. A later press while LineExists is false calls NextStep. Each release cancels an invalid
 * tool; once LineExists is true, the release finishes the tool and drops it, so the next press
 * starts a new measurement.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DraneRia.Images;

namespace DraneRia.Layout
{
    /// <summary>
    /// Area-length volume in two stages: the first drag draws the long axis, the second traces the
    /// outline; the second release finishes the measurement.
    /// </summary>
    public class AreaVolumeTool : InputTool
    {
        private readonly Cursor _cursor;
        private AreaVolumeGraphTool _graphTool;
        /// <summary>
        /// Keeps MouseTrack from adding points when the mouse moves with the button up; every
        /// release and Cancel clear it.
        /// </summary>
        private bool _pressed;

        public AreaVolumeTool()
        {
            _cursor = new Cursor(Application.GetResourceStream(new Uri("Themes/cr_cross.cur", UriKind.Relative)).Stream);
        }

        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            base.MouseButtonDown(tileItem, mouseArgs);
            if (!IsValidDraw)
            {
                return;
            }
            // The tile position is mapped back through the image transformation before it reaches
            // the graph tool.
            var point = _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem));
            _pressed = true;
            if (_graphTool == null)
            {
                _graphTool = new AreaVolumeGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, point);
                _graphTool.MeasureEventHandler += AppManager.Instance.TypingWindow.MeasurementHandler;
                (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_graphTool);
                _tileItem.Cursor = _cursor;
            }
            else if (!_graphTool.LineExists)
            {
                // The second press starts tracing the outline from the axis.
                _graphTool.NextStep(point);
                _tileItem.Draw(TileHostLayer.Tools);
            }
        }

        public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
        {
            base.MouseTrack(tileItem, mouseArgs);
            // Only drags draw: moving between the axis and the outline changes nothing.
            if (!_sameTileControl || !IsValidDraw || _graphTool == null || !_pressed)
            {
                return;
            }
            _graphTool.AddPoint(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
            _tileItem.Draw(TileHostLayer.Tools);
        }

        public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            _pressed = false;
            // A release with no tool in progress, such as after a press that IsValidDraw rejected,
            // only clears _pressed.
            if (_tileItem == null || _tileItem.Image == null || _graphTool == null)
            {
                return;
            }
            if (!_graphTool.IsValid)
            {
                Cancel();
                return;
            }
            if (_graphTool.LineExists)
            {
                _graphTool.Finish();
                // Dropping the reference makes the next press create a new tool instead of
                // extending the finished one.
                _graphTool = null;
                AppManager.Instance.AnnotationsVisibleUpdate(_tileItem.Image.ImageSource);
                base.Cancel();
            }
            base.MouseButtonUp(tileItem, mouseArgs);
        }

        public override void Cancel()
        {
            // Only an unfinished tool is taken out of the source's GraphTools and the tools layer
            // redrawn; a finished one stays on the image.
            if (_graphTool != null && !_graphTool.IsFinished)
            {
                (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Remove(_graphTool);
                _tileItem.Draw(TileHostLayer.Tools);
            }
            _graphTool = null;
            _pressed = false;
            base.Cancel();
        }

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
