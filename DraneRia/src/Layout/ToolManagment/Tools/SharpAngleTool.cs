/*
 * Measures an angle over several mouse steps. The first press creates a SharpAngleGraphTool
 * anchored at the press point in original image coordinates and attaches it to the image source.
 * Mouse moves then drag the current end, and further presses or the first release advance its
 * steps. When the graph reports it is finished, the field is cleared so the next press starts a
 * new measurement. Cancel discards an unfinished graph.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using DraneRia.Images;
using DraneRia.Layout.Controls;
using DraneRia.Layout.Elements;

namespace DraneRia.Layout.ToolManagment.Tools {
    public class SharpAngleTool : InputTool {
        SharpAngleGraphTool _graphTool;

        public SharpAngleTool() {
            // The cross cursor is loaded from a relative resource and used both idle and while a
            // button is down.
            DefCursor = new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("Themes/cr_cross.cur", UriKind.Relative)).Stream);
            DownCursor = DefCursor;
        }

        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs) {
            base.MouseButtonDown(tileItem, mouseArgs);

            if (!IsValidDraw) return;

            if(_graphTool == null) {
                // Screen positions are converted to original image coordinates, so the measurement
                // holds under zoom and rotation.
                _graphTool = new SharpAngleGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
                // Results go to the typing window's measurement handler.
                _graphTool.MeasureEventHandler += AppManager.Instance.TypingWindow.MeasurementHandler;
                (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_graphTool);

                // Handled marks a measurement in progress; Cancel acts only while it is set.
                Handled = true;
                _tileItem.Cursor = DefCursor;

            } else {
                _graphTool.NextStep(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
                _tileItem.Draw(TileHostLayer.Tools);
            }
        }

        public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs) {
            base.MouseTrack(tileItem, mouseArgs);

            // End points follow the mouse only within the same tile control and while drawing is
            // valid.
            if (!_sameTileControl || !IsValidDraw) return;

            if(_graphTool == null) {
                return;
            }

            _graphTool.SetEnd(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
            _tileItem.Draw(TileHostLayer.Tools);
        }

        public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs) {
            if ((_tileItem == null) || (_tileItem.Image == null) ||(_graphTool == null)) return;

            // An invalid graph is discarded whole instead of being finished.
            if (!_graphTool.IsValid) {
                Cancel();
                return;
            }

            // Releasing after the first press fixes the next point, so a press-drag-release
            // defines the first segment.
            if(_graphTool.Step == 1) {
                _graphTool.NextStep(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
                _tileItem.Draw(TileHostLayer.Tools);
            }

            if(_graphTool.IsFinished) {
                // Clearing the field makes the next press start a fresh measurement; the finished
                // graph stays in the image source's list.
                _graphTool = null;

                AppManager.Instance.AnnotationsVisibleUpdate(false);

                _tileItem.Cursor = null;
                Handled = false;

            }

            // Reached only when none of the early returns above was taken.
            base.MouseButtonUp(tileItem, mouseArgs);
        }

        public override void Cancel() {
            if (Handled) {
                if(_graphTool != null) {
                    (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Remove(_graphTool);
                    _graphTool = null;
                    _tileItem.Draw(TileHostLayer.Tools);
                }

                Handled = false;
                _tileItem.Cursor = null;
            }

            base.Cancel();
        }

        public override bool Activate() {
            // Turns the annotations toggle on so the new measurement is visible; activation always
            // succeeds.
            AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked = true;
            return true;
        }
    }
}
