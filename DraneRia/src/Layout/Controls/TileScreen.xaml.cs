/*
 * Lays out a grid of tiles, each from 1 to 4 columns and rows, either from a workspace config at
 * construction or through InitGrid later. Items holds the tiles in row-major order, so tile i sits
 * in column i % columns and row i / columns. MaximizeCell shrinks every other row and column to
 * zero size, and ResetMaximization restores equal star sizes. InitGrid rebuilds the grid only when
 * the dimensions change: it keeps existing tiles in order, adds new 1x1 tiles, and disposes
 * surplus ones while holding the write lock of TileLocker.
 */
namespace DraneRia.Layout
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using NLog;
    using DraneRia.Forms;
    using DraneRia.Layout.Elements;

    /// <summary>
    /// Interaction logic for TileScreen.xaml
    /// </summary>
    public partial class TileScreen : UserControl
    {
        #region public Properties
        /// <summary>
        /// Liest die Anzahl der Spalten im Raster.
        /// </summary>
        public int Cols => this.TileGrid.ColumnDefinitions.Count;
        /// <summary>
        /// Liest die Anzahl der Reihen im Raster.
        /// </summary>
        public int Rows => this.TileGrid.RowDefinitions.Count;
        /// <summary>
        /// Liest die maximierte Kachel.
        /// </summary>
        public TileControl MaximizedControl
        {
            get;
            private set;
        }
        /// <summary>
        /// Liest die Arbeitsfläche.
        /// </summary>
        public WorkareaWindow Window
        {
            get;
            private set;
        }
        #endregion
        #region public members
        /// <summary>
        /// InitGrid holds the write lock while it rebuilds the grid and removes tiles, so other
        /// code can lock this object to see a consistent Items list.
        /// </summary>
        public readonly System.Threading.ReaderWriterLockSlim TileLocker = new System.Threading.ReaderWriterLockSlim();
        /// <summary>
        /// Tiles in row-major order. After InitGrid, the count equals columns times rows.
        /// </summary>
        public List<TileControl> Items = new List<TileControl>();
        #endregion
        #region constructors
        /// <summary>
        /// Initialisiert eine neue Instanz der TileScreen-Klasse.
        /// </summary>
        public TileScreen(WorkspaceConfig config, WorkareaWindow window)
        {
            InitializeComponent();
            // BeginInit and EndInit wrap the rebuild so the grid applies its row, column and child
            // changes as one batch.
            this.TileGrid.BeginInit();
            this.TileGrid.RowDefinitions.Clear();
            this.TileGrid.ColumnDefinitions.Clear();
            this.TileGrid.Children.Clear();
            // A missing config or Dim falls back to a single 1x1 tile.
            int columns = 1;
            int rows = 1;
            if (config != null)
            {
                if (config.Dim != null)
                {
                    columns = config.Dim.Columns;
                    // Clamped to 1..4, so a configured 0 becomes 1 and a configured 6 becomes 4.
                    // Rows are clamped the same way.
                    if (columns < 1)
                    {
                        columns = 1;
                    }
                    else if (columns > 4)
                    {
                        columns = 4;
                    }
                    rows = config.Dim.Rows;
                    if (rows < 1)
                    {
                        rows = 1;
                    }
                    else if (rows > 4)
                    {
                        rows = 4;
                    }
                }
            }
            for (int i = 0; i < rows; i++)
                this.TileGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < columns; i++)
                this.TileGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Row-major placement: with 3 columns, i = 4 goes to column 1, row 1.
            for (int i = 0; i < columns * rows; i++)
            {
                if (i >= this.Items.Count)
                {
                    int scolumns = 1;
                    int srows = 1;
                    if (config != null)
                    {
                        if (config.WorkItemConfigs != null)
                        {
                            // The tile's own subdivision comes from the WorkItemConfigs entry at
                            // the same index and is clamped to 1..4. Tiles beyond the end of that
                            // list, or entries without Dim, get 1x1.
                            if (i < config.WorkItemConfigs.Count)
                            {
                                Dimension dim = config.WorkItemConfigs[i].Dim;
                                if (dim != null)
                                {
                                    scolumns = dim.Columns;
                                    if (scolumns < 1)
                                    {
                                        scolumns = 1;
                                    }
                                    else if (scolumns > 4)
                                    {
                                        scolumns = 4;
                                    }
                                    srows = dim.Rows;
                                    if (srows < 1)
                                    {
                                        srows = 1;
                                    }
                                    else if (srows > 4)
                                    {
                                        srows = 4;
                                    }
                                }
                            }
                        }
                    }
                    this.Items.Add(new TileControl(this, scolumns, srows));
                }
                Grid.SetColumn(this.Items[i], i % columns);
                Grid.SetRow(this.Items[i], i / columns);
                this.TileGrid.Children.Add(this.Items[i]);
            }
            // Every image already present in any tile is reset to its default transform.
            this.Items.ForEach(t => t.Items.ForEach(i =>
            {
                if (i.Image != null)
                {
                    i.Image.DefaultTransform = true;
                }
            }));
            this.TileGrid.EndInit();
            this.Window = window;
        }
        #endregion
        #region public methods
        /// <summary>
        /// Maximiert eine Kachel oder eine Bildkachel.
        /// </summary>
        /// <param name="tileControl">The tile control to maximize.</param>
        public void MaximizeCell(TileControl tileControl)
        {
            // Quadrant zoom is switched off before a tile takes over the whole grid.
            AppManager.Instance.ToolManager.QuadrantZoomTool.IsChecked = false;
            this.MaximizedControl = tileControl;
            int row = Grid.GetRow(tileControl);
            int column = Grid.GetColumn(tileControl);
            tileControl.Images.ForEach(t => t.DefaultTransform = true);
            // The tile keeps its own row and column, and all others get zero size, so it fills the
            // grid. ResetMaximization undoes this by restoring star sizes.
            for (int r = 0; r < this.Rows; r++)
            {
                if (r != row)
                {
                    this.TileGrid.RowDefinitions[r].Height = new GridLength(0);
                }
            }
            for (int c = 0; c < this.Cols; c++)
            {
                if (c != column)
                {
                    this.TileGrid.ColumnDefinitions[c].Width = new GridLength(0);
                }
            }
            // The tile then handles maximization of its own inner items.
            tileControl.MaximizeItem();
        }
        /// <summary>
        /// Setzt die Kachel auf Normalansicht zurück.
        /// </summary>
        public void ResetMaximization()
        {
            // Does nothing when no tile is maximized. MaximizedControl is cleared at the end, so a
            // second call is also a no-op.
            if (this.MaximizedControl != null)
            {
                this.MaximizedControl.Images.ForEach(t => t.DefaultTransform = true);
                for (int r = 0; r < this.Rows; r++)
                {
                    this.TileGrid.RowDefinitions[r].Height = new GridLength(1, GridUnitType.Star);
                }
                for (int c = 0; c < this.Cols; c++)
                {
                    this.TileGrid.ColumnDefinitions[c].Width = new GridLength(1, GridUnitType.Star);
                }
                this.MaximizedControl.ResetMaximization();
                this.MaximizedControl = null;
            }
        }
        /// <summary>
        /// Initialisiert das Raster mit der gewünschten Anzahl der Spalten und Reihen.
        /// </summary>
        /// <param name="cols">
        /// Anzahl der Spalten
        /// </param>
        /// <param name="rows">
        /// Anzahl der Reihen
        /// </param>
        public void InitGrid(int cols, int rows)
        {
            // Same 1..4 clamp as in the constructor, e.g. InitGrid(5, 0) builds a 4x1 grid.
            if (cols < 1)
            {
                cols = 1;
            }
            else if (cols > 4)
            {
                cols = 4;
            }
            if (rows < 1)
            {
                rows = 1;
            }
            else if (rows > 4)
            {
                rows = 4;
            }
            // Maximization is undone before the size check, so it is reset even when the
            // dimensions stay the same.
            this.ResetMaximization();
            // When the clamped size matches the current grid, no tile is rebuilt or removed.
            if (this.Cols != cols || this.Rows != rows)
            {
                // ReaderWriterLockSlim does not allow recursion by default, so the lock is entered
                // and later exited only when the caller does not already hold it.
                bool isLocked = this.TileLocker.IsWriteLockHeld;
                if (!isLocked)
                {
                    this.TileLocker.EnterWriteLock();
                }
                this.TileGrid.BeginInit();
                this.TileGrid.RowDefinitions.Clear();
                this.TileGrid.ColumnDefinitions.Clear();
                this.TileGrid.Children.Clear();
                for (int i = 0; i < rows; i++)
                    this.TileGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                for (int i = 0; i < cols; i++)
                    this.TileGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Existing tiles are reused in their current order and only missing ones are
                // created, always as 1x1. Going from 2x2 to 3x1 moves tiles 0..2 into row 0 at
                // columns 0, 1, 2 and leaves tile 3 for removal below.
                for (int i = 0; i < cols * rows; i++)
                {
                    if (i >= this.Items.Count)
                    {
                        this.Items.Add(new TileControl(this, 1, 1));
                    }
                    Grid.SetColumn(this.Items[i], i % cols);
                    Grid.SetRow(this.Items[i], i / cols);
                    this.TileGrid.Children.Add(this.Items[i]);
                    foreach (TileItem img in this.Items[i].Items)
                    {
                        if (img.Image != null)
                        {
                            img.Image.DefaultTransform = true;
                        }
                    }
                }
                this.TileGrid.EndInit();
                // The layout is forced to update before surplus tiles are disposed, because those
                // tiles were already left out of the grid's children.
                this.TileGrid.UpdateLayout();
                TileItem oldItem = AppManager.Instance.SelectedItem;
                bool isSelected = false;
                // Tiles past the new cell count are always removed at index cols*rows, so the list
                // shrinks from that point until the count fits. Each removed tile is disposed. The
                // loop also records whether the selected item belonged to one of them.
                while (this.Items.Count > cols * rows)
                {
                    if (!isSelected && oldItem.TileControl == this.Items[cols * rows])
                    {
                        isSelected = true;
                    }
                    this.Items[cols * rows].Dispose();
                    this.Items.RemoveAt(cols * rows);
                }
                // The lock is released before the tool state and selection change, and only if
                // this method took it.
                if (!isLocked)
                {
                    this.TileLocker.ExitWriteLock();
                }
                AppManager.Instance.ToolManager.QuadrantZoomTool.IsChecked = false;
                // When the selected tile was removed, selection moves to the first item of the
                // first tile.
                if (isSelected)
                {
                    AppManager.Instance.InitSelectedItem(this.Items[0].Items[0], false);
                }
            }
        }

        #endregion
    }
}
