/*
 * Shows one image series as a grid of tiles (at most 4×4), each tile displaying a consecutive
 * image starting at a shared start index. LoadSeries clears the previous state, creates one
 * TileImage per series image and hands images to tiles from that index on; paging, the start-index
 * setter and scroll-bar clicks move the index and redraw. Grid reshaping (InitGrid, MaximizeItem,
 * ResetMaximization) runs between SplitGrid.BeginInit/EndInit under the owning screen's write
 * lock, which is taken only when the caller does not already hold it. The report buttons send a
 * signing request, and its callback updates the series, the encounter documents and the to-sign
 * list. TileVisualHost is a canvas holding four drawing visuals that passes mouse input for its
 * tile to the tool manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using DraneRia.ViewModels;
using DraneRia.Layout.Elements;
using DraneRia.Images;
using Zalvovel.Theme.Controls;
using NLog;
using DraneRia.Forms;
using DraneRia.DataAccess;

namespace DraneRia.Layout.Controls
{
    /// <summary>
    /// Interaction logic for TileControl.xaml
    /// </summary>
    public partial class TileControl : UserControl, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Owning screen, set once in the constructor; it supplies the tile lock and
        /// ResetMaximization, so it must be assigned before InitGrid runs.
        /// </summary>
        private TileScreen _tileScreen = null;

        /// <summary>
        /// Tile views in row-major order; Items[i] shows Images[_imageIndex + i], or null when that
        /// index falls outside Images.
        /// </summary>
        public List<TileItem> Items = new List<TileItem>();
        /// <summary>
        /// One TileImage per image of Series, at the same index as in Series.Images; filled by
        /// LoadSeries and disposed by Clear.
        /// </summary>
        public List<TileImage> Images = new List<TileImage>();

        public ImageSeriesModel Series { get; private set; }
        public DocumentPanelModel DocumentPanel { get; private set; }
        public FusionPanelModel FusionPanel { get; private set; }

        /// <summary>
        /// Saved grid shape from before MaximizeItem; ResetMaximization rebuilds the grid from
        /// these.
        /// </summary>
        private int _maximizedRows;
        private int _maximizedCols;
        /// <summary>
        /// Slot of the maximized tile in the saved grid, or -1 when no tile is maximized.
        /// </summary>
        private int _maximizedIndex = -1;
        /// <summary>
        /// Index into Images of the image shown by Items[0]; it can run past the end, and then the
        /// trailing tiles get null.
        /// </summary>
        private int _imageIndex;
        /// <summary>
        /// The setter does not clamp; a changed value redraws every tile and refreshes toolbar sync
        /// and graph state from Items[0], so at least one tile must exist.
        /// </summary>
        public int StartImageIndex
        {
            get { return _imageIndex; }
            set
            {
                if (_imageIndex != value)
                {
                    _imageIndex = value;
                    UpdatePosition(true);
                    AppManager.Instance.ToolbarViewModel.CheckSync(Items[0]);
                    AppManager.Instance.ToolbarViewModel.CheckTileGraph(Items[0], true);
                }
            }
        }
        /// <summary>
        /// With redraw, reassigns images from _imageIndex and draws all layers; e.g. _imageIndex 4,
        /// three tiles, five images gives Images[4], null, null. The change notification is raised
        /// either way so bindings on the start index follow.
        /// </summary>
        private void UpdatePosition(bool redraw)
        {
            if(redraw)
            {
                int index = _imageIndex;
                foreach(var item in Items)
                {
                    item.Image = index >= 0 && index < Images.Count ? Images[index] : null;
                    item.Draw(TileHostLayer.All);
                    index++;
                }
            }
            OnPropertyChanged("StartImageIndex");
        }

        /// <summary>
        /// Read from the toolbar on each get; UpdateScroll raises the notification so bindings read
        /// it again.
        /// </summary>
        public bool ShowScroll { get { return AppManager.Instance.ToolbarViewModel.ShowImageScroll; } }
        public void UpdateScroll()
        {
            OnPropertyChanged("ShowScroll");
        }

        public int Range
        {
            // Highest image index of the series, taken from Series.Images rather than Images; 0
            // with no series, -1 for a series with no images.
            get { return Series == null ? 0 : Series.Images.Count - 1; }
        }

        public int Cols
        {
            // After MaximizeItem this is 1, not the saved column count.
            get { return SplitGrid.ColumnDefinitions.Count; }
        }

        public int Rows
        {
            get { return SplitGrid.RowDefinitions.Count; }
        }

        /// <summary>
        /// Moves the window by delta and returns true only if the index changed; the active-tool
        /// check runs even when nothing moves. With 10 images, 4 tiles: from 8, +4 gives 12, which
        /// becomes 0 when cycling or stays 8; from 0, -4 gives -4, which becomes 10-4=6 when
        /// cycling or 0. If tiles outnumber images, the cycling value is negative and is clamped to
        /// 0.
        /// </summary>
        public bool ShiftStartIndex(int delta, bool canCicle)
        {
            AppManager.Instance.ToolManager.CheckScrollActiveTool(this);

            int newIndex = _imageIndex + delta;
            if (newIndex > Images.Count - 1)
                newIndex = canCicle ? 0 : _imageIndex;

            if (newIndex < 0)
                newIndex = canCicle ? Images.Count - Items.Count : 0;
            if(newIndex < 0)
                newIndex = 0;

            if (_imageIndex != newIndex)
            {
                _imageIndex = newIndex;
                UpdatePosition(true);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Pages move by the number of tiles, so a 2×2 grid steps four images at a time.
        /// </summary>
        public bool NextPage(bool canCicle)
        {
            return ShiftStartIndex(Items.Count, canCicle);
        }
        public bool PrevPage(bool canCicle)
        {
            return ShiftStartIndex(-Items.Count, canCicle);
        }

        /// <summary>
        /// InitializeComponent must run before InitGrid because InitGrid fills SplitGrid, and
        /// _tileScreen must be set first because InitGrid calls TileScreen.ResetMaximization.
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
        }

        /// <summary>
        /// Allows a move only when the payload is an ImageSeriesModel and the event did not come
        /// from this control itself.
        /// </summary>
        private void ControlDragEnter(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(typeof(ImageSeriesModel)) && sender != e.Source ? DragDropEffects.Move : DragDropEffects.None;
        }

        /// <summary>
        /// Cancels the active tool, then loads the dropped series with maximization reset, starting
        /// at its last shown image when persistent series is on, else at 0, and finally selects the
        /// first tile.
        /// </summary>
        private void ControlDrop(object sender, DragEventArgs e)
        {
            var item = e.Data.GetData(typeof(ImageSeriesModel)) as ImageSeriesModel;
            if (item != null)
            {
                AppManager.Instance.ToolManager.CancelActiveTool();
                LoadSeries(item, AppManager.Instance.ToolbarViewModel.PersistentSeries ? item.LastShownImage : 0, true, false);

                AppManager.Instance.InitSelectedItem(Items.FirstOrDefault(), false);

            }
        }

        public TileScreen TileScreen { get { return _tileScreen; } }

        private bool _isChained;
        /// <summary>
        /// Only ever reset to false here, by Clear.
        /// </summary>
        public bool IsChained
        {
            get { return _isChained; }
            set
            {
                if (_isChained != value)
                {
                    _isChained = value;
                    OnPropertyChanged("IsChained");
                }
            }
        }

        private bool _isBorder;
        /// <summary>
        /// Set by LoadSeries for historical series when the history view config has the Border
        /// flag; cleared by Clear.
        /// </summary>
        public bool IsBorder
        {
            get { return _isBorder; }
            set
            {
                if (_isBorder != value)
                {
                    _isBorder = value;
                    OnPropertyChanged("IsBorder");
                }
            }
        }

        /// <summary>
        /// Both sizes are clamped to 1..4, so (0, 6) becomes one column by four rows. Maximization
        /// is reset before the early return, so that happens even when the grid shape is unchanged.
        /// </summary>
        public void InitGrid(int cols, int rows)
        {
            this.TileScreen.ResetMaximization();

            if (cols < 1) cols = 1;
            else if(cols > 4) cols = 4;

            if (rows < 1) rows = 1;
            else if (rows > 4) rows = 4;

            if (SplitGrid.ColumnDefinitions.Count == cols && SplitGrid.RowDefinitions.Count == rows)
                return;

            // The write lock is taken only when this thread does not already hold it, and only a
            // lock taken here is released below.
            bool lockHeld = TileScreen.TileLocker.IsWriteLockHeld;
            if (!lockHeld)
                TileScreen.TileLocker.EnterWriteLock();
            SplitGrid.BeginInit();

            var selectedItem = AppManager.Instance.SelectedItem;
            bool hasSetSelected = false;

            // Trims surplus tiles by removing repeatedly at index cols*rows; going from 3×3 to 2×2
            // removes the old indices 4..8. If the selected tile is among them, selection moves to
            // Items[0] at the end.
            while(Items.Count > cols*rows)
            {
                if (!hasSetSelected && selectedItem == Items[cols * rows])
                    hasSetSelected = true;

                Items[cols * rows].Dispose();
                Items.RemoveAt(cols * rows);
            }

            // Existing tiles are kept and reused; only the definitions and children are rebuilt.
            SplitGrid.RowDefinitions.Clear();
            SplitGrid.ColumnDefinitions.Clear();
            SplitGrid.Children.Clear();

            for (int i = 0; i < rows; i++)
                SplitGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < cols; i++)
                SplitGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            
            // Row-major placement: with 3 columns, tile 4 goes to column 1, row 1; missing tiles
            // are created here.
            for(int i=0;i<cols*rows;i++)
            {
                if (i >= Items.Count)
                    Items.Add(new TileItem(this));

                Grid.SetColumn(Items[i], i % cols);
                Grid.SetRow(Items[i], i / cols);
                SplitGrid.Children.Add(Items[i]);
            }

            Images.ForEach(t => t.DefaultTransform = true);

            // MPR series start in the middle, bounded by the screen's tile count: 20 images and 4
            // tiles give 10; 5 images and 4 tiles give 2, then 5-4=1.
            int imgIndex = 0;
            if (Images.Any() && Images[0].ImageSource is ViewerDicomMPR)
            {
                imgIndex = Images.Count / 2;
                if (imgIndex + TileScreen.Items.Count > Images.Count)
                {
                    imgIndex = Images.Count - TileScreen.Items.Count;
                    if (imgIndex < 0)
                        imgIndex = 0;
                }
            }

            _imageIndex = imgIndex;
            // Images are assigned without drawing, so UpdatePosition(false) only raises the
            // notification.
            for (int i = 0; i < cols * rows; i++)
            {
                Items[i].Image = imgIndex < Images.Count ? Images[imgIndex] : null;
                imgIndex++;
            }

            UpdatePosition(false);

            SplitGrid.EndInit();
            if (!lockHeld)
                TileScreen.TileLocker.ExitWriteLock();

            // Any layout change unchecks the quadrant zoom tool.
            AppManager.Instance.ToolManager.QuadrantZoomTool.IsChecked = false;

            if(hasSetSelected)
                AppManager.Instance.InitSelectedItem(Items[0], false);
        }

        /// <summary>
        /// disposeSeries also disposes the series; the control always unregisters from the parent
        /// series if there is one, else from the series itself. Tiles get ClearDraw(!redraw), and
        /// all tile images are disposed.
        /// </summary>
        public void Clear(bool disposeSeries, bool resetMax, bool redraw)
        {
            DocumentPanel.Visible = false;
            FusionPanel.Current = null;

            IsBorder = false;

            Items.ForEach(t =>
            {
                t.Image = null;
                if (t.GraphTools != null)
                    t.GraphTools.Clear();
                t.ClearDraw(!redraw);
            });
            Images.ForEach(t => t.Dispose());
            Images.Clear();
            if(Series != null)
            {
                (Series.ParentSeries == null ? Series : Series.ParentSeries).RemoveControl(this);
                if(disposeSeries)
                    Series.Dispose();
            }

            IsChained = false;
            Series = null;
            OnPropertyChanged("Range");

            if(resetMax)
                this.TileScreen.ResetMaximization();
        }

        /// <summary>
        /// Stops this control's cine loop, disposes the tiles and unregisters from the series;
        /// Images are left as they are.
        /// </summary>
        public void Dispose()
        {
            AppManager.Instance.ToolManager.CineLoopTool.Stop(this);

            foreach(var item in Items)
                item.Dispose();

            if (Series != null)
                (Series.ParentSeries == null ? Series : Series.ParentSeries).RemoveControl(this);
        }

        /// <summary>
        /// A null series is ignored. Clear is called with disposeSeries false, so the previous
        /// series stays alive, and with redraw false.
        /// </summary>
        public void LoadSeries(ImageSeriesModel series, int startIndex, bool resetMax, bool checkMaxIndex = false, bool redraw = true)
        {
            if (series == null)
                return;

            // The quadrant zoom tool is unchecked only when it is checked and its Check on this
            // control returns true.
            if (AppManager.Instance.ToolManager.QuadrantZoomTool.IsChecked && AppManager.Instance.ToolManager.QuadrantZoomTool.Check(this))
                AppManager.Instance.ToolManager.QuadrantZoomTool.IsChecked = false;

            AppManager.Instance.ToolManager.CineLoopTool.Stop(this);

            Clear(false, resetMax, false);
            
            Series = series;
            OnPropertyChanged("Range");
            (Series.ParentSeries == null ? Series : Series.ParentSeries).AddControl(this);

            if (checkMaxIndex)
            {
                // Only values above Count are clamped to Count-1; a start equal to Count is kept,
                // and every tile then gets null.
                if (startIndex > Series.Images.Count)
                    startIndex = Series.Images.Count - 1;
                _imageIndex = startIndex;
            }
            else
            {
                // Keeps the last page full: 10 images, 4 tiles, start 8 gives 10-8=2, which is
                // under 4, so 6; start 3 stays 3; 3 images and 4 tiles gives 0.
                _imageIndex = Items.Count >= Series.Images.Count ? 0 :
                    (Series.Images.Count - startIndex < Items.Count ? Series.Images.Count - Items.Count : startIndex);
            }

              
            for (int i = 0; i < Series.Images.Count; i++)
            {
                var img = new TileImage(Series, i);
                Images.Add(img);
            }

            IsBorder = Series.IsHistorical && 
                AppManager.Instance.ToolbarViewModel.HistoryViewConfig.HasFlag(HistoryViewConfigType.Border);

            DocumentPanel.Init(Series);

           
            // With redraw false the tiles get their images but are not drawn.
            int index = _imageIndex;
            foreach(var tile in Items)
            {
                tile.Image = index < Images.Count ? Images[index] : null;
                if (redraw)
                    tile.Draw(TileHostLayer.All);
                index++;
            }

            UpdatePosition(false);
        }

        private void ReportEditClick(object sender, RoutedEventArgs e)
        {
            // Opens the series document for editing; the last argument is true only for MPR
            // series.
            AppManager.Instance.ShowDocumentWindow(
                Series.DocumentId, 
                DocumentOpenKind.Edit,
                Series.SeriesType == ImageSeriesType.MPR);
        }

        private void ReportAddendumClick(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.ShowDocumentWindow(Series.DocumentId, DocumentOpenKind.Addendum, false);
        }

        /// <summary>
        /// Edit is disabled and the panel shows signing until FinishSigning runs as the callback of
        /// the asynchronous status request.
        /// </summary>
        private void ReportSignClick(object sender, RoutedEventArgs e)
        {
            DocumentPanel.IsEnableEdit = false;
            DocumentPanel.IsSigning = true;

            StudyProviderAsync.SetDocumentStatus(new int[] { Series.DocumentId }, DocumentStatus.Signing, null, FinishSigning);

        }

        /// <summary>
        /// A non-empty files array counts as success. The first file's status, time and radiologist
        /// go to the series and to every matching to-sign report, while matching encounter
        /// documents are set to Signing. On failure, edit is re-enabled and a warning is shown.
        /// </summary>
        public void FinishSigning(FileSpec[] files, object exData)
        {
            DocumentPanel.IsSigning = false;
            if (files != null && files.Length > 0)
            {
                var item = files.FirstOrDefault();
                Series.DocumentStatus = item.DocumentStatus;
                Series.StatusTime = item.StatusTime;
                Series.Radiologist = item.Radiologist;

                Series.UpdateTitle();

                foreach (var doc in AppManager.Instance.MainViewerModel.Current.Encounter.Documents)
                {
                    if (files.Any(f => f.FileId == doc.DocumentId))
                        doc.DocumentStatus = DocumentStatus.Signing;
                }
                var toSign = AppManager.Instance.MainViewerModel.ToSignList.List.FirstOrDefault(t => (t as RadiologyToSignItemModel).Data.Encounter.Id == AppManager.Instance.MainViewerModel.Current.EncounterId) as RadiologyToSignItemModel;
                if (toSign != null)
                {
                    foreach (var f in files)
                    {
                        var rep = toSign.TypedReports.FirstOrDefault(t => t.Data.Id == f.FileId);
                        if (rep != null)
                        {
                            rep.Data.Radiologist = item.Radiologist;
                            rep.Data.StatusTime = item.StatusTime;
                            rep.Data.Status = item.DocumentStatus;
                        }
                    }
                }
                DocumentPanel.Init(Series);
            }
            else
            {
                DocumentPanel.IsEnableEdit = true;
                MessageDialogs.Show(AppManager.Instance.LastActiveWorkspace, "Operation is failed.", "Warning", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            // Recomputed after success or failure; if the current encounter is a to-sign kind and
            // no unlocked, unsigned standard document remains, the next encounter is selected.
            AppManager.Instance.MainViewerModel.ToSignList.NeedDefault = AppManager.Instance.MainViewerModel.ToSignList.List.FirstOrDefault(t => (t as RadiologyItemModel).Data.Encounter.Id == AppManager.Instance.MainViewerModel.Current.EncounterId) != null;
            if (AppManager.Instance.MainViewerModel.Current.Kind.HasFlag(RadiologyItemKind.ToSign))
            {
                if (!AppManager.Instance.MainViewerModel.Current.Encounter.Documents.Any(t => t.SeriesType == ImageSeriesType.STD && !t.IsLocked && t.DocumentStatus == DocumentStatus.NoSigned))
                    AppManager.Instance.SelectNextEncounter(true);
            }
        }

        /// <summary>
        /// The saved fields are written before the guard, so they change even when it returns early
        /// with no selected tile or a 1×1 grid. Other tiles are disposed, and _imageIndex moves to
        /// the kept tile's image: 2×2, selected slot 2, start 8 gives 10.
        /// </summary>
        public void MaximizeItem()
        {
            _maximizedIndex = Items.FindIndex(x => x.Selected);
            _maximizedRows = Rows;
            _maximizedCols = Cols;
            if (_maximizedIndex < 0 || (_maximizedRows == 1 && _maximizedCols == 1))
                return;

            bool lockHeld = TileScreen.TileLocker.IsWriteLockHeld;
            if (!lockHeld)
                TileScreen.TileLocker.EnterWriteLock();
            SplitGrid.BeginInit();
            
            SplitGrid.RowDefinitions.Clear();
            SplitGrid.ColumnDefinitions.Clear();
            SplitGrid.Children.Clear();

            SplitGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            SplitGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            for (int i = 0; i < Items.Count; i++)
            {
                if (i != _maximizedIndex)
                    Items[i].Dispose();
            }
            var item = Items[_maximizedIndex];
            Items.Clear();
            Items.Add(item);

            Grid.SetColumn(item, 1);
            Grid.SetRow(item, 1);
            SplitGrid.Children.Add(item);


            SplitGrid.EndInit();
            _imageIndex += _maximizedIndex;
            // The kept tile already shows Images[10], so no redraw happens here, only the
            // notification.
            UpdatePosition(false);

            if (!lockHeld)
                TileScreen.TileLocker.ExitWriteLock();
        }

        /// <summary>
        /// A no-op unless a tile is maximized. The kept tile returns to its saved slot and new
        /// tiles fill the rest, so selected slot 2 and start 10 go back to 8.
        /// </summary>
        public void ResetMaximization()
        {
            if (_maximizedIndex < 0 || (_maximizedRows == 1 && _maximizedCols == 1))
                return;

            bool lockHeld = TileScreen.TileLocker.IsWriteLockHeld;
            if (!lockHeld)
                TileScreen.TileLocker.EnterWriteLock();
            SplitGrid.BeginInit();

            SplitGrid.RowDefinitions.Clear();
            SplitGrid.ColumnDefinitions.Clear();
            SplitGrid.Children.Clear();

            for (int i = 0; i < _maximizedRows; i++)
                SplitGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < _maximizedCols; i++)
                SplitGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var item = Items[0];            
            Items.Clear();

            for (int i = 0; i < _maximizedRows * _maximizedCols; i++)
            {
                Items.Add(i == _maximizedIndex ? item : new TileItem(this));

                // Cols reads the definitions just added, so it equals _maximizedCols here.
                Grid.SetColumn(Items[i], i % Cols);
                Grid.SetRow(Items[i], i / Cols);
                SplitGrid.Children.Add(Items[i]);
            }
            _imageIndex -= _maximizedIndex;


            UpdatePosition(false);
            int index = _imageIndex;
            // New tiles get their images here but are not drawn by this method.
            foreach (var tile in Items)
            {
                tile.Image = index >= 0 && index < Images.Count ? Images[index] : null;
                index++;
            }

            SplitGrid.EndInit();
            if (!lockHeld)
                TileScreen.TileLocker.ExitWriteLock();

            // Clearing the index makes a second call a no-op.
            _maximizedIndex = -1;
        }

        /// <summary>
        /// Fusion is applied to every image of the series, but only the image and overlay layers of
        /// the visible tiles are redrawn.
        /// </summary>
        internal void UpdateFusion(FusionLut fusion, byte weight, short maxPixelPercent)
        {
            foreach(var img in Images)
                img.SetFusion(fusion, weight, maxPixelPercent);

            foreach (var item in Items)
                item.Draw(TileHostLayer.Image | TileHostLayer.Overlay);
        }

        private void InitContextMenu(object sender, EventArgs e)
        {
            var toggle = (sender as System.Windows.Controls.Primitives.ToggleButton);
            // Anchors the toggle's context menu to the toggle itself.
            toggle.ContextMenu.PlacementTarget = toggle;
        }

        private void FusionClick(object sender, RoutedEventArgs e)
        {
            // The clicked element's DataContext is used as the fusion item; anything else gives
            // null.
            FusionPanel.Current = (sender as FrameworkElement).DataContext as FusionItem;
        }

        private void TrackMouseDown(object sender, MouseButtonEventArgs e)
        {
            var scroll = sender as System.Windows.Controls.Primitives.ScrollBar;
            var pos = e.GetPosition(scroll);
            // Maps the click height onto the range, and the +1 counts both ends: Minimum 0,
            // Maximum 99, height 200, y 50 gives 100*50/200 = 25.
            scroll.Value = scroll.Minimum + (scroll.Maximum - scroll.Minimum + 1)*pos.Y/scroll.ActualHeight;
        }

        private void TrackMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // With Ctrl or Shift held the wheel does nothing here; otherwise the delta is negated
            // before scrolling.
            if(!Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                AppManager.Instance.Scroll(this, -e.Delta);
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // A local copy of the handler keeps the null check and the call on the same delegate.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// A canvas whose visual children are exactly the DrawingVisuals in VisualList, set up for one
    /// tile.
    /// </summary>
    public class TileVisualHost : Canvas
    {
        /// <summary>
        /// host for DrawingVisual objects
        /// </summary>
        public VisualCollection VisualList { get; private set; }

        public TileItem ParentTile { get; set; }

        public bool IsLocked { get; set; }

        public TileVisualHost()
        {
            // Four DrawingVisuals are created up front and count as this canvas's visual children.
            VisualList = new VisualCollection(this);
            for(int i=0;i<4;i++)
                VisualList.Add(new DrawingVisual());
        }

        
        // Provide a required override for the VisualChildrenCount property.
        protected override int VisualChildrenCount
        {
            get { return VisualList.Count; }
        }

        protected override System.Windows.Media.Visual GetVisualChild(int index)
        {
            return VisualList[index];
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Mouse input goes to the tool manager with ParentTile, which stays null until it is
            // assigned.
            AppManager.Instance.ToolManager.MouseMove(ParentTile, e);
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            AppManager.Instance.ToolManager.MouseUp(ParentTile, e);
            ReleaseMouseCapture();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            // Captures before forwarding so moves and the button release still arrive here when
            // the pointer leaves; OnMouseUp releases the capture.
            CaptureMouse();
            AppManager.Instance.ToolManager.MouseDown(ParentTile, e);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            AppManager.Instance.ToolManager.MouseWheel(ParentTile, e);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            // On resize, all layers are redrawn unless the host is locked or the tile has no
            // image.
            if(!IsLocked && ParentTile != null && ParentTile.Image != null)
            {
                ParentTile.Draw(TileHostLayer.All);
            }
        }
    }
}
