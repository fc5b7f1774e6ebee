/*
 * Places a multi-point Reimer measurement on a DICOM image by mouse. The first press creates a
 * ReimerGraphTool at the pressed point and adds it to the source's GraphTools. Later presses, and
 * the release after step 1, add points through NextStep, while mouse moves update the moving end.
 * A finished graph is kept and the tool reference is dropped. An invalid graph, or one cancelled
 * before it is finished, is removed from the source.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DraneRia.Images;

namespace DraneRia.Layout
{
    public class ReimerTool : InputTool
    {
        /// <summary>
        /// Cursor loaded from the application resources once for each tool instance.
        /// </summary>
        readonly Cursor _cursor = new Cursor(Application.GetResourceStream(new Uri("Themes/cr_cross.cur", UriKind.Relative)).Stream);
        ReimerGraphTool _graphTool;
        public ReimerTool()
        {
        }
        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            base.MouseButtonDown(tileItem, mouseArgs);
            if (!IsValidDraw)
            {
                return;
            }
            if (_graphTool == null)
            {
                // OriginalPoint maps the screen position back through the image transform, so the
                // stored points follow later zoom or rotation.
                _graphTool = new ReimerGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
                _graphTool.MeasureEventHandler += AppManager.Instance.TypingWindow.MeasurementHandler;
                (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_graphTool);
                _tileItem.Cursor = _cursor;
            }
            else
            {
                // Each further press while a graph exists adds the next point.
                _graphTool.NextStep(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
                _tileItem.Draw(TileHostLayer.Tools);
            }
        }
        public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
        {
            base.MouseTrack(tileItem, mouseArgs);
            // The end point follows the mouse only while _sameTileControl and IsValidDraw both
            // hold.
            if (_sameTileControl && IsValidDraw)
            {
                if (_graphTool != null)
                {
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
            // After the first step, the release adds a point too, so a press-drag-release defines
            // the first segment.
            if (_graphTool.Step == 1)
            {
                _graphTool.NextStep(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
                _tileItem.Draw(TileHostLayer.Tools);
            }
            if (_graphTool.IsFinished)
            {
                _graphTool = null;
                AppManager.Instance.AnnotationsVisibleUpdate(_tileItem.Image.ImageSource);
                // The graph is finished and the reference is already null, so only the base input
                // state is reset and the graph stays on the source.
                base.Cancel();
            }
            base.MouseButtonUp(tileItem, mouseArgs);
        }

        public override void Cancel()
        {
            // Only an unfinished graph is removed; a finished one stays as a measurement.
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
            // Turns annotation display on so the new measurement is visible.
            AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked = true;
            return true;
        }
    }
}
