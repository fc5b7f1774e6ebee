/*
 * A text annotation tool for a tile's image: the press records an anchor and the release records
 * the text point, both in image coordinates, and opens a popup text box at the release point. The
 * mouse handlers and the key handler share the editor fields (_popup, _editor, _editTile).
 * CloseEditor clears all three, so at most one editor is open at a time. When the text is
 * committed it becomes a TextGraphTool on the tile's DICOM source.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DraneRia.Images;

namespace DraneRia.Layout
{
    /// <summary>
    /// Text annotation: the press sets the anchor, the release the place of the text, which is
    /// then typed into a small editor. Enter, or selecting another tile (SetTextToTile), puts the
    /// text on the image; Escape drops it.
    /// </summary>
    public class TextTool : InputTool
    {
        /// <summary>
        /// Loaded once from the theme resource and set on the tile at each valid press.
        /// </summary>
        private readonly Cursor _cursor;
        /// <summary>
        /// Both points are mapped through OriginalPoint, so the annotation is kept in image
        /// coordinates rather than screen coordinates.
        /// </summary>
        private Point _anchorPoint;
        private Point _textPoint;
        private Popup _popup;
        private TextBox _editor;
        /// <summary>
        /// Kept apart from _tileItem, which the next press may change, so the text goes to the tile
        /// it was typed for.
        /// </summary>
        private TileItem _editTile;

        public TextTool()
        {
            _cursor = new Cursor(Application.GetResourceStream(new Uri("Themes/cr_cross.cur", UriKind.Relative)).Stream);
        }

        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            // A press while text is typed puts that text on its tile first.
            SetTextToTile();
            base.MouseButtonDown(tileItem, mouseArgs);
            // The base press sets _tileItem and IsValidDraw; without a valid draw no anchor is
            // taken.
            if (!IsValidDraw)
            {
                return;
            }
            _anchorPoint = _tileItem.Image.Transformation.OriginalPoint(mouseArgs.GetPosition(tileItem));
            _tileItem.Cursor = _cursor;
        }

        public override void MouseButtonUp(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            // While an editor is open, a release opens no second one.
            if (_tileItem == null || !IsValidDraw || _editor != null)
            {
                return;
            }
            var position = mouseArgs.GetPosition(_tileItem);
            _textPoint = _tileItem.Image.Transformation.OriginalPoint(position);
            ShowEditor(_tileItem, position);
            base.MouseButtonUp(tileItem, mouseArgs);
        }

        private void ShowEditor(TileItem tileItem, Point position)
        {
            _editTile = tileItem;
            // With AcceptsReturn off, Enter adds no new line and is handled in EditorKeyDown.
            _editor = new TextBox { MinWidth = 120, AcceptsReturn = false };
            _editor.KeyDown += EditorKeyDown;
            // Relative placement with the tile-space release position as offsets puts the box
            // where the mouse was let go; StaysOpen keeps it open when clicking elsewhere, so only
            // CloseEditor shuts it.
            _popup = new Popup
            {
                Child = _editor,
                PlacementTarget = tileItem,
                Placement = PlacementMode.Relative,
                HorizontalOffset = position.X,
                VerticalOffset = position.Y,
                StaysOpen = true,
                IsOpen = true
            };
            _editor.Focus();
            // Keyboard focus lets typing start without a click.
            Keyboard.Focus(_editor);
        }

        private void EditorKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                SetTextToTile();
                // SetTextToTile has already closed the editor; Cancel then resets the base tool
                // state.
                Cancel();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Cancel();
            }
        }

        /// <summary>
        /// Puts the typed text, if any, on the image of the tile it was typed for.
        /// </summary>
        public void SetTextToTile()
        {
            if (_editor == null)
            {
                return;
            }
            // Text and tile are read first because CloseEditor nulls the fields.
            var text = _editor.Text;
            var tile = _editTile;
            CloseEditor();
            // Blank text, a missing tile or a source that is not a ViewerDicomSource adds nothing,
            // but the editor is closed anyway.
            if (!string.IsNullOrWhiteSpace(text) && tile != null && tile.Image != null && tile.Image.ImageSource is ViewerDicomSource dicom)
            {
                dicom.GraphTools.Add(new TextGraphTool(dicom, text, null, _anchorPoint, _textPoint, AlignmentX.Left));
                AppManager.Instance.AnnotationsVisibleUpdate(dicom);
            }
        }

        private void CloseEditor()
        {
            if (_popup != null)
            {
                _popup.IsOpen = false;
                // Detaching the child frees the text box from the popup.
                _popup.Child = null;
            }
            if (_editor != null)
            {
                _editor.KeyDown -= EditorKeyDown;
            }
            _popup = null;
            _editor = null;
            _editTile = null;
        }

        public override void Cancel()
        {
            CloseEditor();
            base.Cancel();
        }

        public override bool Activate()
        {
            // Turns annotations on so the new text is visible; activation always succeeds.
            AppManager.Instance.ToolbarViewModel.IsShowAnnotationsChecked = true;
            return true;
        }
    }
}
