/*
 * Draws an ellipse annotation by dragging. The press creates an EllipseGraphTool with both corners
 * at the press point, dragging moves the right-bottom corner, and release finishes it or drops it
 * when invalid. There is no Doppler region check, and activating the tool always switches
 * annotation display on.
 */
using System;
using System.Windows;
using System.Windows.Input;

using DraneRia.Images;

namespace DraneRia.Layout
{
    public class EllipseTool : InputTool
    {
        private readonly Cursor _cursor;
        private EllipseGraphTool _graphTool;

        public EllipseTool()
        {
            // Cross cursor loaded from application resources once per tool instance.
            _cursor = new Cursor(Application.GetResourceStream(new Uri("Themes/cr_cross.cur", UriKind.Relative)).Stream);
        }

        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            base.MouseButtonDown(tileItem, mouseArgs);
            if (!IsValidDraw)
                return;
            if (_graphTool == null)
            {
                Point _startPoint = _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem));
                // Both corners start at the same point, so the ellipse has no size until the mouse
                // moves.
                _graphTool = new EllipseGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, _startPoint, _startPoint, false);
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
                // Only the second corner follows the cursor; the first stays at the press point.
                _graphTool.SetRightBottom(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
                _tileItem.Draw(TileHostLayer.Tools);
            }
        }

        public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            if (_tileItem == null || _tileItem.Image == null || _graphTool == null)
                return;
            // An ellipse reported invalid on release is removed through Cancel, because it is not
            // yet finished.
            if (!_graphTool.IsValid)
            {
                this.Cancel();
                return;
            }
            _graphTool.Finish();
            _graphTool = null;
            AppManager.Instance.AnnotationsVisibleUpdate(_tileItem.Image.ImageSource);
            base.Cancel();
            base.MouseButtonUp(tileItem, mouseArgs);
        }

        public override void Cancel()
        {
            // 確定してないものを削除すればいいっぽい
            if (_graphTool != null && !_graphTool.IsFinished)
            {
                (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Remove(_graphTool);
                _tileItem.Draw(TileHostLayer.Tools);
            }
            // Unlike the Doppler tools, the field is cleared even when the ellipse is already
            // finished, so Cancel always leaves no pending tool.
            this._graphTool = null;
            base.Cancel();
        }

        public override bool Activate()
        {
            // Annotations are forced visible without checking MeasurementAsAnnotation, and
            // activation always succeeds.
            AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked = true;
            return true;
        }
    }
}
