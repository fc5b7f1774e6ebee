/*
 * Pans a group of tiles in step over a grid of canvas-sized cells, after zooming each image by the
 * inverse of its current scale. Start collects the tiles into _stepList, Prepare sizes the grid
 * and shows cell (0,0), and MovePreview pans every listed tile to the same cell. ScrollPreview
 * walks the cells in a serpentine order. Stop restores the default transforms and empties the
 * list. CheckedChanged ties these calls to the toggle state, and _lockChange stops a Start call
 * that sets IsChecked itself from re-entering through CheckedChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DraneRia.Forms;
using DraneRia.Images;

namespace DraneRia.Layout
{
    public class QuadrantZoomTool : ToggleTool
    {
        /// <summary>
        /// Tiles that scroll together; the grid and step fields below apply to all of them at once.
        /// </summary>
        List<TileItem> _stepList = new List<TileItem>();
        /// <summary>
        /// Column and row of the cell currently shown, both counted from zero.
        /// </summary>
        int _stepCol;
        int _stepRow;
        /// <summary>
        /// Grid size computed by Prepare; ScrollPreview never moves past these counts.
        /// </summary>
        int _stepColCount;
        int _stepRowCount;
        /// <summary>
        /// Step size in pixels: the smallest positive canvas width and height among the listed
        /// tiles.
        /// </summary>
        int _stepWidth;
        int _stepHeight;
        bool _lockChange;

        /// <summary>
        /// Returns false, with an optional alert, when no tiles were collected; otherwise it zooms
        /// the images, sizes the grid and shows the top-left cell.
        /// </summary>
        bool Prepare(bool showAlert)
        {
            if (!_stepList.Any())
            {
                if (showAlert)
                {
                    MessageDialogs.Show(AppManager.Instance.LastActiveWorkspace, "Can't apply Quadrant Zoom for current images.", "Alert");
                }
                return false;
            }
            _stepWidth = -1;
            _stepHeight = -1;
            int width = 0;
            int height = 0;
            Rect bounds;
            foreach (var item in _stepList)
            {
                // Forces a layout pass so CanvasWidth and CanvasHeight are current before they are
                // read.
                item.TileVisualHost.UpdateLayout();
                var val = (int)item.CanvasWidth;
                // Keeps the smallest positive canvas width across tiles, so every tile shows the
                // same step. A zero width is kept only until a positive width is seen.
                if (_stepWidth <= 0 || (_stepWidth > val && val > 0))
                {
                    _stepWidth = val;
                }
                val = (int)item.CanvasHeight;
                if (_stepHeight <= 0 || (_stepHeight > val && val > 0))
                {
                    _stepHeight = val;
                }
                item.Image.CheckCustomTransformation(item.CanvasWidth, item.CanvasHeight);
                // Maps the trimmed rectangle, or the whole source when Trimming is off, through
                // the current transform.
                bounds = item.Image.Transformation.CurrentTransform.TransformBounds(item.Image.Trimming ? new Rect(item.Image.TrimX, item.Image.TrimY, item.Image.TrimWidth, item.Image.TrimHeight) : new Rect(0, 0, item.Image.ImageSource.Width, item.Image.ImageSource.Height));
                // Divides by Scale to get the extent at scale 1; the largest extent over all tiles
                // sets the grid size.
                var val1 = (int)(bounds.Width / item.Image.Scale);
                var val2 = (int)(bounds.Height / item.Image.Scale);
                if (width < val1)
                {
                    width = val1;
                }
                if (height < val2)
                {
                    height = val2;
                }
                // The zoom is applied only after the bounds are read, because the bounds use the
                // transform as it was before this zoom.
                item.Image.Transformation.Zoom(1.0 / item.Image.Scale);
            }
            // A remainder wider than 5% of the image adds one more column. Example: width 1100,
            // step 500 gives 2 plus 1 = 3 columns; width 1020 leaves a remainder of 20, which is
            // not above 51, so there are 2 columns.
            _stepColCount = (width / _stepWidth) + ((width % _stepWidth) > (width * 0.05) ? 1 : 0);
            _stepRowCount = (height / _stepHeight) + ((height % _stepHeight) > (height * 0.05) ? 1 : 0);
            MovePreview(0, 0, true);
            return true;
        }

        /// <summary>
        /// Collects every tile in all workspaces with the same series type as the item; for Study
        /// series, modality and view position must also match, ignoring case.
        /// </summary>
        bool Start(TileItem item)
        {
            if (item.Image == null)
            {
                return false;
            }
            // Restores the tiles from any earlier run and empties the list before collecting
            // again.
            Stop();
            // Stays empty when the item's source is not DICOM.
            var modality = "";
            var viewPos = "";
            if (item.Image.ImageSource is ViewerDicomSource dicom)
            {
                modality = dicom.Info.Modality;
                viewPos = dicom.Info.ViewPosition;
            }
            foreach (var workspace in AppManager.Instance.Workspaces)
            {
                foreach (var control in workspace.TileScreen.Items)
                {
                    foreach (var tile in control.Items)
                    {
                        if (tile.Image == null)
                        {
                            continue;
                        }
                        if (tile.Image.ParentSeries.SeriesType == item.Image.ParentSeries.SeriesType)
                        {
                            // Series that are not Study series match on type alone.
                            if (tile.Image.ParentSeries.SeriesType != DraneRia.DataAccess.ImageSeriesType.Study || (string.Equals((tile.Image.ImageSource as ViewerDicomSource).Info.Modality, modality, StringComparison.OrdinalIgnoreCase) && string.Equals((tile.Image.ImageSource as ViewerDicomSource).Info.ViewPosition, viewPos, StringComparison.OrdinalIgnoreCase)))
                            {
                                _stepList.Add(tile);
                            }
                        }
                    }
                }
            }
            return Prepare(true);
        }

        /// <summary>
        /// Uses only the given tiles that have both an image and an image source, and shows no
        /// alert when none qualify.
        /// </summary>
        public bool Start(List<TileItem> items)
        {
            if (items == null || !items.Any())
            {
                return false;
            }
            Stop();
            foreach (var item in items.Where(t => (t.Image != null)))
            {
                if (item.Image.ImageSource != null)
                {
                    _stepList.Add(item);
                }
            }
            // Setting IsChecked here would otherwise run CheckedChanged and restart from the
            // selected item.
            _lockChange = true;
            IsChecked = Prepare(false);
            _lockChange = false;
            return IsChecked;
        }

        void Stop()
        {
            foreach (var item in _stepList)
            {
                if (item.Image != null)
                {
                    item.Image.DefaultTransform = true;
                    item.Draw(TileHostLayer.All);
                }
            }
            _stepList.Clear();
        }

        /// <summary>
        /// Pans every tile to the cell at (col, row). The horizontal offset is clamped so the last
        /// column ends at the image's right edge. Example: width 1100, step 500, col 2 gives left =
        /// 1000, which is above 600, so left becomes 600.
        /// </summary>
        void MovePreview(int col, int row, bool forceRedraw)
        {
            _stepCol = col;
            _stepRow = row;
            Rect bounds;
            foreach (var item in _stepList)
            {
                bounds = item.Image.Transformation.CurrentTransform.TransformBounds(item.Image.Trimming ? new Rect(item.Image.TrimX, item.Image.TrimY, item.Image.TrimWidth, item.Image.TrimHeight) : new Rect(0, 0, item.Image.ImageSource.Width, item.Image.ImageSource.Height));
                var wd = (int)bounds.Width;
                var left = col * _stepWidth;
                if (left > wd - _stepWidth && wd > _stepWidth)
                {
                    left = wd - _stepWidth;
                }
                // When the integer alignment value equals 2 for a positive M11, or 1 otherwise,
                // the offset is measured from the right edge.
                var offsetX = (int)((int)item.Image.ImageAlign == (item.Image.Transformation.CurrentTransform.Value.M11 > 0 ? 2 : 1) ? wd - item.CanvasWidth - left : left);
                var offsetY = row * _stepHeight;
                item.Image.Transformation.Move(-bounds.Left - offsetX, -bounds.Top - offsetY);
                item.Draw(TileHostLayer.All);
            }
        }

        /// <summary>
        /// Returns false when the tool is off or no move is possible. The row moves +1 in even
        /// columns and -1 in odd ones (reversed when going backward), and the column changes at the
        /// ends. Example with 3 rows: col 0 row 2 forward goes to col 1 row 2, then rows 1 and 0,
        /// then col 2 row 0.
        /// </summary>
        public bool ScrollPreview(bool forward)
        {
            if (!IsChecked)
            {
                return false;
            }
            var row = _stepRow;
            var col = _stepCol;
            var offset = 1 - 2 * (col % 2);
            if (!forward)
            {
                offset *= -1;
            }
            row += offset;
            if (row < 0)
            {
                row = 0;
                if (forward)
                {
                    col += col < _stepColCount - 1 ? 1 : 0;
                }
                else
                {
                    col -= col > 0 ? 1 : 0;
                }
            }
            else if (row >= _stepRowCount)
            {
                row = _stepRowCount - 1;
                if (forward)
                {
                    col += col < _stepColCount - 1 ? 1 : 0;
                }
                else
                {
                    col -= col > 0 ? 1 : 0;
                }
            }
            if (row != _stepRow || col != _stepCol)
            {
                MovePreview(col, row, false);
                return true;
            }
            return false;
        }

        public override ShortCutOperation Operation => ShortCutOperation.QuadrantZoom;

        /// <summary>
        /// True only while the tool is on and the control holds at least one listed tile.
        /// </summary>
        public bool Check(TileControl control)
        {
            return IsChecked && control.Items.Any(item => (_stepList.Exists(t => t == item)));
        }

        /// <summary>
        /// Turning the tool on starts from the selected item and stays on only if that start
        /// succeeds.
        /// </summary>
        protected override void CheckedChanged()
        {
            if (_lockChange)
            {
                return;
            }
            if (IsChecked)
            {
                IsChecked = Start(AppManager.Instance.SelectedItem);
            }
            else
            {
                Stop();
            }
        }
    }
}
