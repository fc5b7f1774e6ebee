/*
 * Places a Sharp's angle measurement on a DICOM image through a sequence of mouse points. The
 * first press creates a SharpAngleGraphTool at the pressed point and adds it to the source's
 * GraphTools. Each later press, and the release after step 1, adds a point through NextStep, and
 * mouse moves drag the pending end. Once the graph reports IsFinished, it is left on the source
 * and the tool is ready for a new one. An invalid graph, or one cancelled early, is removed from
 * the source.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DraneRia.Images;

namespace DraneRia.Layout
{
    /// <summary>
    /// Tool class responsible for adding Sharp's angle measurement to the main thumbnail.
    /// </summary>
    public class SharpAngleTool : InputTool
    {
        /// <summary>
        /// Cursor loaded from the application resources for each tool instance.
        /// </summary>
        readonly Cursor _cursor = new Cursor(Application.GetResourceStream(new Uri("Themes/cr_cross.cur", UriKind.Relative)).Stream);
        SharpAngleGraphTool _graphTool;
        public SharpAngleTool()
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
                // Points are stored in original image coordinates, so they stay correct under
                // later zoom or rotation.
                _graphTool = new SharpAngleGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
                // Measurement results go to the typing window's handler.
                _graphTool.MeasureEventHandler += AppManager.Instance.TypingWindow.MeasurementHandler;
                (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_graphTool);
                _tileItem.Cursor = _cursor;
            }
            else
            {
                // Presses after the first add the next point and redraw only the Tools layer.
                _graphTool.NextStep(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
                _tileItem.Draw(TileHostLayer.Tools);
            }
        }
        public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
        {
            base.MouseTrack(tileItem, mouseArgs);
            // Updates happen only while _sameTileControl and IsValidDraw hold, so moving over
            // another control does not move the end.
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
            // Nothing to do when no drawing is in progress.
            if (_tileItem == null || _tileItem.Image == null || _graphTool == null)
            {
                return;
            }
            // An invalid graph is removed through Cancel instead of being kept.
            if (!_graphTool.IsValid)
            {
                Cancel();
                return;
            }
            // Releasing after the first press adds the second point, so the first segment comes
            // from a single drag.
            if (_graphTool.Step == 1)
            {
                _graphTool.NextStep(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
                _tileItem.Draw(TileHostLayer.Tools);
            }
            // Once finished, the reference is cleared first, so the base cancel cannot remove the
            // graph.
            if (_graphTool.IsFinished)
            {
                _graphTool = null;
                AppManager.Instance.AnnotationsVisibleUpdate(_tileItem.Image.ImageSource);
                base.Cancel();
            }
            base.MouseButtonUp(tileItem, mouseArgs);
        }
        public override void Cancel()
        {
            // Finished graphs stay on the source; only an incomplete one is removed and the Tools
            // layer redrawn.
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
            // Turns annotation display on so the measurement is visible while it is drawn.
            AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked = true;
            return true;
        }
    }
}
