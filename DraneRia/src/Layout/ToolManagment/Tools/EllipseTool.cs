/*
 * Lets the user draw an ellipse on the active image by dragging with the mouse. The press creates
 * an EllipseGraphTool whose two corners both start at the press point, in original-image
 * coordinates, and adds it to the image's GraphTools. Moves drag the right-bottom corner. Release
 * finishes a valid ellipse or discards it through Cancel. Activating the tool always switches
 * annotations on.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DraneRia.Images;
using DraneRia.Layout.Controls;

namespace DraneRia.Layout.ToolManagment.Tools
{
    public class EllipseTool : InputTool
    {
        /// <summary>
        /// The ellipse being drawn. It is null between gestures.
        /// </summary>
        EllipseGraphTool _ellipse;

        public EllipseTool() : base()
        {
            // A cross cursor is used both at rest and while the button is held.
            DefCursor = new Cursor(Application.GetResourceStream(new Uri("Themes/cr_cross.cur", UriKind.Relative)).Stream);
            DownCursor = DefCursor;
        }

        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            base.MouseButtonDown(tileItem, mouseArgs);
            if (!IsValidDraw)
            {
                return;
            }
            // A press while an ellipse is in progress is ignored.
            if (_ellipse == null)
            {
                Point btnPoint = _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem));
                // Both corners start equal, so the ellipse has zero size until the mouse moves.
                _ellipse = new EllipseGraphTool(_tileItem.Image.ImageSource as ViewerDicomSource, btnPoint, btnPoint, false);
                (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Add(_ellipse);
                // Handled lets Cancel find and remove this ellipse if the gesture is abandoned.
                Handled = true;
                _tileItem.Cursor = DefCursor;
            }
        }

        public override void MouseTrack(TileItem tileItem, MouseEventArgs mouseArgs)
        {
            base.MouseTrack(tileItem, mouseArgs);
            // Moves over another tile control, or while drawing is not valid, are ignored.
            if (!_sameTileControl || !IsValidDraw)
            {
                return;
            }
            if (_ellipse != null)
            {
                // Only the right-bottom corner follows the pointer. The left-top corner stays at
                // the press point.
                _ellipse.SetRightBottom(_tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem)));
                _tileItem.Draw(TileHostLayer.Tools);
            }
        }

        public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            if (_tileItem == null || _tileItem.Image == null  || _ellipse == null)
            {
                return;
            }
            // An ellipse that fails IsValid is removed through Cancel rather than kept. A click
            // with no drag is one possible case, since both corners are still equal.
            if (!_ellipse.IsValid)
            {
                Cancel();
                return;
            }

            _ellipse.Finish();
            // Clearing the field lets the next press start a new ellipse.
            _ellipse = null;
            AppManager.Instance.AnnotationsVisibleUpdate(false);
            _tileItem.Cursor = null;
            Handled = false;
            _tileItem.Cursor = null;
            base.MouseButtonUp(tileItem, mouseArgs);
        }

        public override void Cancel()
        {
            // Removal happens only when a press actually added an ellipse.
            if (Handled)
            {
                if (_ellipse != null)
                {
                    (_tileItem.Image.ImageSource as ViewerDicomSource).GraphTools.Remove(_ellipse);
                    _ellipse = null;
                    _tileItem.Draw(TileHostLayer.Tools);
                }
                Handled = false;
                _tileItem.Cursor = null;
            }

            base.Cancel();
        }

        public override bool Activate()
        {
            // Annotations are switched on unconditionally, unlike the Doppler tools, which do so
            // only when measurements are stored as annotations.
            AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked = true;
            return true;
        }
    }
}
