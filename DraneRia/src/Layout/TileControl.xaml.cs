/*
 * Hosts a grid of tiles, from 1 by 1 up to 4 by 4, that pages through one image series. Items
 * holds the tile cells in row-major order, Images holds one TileImage per series image, and
 * _imageIndex is the Images index shown in Items[0], with each later tile showing the next image.
 * LoadSeries clears the previous series, builds Images and fills the tiles. Scrolling, paging and
 * the scroll bar move _imageIndex and go through UpdatePosition, which reassigns images, marks
 * them viewed and refreshes the scroll bar. InitGrid, MaximizeItem and ResetMaximization rebuild
 * SplitGrid under TileScreen's write lock, and the control also handles drag-and-drop loading,
 * report edit and sign actions, and fusion updates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Zalvovel.Theme.Controls;
using DraneRia.DataAccess;
using DraneRia.Forms;
using DraneRia.Images;
using DraneRia.ViewModels;

namespace DraneRia.Layout
{
    /// <summary>
    /// Interaction logic for TileControl.xaml
    /// </summary>
    public partial class TileControl : UserControl, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Tile cells in row-major order; the count equals rows times columns, or 1 while a tile is
        /// maximized.
        /// </summary>
        public List<TileItem> Items = new List<TileItem>();
        /// <summary>
        /// One TileImage per image of Series, filled by LoadSeries and emptied by Clear; tiles
        /// index into it from _imageIndex.
        /// </summary>
        public List<TileImage> Images = new List<TileImage>();
        public ImageSeriesModel Series { get; private set; }
        public DocumentPanelModel DocumentPanel { get; private set; }
        public FusionPanelModel FusionPanel { get; private set; }
        private TileScreen _tileScreen;
        private int _maximizedRows;
        private int _maximizedCols;
        /// <summary>
        /// Index of the tile that was maximized, and -1 when none is; _maximizedRows and
        /// _maximizedCols keep the layout to restore.
        /// </summary>
        private int _maximizedIndex = -1;
        private int _imageIndex;
        private bool _isChained;
        private bool _isBorder;

        /// <summary>
        /// The panel models and _tileScreen are set before InitializeComponent and InitGrid,
        /// because DataContext is this control and InitGrid calls TileScreen.ResetMaximization and
        /// fills SplitGrid, which exists only after InitializeComponent.
        /// </summary>
        public TileControl(TileScreen tileScreen, int cols, int rows)
        {
            DocumentPanel = new DocumentPanelModel();
            FusionPanel = new FusionPanelModel(this);
            _tileScreen = tileScreen;
            DataContext = this;
            InitializeComponent();
            InitGrid(cols, rows);
            AllowDrop = true;
            DragEnter += ControlDragEnter;
            Drop += ControlDrop;
            ImageScroll.PositionChanged += ImageScrollChanged;
            ImageScroll.MouseWheel += ImageScrollMouseWheel;
        }
        private void ImageScrollMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The wheel delta is passed negated, so AppManager.Scroll receives the opposite sign
            // of the wheel movement.
            AppManager.Instance.Scroll(this, -e.Delta);
        }
        private void ImageScrollChanged(object sender, EventArgs args)
        {
            // Scroll bar moves go through the StartImageIndex setter, which does nothing when the
            // position is unchanged.
            StartImageIndex = ImageScroll.Position;
        }

        private void ControlDragEnter(object sender, DragEventArgs e)
        {
            // The effect is Move only when the payload holds an ImageSeriesModel and the event's
            // source element is not this control; otherwise the drop is refused.
            e.Effects = e.Data.GetDataPresent(typeof(ImageSeriesModel)) && sender != e.Source ? DragDropEffects.Move : DragDropEffects.None;
        }

        private void ControlDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(typeof(ImageSeriesModel)) is ImageSeriesModel series)
            {
                AppManager.Instance.ToolManager.CancelActiveTool();
                // With PersistentSeries on, the series reopens at the image it last showed,
                // otherwise at 0; LoadSeries may still pull that index back so the last page stays
                // full.
                LoadSeries(series, AppManager.Instance.ToolbarViewModel.PersistentSeries ? series.LastShownImage : 0, true);
                // Selects the first tile, or passes null when there are no tiles.
                AppManager.Instance.InitSelectedItem(Items.FirstOrDefault(), false);
            }
        }

        public int StartImageIndex
        {
            get => _imageIndex;
            set
            {
                if (_imageIndex != value)
                {
                    _imageIndex = value;
                    // The tiles are redrawn at the new start before the toolbar checks, which look
                    // at Items[0].
                    UpdatePosition(true);
                    AppManager.Instance.ToolbarViewModel.CheckSync(Items[0]);
                    AppManager.Instance.ToolbarViewModel.CheckTileGraph(Items[0], true);
                }
            }
        }

        private void CheckViewed()
        {
            if (Series != null)
            {
                // Series.Images is walked in step with the tiles from _imageIndex, and only tiles
                // holding an image mark one as viewed.
                var index = _imageIndex;
                foreach (var item in Items)
                {
                    if (item.Image != null)
                        Series.Images[index].Viewed = true;
                    ++index;
                }
                Series.CheckViewed(this);
            }
        }
        private void UpdatePosition(bool redraw)
        {
            if (redraw)
            {
                var index = _imageIndex;
                foreach (var item in Items)
                {
                    // Tiles past either end of Images get no image, so a start near the end leaves
                    // the trailing tiles empty.
                    item.Image = index >= 0 && index < Images.Count ? Images[index] : null;
                    item.Draw(TileHostLayer.All);
                    ++index;
                }
            }
            // These steps run even when redraw is false, as after LoadSeries and the maximize
            // methods, which assign tile images themselves.
            CheckViewed();
            SetScrollParams();
            AppManager.Instance.SourcesPrepare(this);
        }
        public void SetScrollParams()
        {
            // With ShowImageScroll off, the scroll bar gets a null series.
            ImageScroll.SetParams(_imageIndex, Items.Count, AppManager.Instance.ToolbarViewModel.ShowImageScroll ? Series : null);
        }
        public int Cols => SplitGrid.ColumnDefinitions.Count;
        public int Rows => SplitGrid.RowDefinitions.Count;
        /// <summary>
        /// Moves the start by delta. Past the last image it wraps to 0 with canCicle and otherwise
        /// stays put. Below 0 it wraps to the last full page (Images.Count - Items.Count, not below
        /// 0), or clamps to 0 without canCicle. With 10 images and 4 tiles: from 8, +4 gives 12, so
        /// 0 with cycling or 8 without; from 0, -4 gives 6 with cycling. Returns false, with no
        /// redraw, when the index did not change.
        /// </summary>
        public bool ShiftStartIndex(int delta, bool canCicle = false)
        {
            AppManager.Instance.ToolManager.CheckScrollActiveTool(this);
            var newValue = _imageIndex + delta;
            if (newValue > Images.Count - 1)
                newValue = canCicle ? 0 : _imageIndex;
            if (newValue < 0)
            {
                newValue = canCicle ? Images.Count - Items.Count : 0;
                if (newValue < 0)
                    newValue = 0;
            }
            if (_imageIndex == newValue)
                return false;
            _imageIndex = newValue;
            UpdatePosition(true);
            return true;
        }
        public bool NextPage(bool canCicle)
        {
            // Paging steps by the tile count, so a 2 by 2 grid moves four images at a time.
            return ShiftStartIndex(Items.Count, canCicle);
        }
        public bool PrevPage(bool canCicle)
        {
            return ShiftStartIndex(-Items.Count, canCicle);
        }

        public TileScreen TileScreen => _tileScreen;

        public bool IsChained
        {
            get => _isChained;
            set
            {
                if (_isChained != value)
                {
                    _isChained = value;
                    OnPropertyChanged(nameof(IsChained));
                }
            }
        }

        public bool IsBorder
        {
            get => _isBorder;
            set
            {
                if (_isBorder != value)
                {
                    _isBorder = value;
                    OnPropertyChanged(nameof(IsBorder));
                }
            }
        }

        public void InitGrid(int cols, int rows)
        {
            // Maximization is undone first so that the item list matches the rows and columns
            // compared below.
            TileScreen.ResetMaximization();
            // Both sizes are clamped to 1..4; for example 0 columns becomes 1 and 6 rows becomes
            // 4.
            cols = (cols < 1) ? 1 : (cols > 4) ? 4 : cols;
            rows = (rows < 1) ? 1 : (rows > 4) ? 4 : rows;
            if (SplitGrid.ColumnDefinitions.Count == cols && SplitGrid.RowDefinitions.Count == rows)
                return;
            // The write lock is entered only when it is not already held, and released at the end
            // only in that case, so callers already holding it can call this.
            var isLocked = TileScreen.TileLocker.IsWriteLockHeld;
            if (!isLocked)
                TileScreen.TileLocker.EnterWriteLock();
            SplitGrid.BeginInit();
            var selItem = AppManager.Instance.SelectedItem;
            var selected = false;
            // Surplus tiles are removed from the end, and position cols*rows is always the first
            // surplus one. If the selected tile is among them, selection moves to Items[0] after
            // the rebuild.
            while (Items.Count > cols * rows)
            {
                if (!selected && selItem == Items[cols * rows])
                    selected = true;
                Items[cols * rows].Dispose();
                Items.RemoveAt(cols * rows);
            }
            SplitGrid.RowDefinitions.Clear();
            SplitGrid.ColumnDefinitions.Clear();
            SplitGrid.Children.Clear();
            for (int r = 0; r < rows; r++)
                SplitGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            for (int c = 0; c < cols; c++)
                SplitGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            // Existing tiles are kept and re-placed, and missing ones are created. Placement is
            // row-major, so with 3 columns tile 4 goes to column 1, row 1.
            for (int i = 0; i < cols * rows; i++)
            {
                if (i >= Items.Count)
                    Items.Add(new TileItem(this));
                Grid.SetColumn(Items[i], i % cols);
                Grid.SetRow(Items[i], i / cols);
                SplitGrid.Children.Add(Items[i]);
            }
            // Every image goes back to its default transform whenever the layout changes.
            Images.ForEach(t => t.DefaultTransform = true);
            var startIndex = 0;
            // An MPR stack opens at its middle image. It is pulled back so that all tiles of this
            // control still fit; for example, 10 images with 4 tiles start at 5 (5+4 fits). With
            // 10 images and 8 tiles the start becomes 2.
            if (Images.Any() && Images[0].ImageSource is ViewerDicomMPR) 
            {
                startIndex = Images.Count / 2;
                if (startIndex + cols * rows > Images.Count)
                {
                    startIndex = Images.Count - cols * rows;
                    if (startIndex < 0)
                        startIndex = 0;
                }
            }
            // The tiles are refilled from the chosen start, and tiles past the last image get
            // null.
            _imageIndex = startIndex;
            for (int i = 0; i < cols * rows; i++)
            {
                Items[i].Image = startIndex < Images.Count ? Images[startIndex] : null;
                ++startIndex;
            }
            SplitGrid.EndInit();
            if (!isLocked)
                TileScreen.TileLocker.ExitWriteLock();
            // Quadrant zoom is unchecked after any relayout.
            AppManager.Instance.ToolManager.QuadrantZoomTool.IsChecked = false;
            if (selected)
                AppManager.Instance.InitSelectedItem(Items[0], false);
            CheckViewed();
            SetScrollParams();
        }

        /// <summary>
        /// Empties the control. It stops each tile's playback, detaches and disposes every
        /// TileImage, unregisters this control from the series (or from its parent series when
        /// there is one) and disposes the series only if asked. ClearDraw gets redraw inverted, and
        /// resetMax also restores the tile layout.
        /// </summary>
        public void Clear(bool disposeSeries, bool resetMax, bool redraw)
        {
            DocumentPanel.Visible = false;
            FusionPanel.Current = null;
            IsBorder = false;
            foreach (var item in Items)
            {
                item.StopPlay(false);
                item.Image = null;
                if (item.GraphTools != null)
                    item.GraphTools.Clear();
                item.ClearDraw(!redraw);
            }
            foreach (var image in Images)
                image.Dispose();
            Images.Clear();
            if (Series != null)
            {
                (Series.ParentSeries ?? Series).RemoveControl(this);
                if (disposeSeries)
                    Series.Dispose();
            }
            IsChained = false;
            Series = null;
            SetScrollParams();
            if (resetMax)
                TileScreen.ResetMaximization();
        }

        /// <summary>
        /// Stops this control's cine loop before disposing its tiles, then unregisters from the
        /// series the same way Clear does, without disposing the series.
        /// </summary>
        public void Dispose()
        {
            AppManager.Instance.ToolManager.CineLoopTool.Stop(this);
            foreach (var item in Items)
            {
                item.Dispose();
            }
            if (Series != null)
                (Series.ParentSeries ?? Series).RemoveControl(this);
        }

        /// <summary>
        /// Clear runs with disposeSeries false, so the previous series is unregistered but not
        /// disposed. With checkMaxIndex set, only an index past the end is lowered.
        /// </summary>
        public void LoadSeries(ImageSeriesModel series, int startIndex, bool resetMax, bool checkMaxIndex = false, bool redraw = true)
        {
            if (series == null)
                return;
            if (AppManager.Instance.ToolManager.QuadrantZoomTool.IsChecked && AppManager.Instance.ToolManager.QuadrantZoomTool.Check(this))
                AppManager.Instance.ToolManager.QuadrantZoomTool.IsChecked = false;
            AppManager.Instance.ToolManager.CineLoopTool.Stop(this);
            Clear(false, resetMax, false);
            Series = series;
            (Series.ParentSeries ?? Series).AddControl(this);
            if (checkMaxIndex)
            {
                // A startIndex at or past the image count drops to the last image.
                if (startIndex >= Series.Images.Count)
                    startIndex = Series.Images.Count - 1;
                _imageIndex = startIndex;
            }
            else
                _imageIndex = Items.Count >= Series.Images.Count ? 0 :
                    Series.Images.Count - startIndex < Items.Count ? Series.Images.Count - Items.Count : startIndex;
            for (int i = 0; i < Series.Images.Count; ++i)
                Images.Add(new TileImage(Series, i));
            // The border shows only for historical series when the history view settings include
            // Border.
            IsBorder = Series.IsHistorical && AppManager.Instance.OverlayConfig.Settings.HistoryView.HasFlag(HistoryViewConfigType.Border);
            DocumentPanel.Init(Series);
            var index = _imageIndex;
            foreach (var item in Items)
            {
                item.Image = index < Images.Count ? Images[index] : null;
                if (redraw)
                    item.Draw(TileHostLayer.All);
                ++index;
            }
            SetScrollParams();
            // The tiles were assigned above, so UpdatePosition only marks viewed images, refreshes
            // the scroll bar and prepares sources.
            UpdatePosition(false);
        }

        private void ReportEditClick(object sender, RoutedEventArgs e)
        {
            // The last argument is true only for electronic worksheet series.
            AppManager.Instance.ShowDocumentWindow(Series.DocumentId, DocumentOpenKind.Edit, Series.SeriesType == ImageSeriesType.ElectronicWorksheet);
        }

        private void ReportAddendumClick(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.NewAddendum(Series.DocumentId);
        }

        private void ReportSignClick(object sender, RoutedEventArgs e)
        {
            DocumentPanel.IsEnableEdit = false;
            DocumentPanel.IsSigning = true;
            // Editing is disabled and IsSigning is set while the status request runs;
            // FinishSigning receives the result and clears IsSigning.
            StudyProviderAsync.SetDocumentStatus(new int[] { (int)Series.DocumentId }, DocumentStatus.Signed, null, FinishSigning);
        }

        public void FinishSigning(FileSpec[] files, object exData)
        {
            DocumentPanel.IsSigning = false;
            // A non-empty files array counts as success; null or empty re-enables editing and
            // shows a warning.
            if (files != null && files.Length > 0)
            {
                var file = files.FirstOrDefault();
                // The series takes its status, time and radiologist from the first returned file
                // only.
                Series.DocumentStatus = file.DocumentStatus;
                Series.StatusTime = file.StatusTime;
                Series.Radiologist = file.Radiologist;
                Series.UpdateTitle();
                // Every encounter document whose id matches any returned file id is marked Signed.
                foreach (var doc in AppManager.Instance.MainViewerModel.Current.Encounter.Documents)
                    if (files.Any(f => f.FileId == doc.DocumentId))
                        doc.DocumentStatus = DocumentStatus.Signed;
                // The to-sign entry for the current encounter, if there is one, has each matching
                // report updated, all with the first file's values.
                var li = AppManager.Instance.MainViewerModel.ToSignList.List.FirstOrDefault(t => (t as RadiologyToSignItemModel).Data.Encounter.Id == AppManager.Instance.MainViewerModel.Current.EncounterId) as RadiologyToSignItemModel;
                if (li != null)
                    foreach (var fileSpec in files)
                    {
                        var report = li.TypedReports.FirstOrDefault(t => t.Data.Id == fileSpec.FileId);
                        if (report != null)
                        {
                            report.Data.Radiologist = file.Radiologist;
                            report.Data.StatusTime = file.StatusTime;
                            report.Data.Status = file.DocumentStatus;
                        }
                    }
                DocumentPanel.Init(Series);
            }
            else
            {
                DocumentPanel.IsEnableEdit = true;
                MessageDialogs.Show(AppManager.Instance.LastActiveWorkspace, "Operation is failed.", "Warning", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            // NeedDefault is recomputed on both paths and is true when the to-sign list still
            // holds an item for the current encounter.
            AppManager.Instance.MainViewerModel.ToSignList.NeedDefault = AppManager.Instance.MainViewerModel.ToSignList.List.FirstOrDefault(t => (t as RadiologyItemModel).Data.Encounter.Id == AppManager.Instance.MainViewerModel.Current.EncounterId) != null;
            if (AppManager.Instance.MainViewerModel.Current.Kind.HasFlag(RadiologyItemKind.ToSign))
            {
                // For a to-sign item with no unlocked draft final report left, the encounter is
                // freed and the next item is passed along.
                if (!AppManager.Instance.MainViewerModel.Current.Encounter.Documents.Any(t => t.SeriesType == ImageSeriesType.FinalReport && !t.IsLocked && t.DocumentStatus == DocumentStatus.Draft))
                    AppManager.Instance.TryFreeCurrentEncounter(AppManager.Instance.MainViewerModel.GetNextItem(AppManager.Instance.MainViewerModel.Current));
            }
        }

        /// <summary>
        /// Shows the selected tile alone. It saves the layout and the selected index, disposes the
        /// other tiles and moves _imageIndex forward by that index so the kept tile keeps its
        /// image; for example a start of 4 with tile 2 selected becomes 6. It returns without
        /// changes when no tile is selected or the grid is 1 by 1.
        /// </summary>
        public void MaximizeItem()
        {
            _maximizedIndex = Items.FindIndex((x) => x.Selected);
            _maximizedRows = Rows;
            _maximizedCols = Cols;
            if (_maximizedIndex < 0 || (_maximizedRows == 1 && _maximizedCols == 1))
                return;
            var isLocked = TileScreen.TileLocker.IsWriteLockHeld;
            if (!isLocked)
                TileScreen.TileLocker.EnterWriteLock();
            SplitGrid.BeginInit();
            SplitGrid.RowDefinitions.Clear();
            SplitGrid.ColumnDefinitions.Clear();
            SplitGrid.Children.Clear();
            SplitGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            SplitGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < Items.Count; ++i)
                if (i != _maximizedIndex)
                    Items[i].Dispose();
            var item = Items[_maximizedIndex];
            Items.Clear();
            Items.Add(item);
            Grid.SetColumn(item, 1);
            Grid.SetRow(item, 1);
            SplitGrid.Children.Add(item);
            SplitGrid.EndInit();
            _imageIndex += _maximizedIndex;
            SetScrollParams();
            // UpdatePosition runs without redraw because the kept tile already holds its image.
            UpdatePosition(false);
            if (!isLocked)
                TileScreen.TileLocker.ExitWriteLock();
        }

        /// <summary>
        /// Reverses MaximizeItem from the saved layout. The kept tile goes back to its old slot,
        /// new tiles fill the rest, and _imageIndex moves back by the same offset (6 back to 4 in
        /// the example above). Setting _maximizedIndex to -1 makes a second call return at once.
        /// </summary>
        public void ResetMaximization()
        {
            if (_maximizedIndex < 0 || (_maximizedRows == 1 && _maximizedCols == 1))
                return;
            var isLocked = TileScreen.TileLocker.IsWriteLockHeld;
            if (!isLocked)
                TileScreen.TileLocker.EnterWriteLock();
            SplitGrid.BeginInit();
            SplitGrid.RowDefinitions.Clear();
            SplitGrid.ColumnDefinitions.Clear();
            SplitGrid.Children.Clear();
            for (int r = 0; r < _maximizedRows; r++)
                SplitGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            for (int c = 0; c < _maximizedCols; c++)
                SplitGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            var item = Items[0];
            Items.Clear();
            for (int i = 0; i < _maximizedRows * _maximizedCols; i++)
            {
                Items.Add(i == _maximizedIndex ? item : new TileItem(this));
                // Cols reads the column definitions rebuilt above, so here it equals
                // _maximizedCols.
                Grid.SetColumn(Items[i], i % Cols);
                Grid.SetRow(Items[i], i / Cols);
                SplitGrid.Children.Add(Items[i]);
            }
            _imageIndex -= _maximizedIndex;
            var index = _imageIndex;
            foreach (var it in Items)
            {
                it.Image = index >= 0 && index < Images.Count ? Images[index] : null;
                ++index;
            }
            SplitGrid.EndInit();
            if (!isLocked)
                TileScreen.TileLocker.ExitWriteLock();
            _maximizedIndex = -1;
            SetScrollParams();
            UpdatePosition(false);
        }

        internal void UpdateFusion(FusionLut fusion, byte weight, short maxPixelPercent)
        {
            // Fusion is set on every image, including ones no tile shows, so later pages appear
            // fused; only the image and overlay layers are redrawn.
            foreach (var tileImage in Images)
                tileImage.SetFusion(fusion, weight, maxPixelPercent);
            foreach (var item in Items)
                item.Draw(TileHostLayer.Image | TileHostLayer.Overlay);
        }

        private void InitContextMenu(object sender, EventArgs e)
        {
            AppManager.Instance.InitContextMenu(sender as ToggleButton);
        }

        private void FusionClick(object sender, RoutedEventArgs e)
        {
            // Current becomes null when the clicked element's data is not a FusionItem.
            FusionPanel.Current = (sender as FrameworkElement).DataContext as FusionItem;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local so a listener removed between the null check and
            // the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }
    }
}
