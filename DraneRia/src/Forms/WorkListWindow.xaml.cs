/*
 * Hosts the worklist tabs (processing worklist, search, to-sign, peer review and archive) inside a
 * workspace window and connects their grids to the shared view models under
 * AppManager.Instance.MainViewerModel. Open attaches the control to a workspace's
 * WorklistContainer and loads that workspace's grid layouts, and Close saves layouts and panel
 * widths and detaches it again, with _index recording which workspace currently holds it. Tab
 * changes, "show more", refresh and filter actions start asynchronous Search calls on the matching
 * list, and each callback treats an empty string as success and restores a grid selection. Row
 * clicks pick or multi-select items and send the chosen encounter to SetEncounter. Signing goes
 * through StudyProviderAsync.SetDocumentStatus and returns through FinishSigning or
 * FinishGroupSigning to update the to-sign list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DraneRia.Layout;
using DraneRia.Utils;
using DraneRia.ViewModels;
using DocumentStatus = DraneRia.DataAccess.DocumentStatus;
using FileSpec = DraneRia.DataAccess.FileSpec;
using PeerStatus = DraneRia.DataAccess.PeerStatus;
using Staff = DraneRia.DataAccess.Staff;
using ListItemModel = DraneRia.ViewModels.ListItemModel;

namespace DraneRia.Forms
{
    /// <summary>
    /// Worklist Window Implement
    /// </summary>
    public partial class WorkListWindow
    {
        #region private Data 

        /// <summary>
        /// Workspace index of the window currently hosting this control, or -1 while detached;
        /// Close and SetEncounter check it before touching AppManager.Instance.Workspaces.
        /// </summary>
        private int _index = -1;
        /// <summary>
        /// Last tab index that TabControlSelectionChanged acted on, so that repeated selection
        /// events for the same tab are ignored; Open resets it to -1 so the current tab gets
        /// initialized again.
        /// </summary>
        private int _lastTabIndex = -1;
        /// <summary>
        /// Encounter id shown in the sign preview panel, or -1 when nothing is shown; it lets a
        /// reselection of the same encounter skip rebuilding the preview.
        /// </summary>
        private int currentPreviewEncounter = -1;
        /// <summary>
        /// Cached reflection handle for Popup's non-public Reposition method, looked up on first
        /// use in UpdatePopup.
        /// </summary>
        private MethodInfo _popupReposition;
        /// <summary>
        /// Off-screen WinForms browser used only by getHtmlText to turn report HTML into plain text
        /// for the sign preview.
        /// </summary>
        private System.Windows.Forms.WebBrowser previewBrowser;

        #endregion

        #region constructor

        /// <summary>
        /// constructor
        /// </summary>
        public WorkListWindow()
        {
            InitializeComponent();
            // All bindings in the XAML resolve against the shared main view model, so every open
            // workspace sees the same lists.
            DataContext = AppManager.Instance.MainViewerModel;
            // Subscribed so that the sort and column filters of the processing grid carry over
            // whenever the worklist switches to another sub-list.
            AppManager.Instance.MainViewerModel.WorkList.CurrentListChanging += WorkListChanging;
            previewBrowser = new System.Windows.Forms.WebBrowser();
        }  

        #endregion

        #region private Methods

        /// <summary>
        /// Reads the sort column and per-column filters from ProcessingWorkListDataGrid and applies
        /// them to the sub-list about to become current. Column filters are stored in each column's
        /// HeaderStringFormat as '\n'-joined values; a column with an empty format has no filter.
        /// Example: a column sorted descending on some path with format "A\nB" yields
        /// SortFilter(path, Descending, [filter on that property with values A and B]). With no
        /// sorted column the path is null and the direction falls back to Ascending.
        /// ColumnPropertyChanged performs the reverse mapping.
        /// </summary>
        private void WorkListChanging(WorkSubList newList)
        {
            var sortColumn = ProcessingWorkListDataGrid.Columns.FirstOrDefault(t => t.SortDirection != null);
            newList.SortFilter(sortColumn?.SortMemberPath, sortColumn?.SortDirection ?? ListSortDirection.Ascending,
                ProcessingWorkListDataGrid.Columns.Where(t => !string.IsNullOrEmpty(t.HeaderStringFormat)).Select(t =>
                    new RadiologyBaseList.GridFilter
                    {
                        Property = typeof(RadiologyItemModel).GetProperty(t.SortMemberPath),
                        Values = t.HeaderStringFormat.Split('\n')
                    }).ToArray());
        }

        /// <summary>
        /// Fills the sign preview panel with the typed reports of the newly selected to-sign row;
        /// nothing happens while the panel is hidden.
        /// </summary>
        private void SignWorkListDataGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SignPreviewPanel.Visibility != Visibility.Visible)
                return;
            
            if (e.AddedItems.Count == 0)
            {
                SignPreviewPanel.ItemsSource = null;
                currentPreviewEncounter = -1;
            }
            else
            {
                // Only the first added row is previewed; additional rows of a multi-row selection
                // are not shown.
                var model = e.AddedItems[0] as RadiologyToSignItemModel;
                // Reselecting the encounter already in the preview keeps the current panel
                // contents and its selection.
                if (currentPreviewEncounter != model.Data.Encounter.Id)
                {
                    currentPreviewEncounter = model.Data.Encounter.Id;
                    foreach (var item in model.TypedReports)
                    {
                        item.SetDefaults();
                        // HTML-to-text conversion runs once per row model; TextInitialized marks
                        // it done so later reselections reuse the converted text, while
                        // SetDefaults still runs every time.
                        if (!model.TextInitialized)
                        {
                            item.TextData = item.Data.IsTyped
                                ? getHtmlText(item.Data.TextData)
                                : "Open the Encounter to see this Electronic Report!";
                        }
                    }

                    model.TextInitialized = true;
                    SignPreviewPanel.ItemsSource = model.TypedReports;
                    // Selecting the first report makes the panel show content at once instead of
                    // an unselected list.
                    if (SignPreviewPanel.Items.Count > 0)
                    {
                        SignPreviewPanel.SelectedIndex = 0;
                    }
                }
            }
        }
        
        #region Search Worklist Data From DB

        /// <summary>
        /// Runs the search list query; isFirstRequest is true for a new search and false when "show
        /// more" asks for further rows. The filter popup is closed first, and a query still
        /// refreshing makes the call return without effect.
        /// </summary>
        private void SetSearchWorkList(bool isFirstRequest)
        {
            SearchFilterMenu.IsOpen = false;
            if (AppManager.Instance.MainViewerModel.SearchList.IsRefreshing) return;
            // Captured before the asynchronous call so that a "show more" reload can restore the
            // row the user had selected.
            var lastSelect = SearchWorkListDataGrid.SelectedItem;
            AppManager.Instance.MainViewerModel.SearchList.Search(isFirstRequest, result =>
                {
                    // The callback receives an error text; null or empty means the search
                    // succeeded, anything else is shown in an error dialog over the active window.
                    if (string.IsNullOrEmpty(result))
                    {
                        if (isFirstRequest)
                        {
                            SearchWorkListDataGrid.SelectedIndex = 0;
                        }
                        else
                        {
                            SearchWorkListDataGrid.SelectedItem = lastSelect;
                        }

                        return;
                    }

                    MessageDialogs.Show((Window) (Application.Current as App)?.ActiveWindow, result, "Search worklist",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            );
        }

        #endregion

        #region Sign Worklist Data From DB

        /// <summary>
        /// Reloads the to-sign list and then reselects a row near index, the grid's previous
        /// selection. A negative index becomes 0, and an index past the end of the reloaded list is
        /// moved back by one: with 10 rows and index 9 before signing, a reload returning 9 rows
        /// selects row 8.
        /// </summary>
        public void SetSignWorkList(bool isFirstRequest, int index)
        {
            if (AppManager.Instance.MainViewerModel.ToSignList.IsRefreshing) return;
            AppManager.Instance.MainViewerModel.ToSignList.Search(isFirstRequest, result =>
                {
                    if (string.IsNullOrEmpty(result))
                    {
                        if (index < 0)
                        {
                            index = 0;
                        }

                        SignWorkListDataGrid.SelectedIndex = index >= AppManager.Instance.MainViewerModel.ToSignList.ListSource.Count
                            ? index - 1
                            : index;

                        return;
                    }

                    MessageDialogs.Show((Window)(Application.Current as App)?.ActiveWindow, result, "To Sign worklist",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            );
        }

        #endregion

        #region Archive worklist (RadHistory)

        /// <summary>
        /// Loads the archive list; only a first request selects the first row, a "show more" load
        /// leaves the selection as it is.
        /// </summary>
        public void SetRadHistoryList(bool isFirstRequest)
        {
            if (AppManager.Instance.MainViewerModel.ArchiveList.IsRefreshing) return;
            AppManager.Instance.MainViewerModel.ArchiveList.Search(isFirstRequest, result =>
                {
                    if (string.IsNullOrEmpty(result))
                    {
                        if (isFirstRequest)
                        {
                            RadHistoryDataGrid.SelectedIndex = 0;
                            return;
                        }
                        
                        return;
                    }

                    MessageDialogs.Show((Window) (Application.Current as App)?.ActiveWindow, result, "Archive worklist",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            );
        }

        #endregion

        #region Search PeerReivews From DB

        /// <summary>
        /// Queries the peer review list with the current peer filters, closing the peer filter
        /// popup first. A first request selects the first row.
        /// </summary>
        private void SetPeerWorkList(bool isFirstRequest)
        {
            PeerFilterMenu.IsOpen = false;
            AppManager.Instance.MainViewerModel.PeerList.Search(isFirstRequest, result =>
                {
                    if (string.IsNullOrEmpty(result))
                    {
                        if (isFirstRequest)
                        {
                            PeerListDataGrid.SelectedIndex = 0;
                        }

                        return;
                    }

                    MessageDialogs.Show((Window) (Application.Current as App)?.ActiveWindow, result, "Search Peer Reviews",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            );
        }

        #endregion

        #region Set CurrentEncounter
        
        /// <summary>
        /// Makes the given row the current encounter of the application and closes the worklist
        /// when configured to. Rows that come from other lists (search, archive, peer) are matched
        /// by encounter id against the processing worklist; when the stored copy has any unlocked
        /// or shared procedure, or any addendum requests, the row is flagged as a worklist item and
        /// takes over the stored procedures. Addendum requests are copied from any matching stored
        /// row, and IsAddendumRequest follows whether they are null.
        /// </summary>
        public void SetEncounter(RadiologyItemModel selectedEncounter, bool notifyPlugins = true)
        {
            if (!selectedEncounter.Kind.HasFlag(RadiologyItemKind.Worklist))
            {
                if (AppManager.Instance.MainViewerModel.WorkList.List.FirstOrDefault(t =>
                        (t as RadiologyItemModel).Data.Encounter.Id == selectedEncounter.Data.Encounter.Id) is RadiologyItemModel stored)
                {
                    if (stored.Data.Encounter.Procedures.Any(t => !t.IsLocked || t.IsShared) ||
                        stored.Data.Encounter.AddendumRequests != null)
                    {
                        selectedEncounter.Kind |= RadiologyItemKind.Worklist;
                        selectedEncounter.Data.Encounter.Procedures = stored.Data.Encounter.Procedures;
                    }
                    
                    selectedEncounter.Data.Encounter.AddendumRequests = stored.Data.Encounter.AddendumRequests;
                    selectedEncounter.IsAddendumRequest = selectedEncounter.Data.Encounter.AddendumRequests != null;
                }
            }

            // notifyPlugins is passed through unchanged to AppManager.SetCurrentEncounter.
            AppManager.Instance.SetCurrentEncounter(selectedEncounter, notifyPlugins);
            // ReSharper disable once InvertIf
            if (_index >= 0)
            {
                // Once hosted, the worklist closes after a pick when there are fewer than two
                // workspaces or the toolbar's CloseWorklist option is set; otherwise it stays open
                // beside the opened case.
                if (AppManager.Instance.Workspaces.Count < 2 || AppManager.Instance.ToolbarViewModel.CloseWorklist)
                {
                    Close();
                }
            }
        }

        #endregion

        /// <summary>
        /// Converts report HTML to plain text by loading it into the hidden browser and reading the
        /// body's InnerText. Each line is trimmed, and runs of blank lines collapse into one empty
        /// line; trailing blank lines are dropped. Example: lines "a", "", "", "b" give "a", "",
        /// "b", each followed by Environment.NewLine. If the browser has no document, or the body
        /// has no text, the original HTML is returned unchanged.
        /// </summary>
        private string getHtmlText(string html)
        {
            // Setting DocumentText creates the browser document; OpenNew and Write then replace
            // its content with the report HTML.
            previewBrowser.DocumentText = "";
            if (previewBrowser.Document == null)
            {
                return html;
            }

            previewBrowser.Document.OpenNew(false);
            previewBrowser.Document.Write(html);
            if (previewBrowser.Document.Body == null || string.IsNullOrEmpty(previewBrowser.Document.Body.InnerText)) return html;
            // InnerText separates lines with "\r\n", so splitting on '\r' leaves a leading '\n' on
            // each later piece, which Trim removes.
            var src = previewBrowser.Document.Body.InnerText.Split('\r').Select(t => t.Trim()).ToArray();
            var target = new StringBuilder(src.Length);
            // Count of pending blank lines, capped at 1, emitted only when the next non-blank line
            // arrives.
            int i = 0;
            foreach (var item in src)
            {
                if (string.IsNullOrWhiteSpace(item))
                {
                    if (i == 1)
                    {
                        continue;
                    }

                    i++;
                    continue;
                }
                else
                {
                    while (i > 0)
                    {
                        target.Append(Environment.NewLine);
                        i--;
                    }
                }
                target.Append(item + Environment.NewLine);
            }
            return target.ToString();
        }

        #endregion

        #region event Handler

        /// <summary>
        /// A double click opens the row's encounter in every grid, including the sign grid while
        /// its preview panel is visible, where a single click does not.
        /// </summary>
        private void DataGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row)
            {
                if (row.Item != null)
                {
                    RadiologyItemModel encounter;
                    encounter = row.Item as RadiologyItemModel;

                    if (encounter != null && AppManager.Instance.IsSelectNextEncounterAvalable())
                    {
                        SetEncounter(encounter);
                    }
                }
            }
        }

        /// <summary>
        /// Implements Ctrl and Shift multi-selection on the rows' own IsSelected flags, with the
        /// grid's Tag holding the index of the anchor row. Ctrl toggles the clicked row and makes
        /// it the anchor. Shift marks every item from the anchor to the clicked row and clears the
        /// rest: with anchor 5 and a click on row 2 the bounds are swapped and items 2 to 5 become
        /// selected. A missing anchor counts as 0. Marking the event handled in both cases keeps
        /// the grid's own selection logic from overriding these flags.
        /// </summary>
        private void DataGridLeftDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is DataGridRow row) || row.Item == null) return;
            var dataGrid = InternalUtils.FindParent<DataGrid>(row);
            if (dataGrid == null) return;
            var data = row.DataContext as ListItemModel;
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                data.IsSelected = !data.IsSelected;
                dataGrid.SelectedItem = data;
                e.Handled = true;
                dataGrid.Tag = dataGrid.SelectedIndex;
                return;
            }
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    var last = (dataGrid.Tag != null) ? (int) dataGrid.Tag : 0;
                    dataGrid.SelectedItem = data;
                    var newSelect = dataGrid.SelectedIndex;
                    if (last != newSelect && last > newSelect)
                    {
                        var t = last;
                        last = newSelect;
                        newSelect = t;
                    }

                    var i = 0;
                    // Grid indices are applied to positions in the view model's List, so the range
                    // is taken in the List's order.
                    var items = (dataGrid.DataContext as RadiologyBaseList).List;
                    foreach (var item in items)
                    {
                        item.IsSelected = (i >= last && i <= newSelect);
                        i++;
                    }

                    e.Handled = true;
                    return;
                }
            }
            // A plain click selects the row and makes it the new Shift anchor.
            dataGrid.SelectedItem = data;
            dataGrid.Tag = dataGrid.SelectedIndex;
        }

        /// <summary>
        /// Opens the clicked row's encounter on a plain left click; with Shift or Ctrl held the
        /// click only changes selection, handled in DataGridLeftDown.
        /// </summary>
        private void DataGridLeftUp(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) ||
                Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                return;
            }

            if (!(sender is DataGridRow row) || row.Item == null) return;
            var dataGrid = InternalUtils.FindParent<DataGrid>(row);
            RadiologyItemModel encounter = null;
            if (dataGrid.Equals(PeerListDataGrid))
            {
                // A peer row opens its parent encounter. ExtData carries the clicked procedure id,
                // so the reviewed procedure is the one that gets opened. Users whose access kind
                // is None (plain readers) never open a case from this grid.
                if (AppManager.Instance.MainViewerModel.PeerList.AccessKind != DraneRia.DataAccess.PeerAccess.None)
                {
                    // ExtData receives the clicked procedure's id, which goes along with the
                    // parent encounter to SetEncounter.
                    encounter = (row.Item as RadiologyPeerItemModel).Parent;
                    encounter.ExtData = (row.Item as RadiologyPeerItemModel).Procedure.Id;
                }
            }
            else
            {
                encounter = row.Item as RadiologyItemModel;
            }

            // In the sign grid a single click only drives the preview panel while that panel is
            // visible; the case opens only when IsSelectNextEncounterAvalable allows switching.
            if (encounter != null &&
                !(dataGrid.Equals(SignWorkListDataGrid) && SignPreviewPanel.Visibility == Visibility.Visible) &&
                AppManager.Instance.IsSelectNextEncounterAvalable())
            {
                SetEncounter(encounter);
            }
        }

        /// <summary>
        /// A right click marks its row selected so that context-menu actions, which read the
        /// IsSelected flags, include it.
        /// </summary>
        private void DataGridRightUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row && row.DataContext is ListItemModel model)
            {
                model.IsSelected = true;
            }
        }

        #region Search Utils

        /// <summary>
        /// Refuses to search without any search parameters and shows a notice over the hosting
        /// workspace instead; this uses _index, so it expects the control to be hosted.
        /// </summary>
        private void SearchClick(object sender, RoutedEventArgs e)
        {
            if (AppManager.Instance.MainViewerModel.SearchList.SearchParameters.Count==0)
            {
                MessageDialogs.Show(AppManager.Instance.Workspaces[_index], "Select some parameters for searching!",
                    "Search worklist", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            else
            {
                SetSearchWorkList(true);
            }
        }

        private void SearchPeerClick(object sender, RoutedEventArgs e)
        {
            SetPeerWorkList(true);
        }

        /// <summary>
        /// The "show more" button sits inside one of the grids; the enclosing grid decides which
        /// list loads further rows, with the archive grid as the remaining case. The sign list
        /// keeps its current selection index.
        /// </summary>
        private void ShowMore_Click(object sender, RoutedEventArgs e)
        {
            var dataGrid = InternalUtils.FindParent<DataGrid>(sender as UIElement);
            if (dataGrid.Equals(SearchWorkListDataGrid))
            {
                SetSearchWorkList(false);
                return;
            }

            if (dataGrid.Equals(PeerListDataGrid))
            {
                SetPeerWorkList(false);
                return;
            }

            if (dataGrid.Equals(SignWorkListDataGrid))
            {
                SetSignWorkList(false, SignWorkListDataGrid.SelectedIndex);
                return;
            }

            SetRadHistoryList(false);
        }

        /// <summary>
        /// Filter buttons carry their popup in Tag.
        /// </summary>
        private void FilterMouseDown(object sender, MouseButtonEventArgs e)
        {
            ((sender as FrameworkElement).Tag as Popup).IsOpen = true;
        }
        
        /// <summary>
        /// Removes one filter chip from the filter panel of the search tab or, otherwise, the peer
        /// tab. The chip's Kind picks the criterion: 0 deselects a list item, 1 clears the date
        /// range, 2 clears the emergency flag, 3 and 4 reset the teaching collection and team ids
        /// to -1, 10 to 13 clear the person string at position Kind - 10 (for example 12 clears
        /// position 2), and 20 clears the accession number. Other kinds change nothing.
        /// </summary>
        private void DeleteFilterItem(object sender, RoutedEventArgs e)
        {
            // The popup is forced open first so removing a chip does not close the filter panel it
            // sits in.
            UpdatePopups(true);
            var item = (FilterElement) ((sender as Button).Tag);
            switch (item.Kind)
            {
                case 0:
                    item.Item.IsSelected = false;
                    break;
                case 1:
                    if (SearchTab.IsSelected)
                    {
                        AppManager.Instance.MainViewerModel.SearchList.ServiceDateTimeFrom = null;
                        AppManager.Instance.MainViewerModel.SearchList.ServiceDateTimeUntil = null;
                    }
                    else
                    {
                        AppManager.Instance.MainViewerModel.PeerList.ServiceDateTimeFrom = null;
                        AppManager.Instance.MainViewerModel.PeerList.ServiceDateTimeUntil = null;
                    }

                    break;
                case 2:
                    if (SearchTab.IsSelected)
                    {
                        AppManager.Instance.MainViewerModel.SearchList.IsEmergency = false;
                    }
                    else
                    {
                        AppManager.Instance.MainViewerModel.PeerList.IsEmergency = false;
                    }

                    break;
                case 3:
                    if (SearchTab.IsSelected)
                    {
                        AppManager.Instance.MainViewerModel.SearchList.SelectedTeachCollectId = -1;
                    }
                    else
                    {
                        AppManager.Instance.MainViewerModel.PeerList.SelectedTeachCollectId = -1;
                    }

                    break;
                case 4:
                    if (SearchTab.IsSelected)
                    {
                        AppManager.Instance.MainViewerModel.SearchList.SelectedTeamId = -1;
                    }
                    else
                    {
                        AppManager.Instance.MainViewerModel.PeerList.SelectedTeamId = -1;
                    }

                    break;
                case 10:
                case 11:
                case 12:
                case 13:
                    if (SearchTab.IsSelected)
                    {
                        AppManager.Instance.MainViewerModel.SearchList.UpdatePersonString(item.Kind - 10, string.Empty);
                    }
                    else
                    {
                        AppManager.Instance.MainViewerModel.PeerList.UpdatePersonString(item.Kind - 10, string.Empty);
                    }

                    break;
                case 20:
                    if (SearchTab.IsSelected)
                    {
                        AppManager.Instance.MainViewerModel.SearchList.AccessionNumber =
                            string.Empty;
                    }
                    else
                    {
                        AppManager.Instance.MainViewerModel.PeerList.AccessionNumber =
                            string.Empty;
                    }
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Grid layouts are saved and loaded per workspace index, so every workspace keeps its own
        /// column setup.
        /// </summary>
        private void SaveGrids(int index)
        {
            WorkareaConfigManager.SaveGrid(ProcessingWorkListDataGrid, index);
            WorkareaConfigManager.SaveGrid(SearchWorkListDataGrid, index);
            WorkareaConfigManager.SaveGrid(SignWorkListDataGrid, index);
            WorkareaConfigManager.SaveGrid(PeerListDataGrid, index);
            WorkareaConfigManager.SaveGrid(RadHistoryDataGrid, index);
        }

        private void LoadGrids(int index)
        {
            WorkareaConfigManager.LoadGrid(ProcessingWorkListDataGrid, index);
            WorkareaConfigManager.LoadGrid(SearchWorkListDataGrid, index);
            WorkareaConfigManager.LoadGrid(SignWorkListDataGrid, index);
            WorkareaConfigManager.LoadGrid(PeerListDataGrid, index);
            WorkareaConfigManager.LoadGrid(RadHistoryDataGrid, index, false);
        }

        /// <summary>
        /// Persists layouts and panel states for the hosting workspace and detaches the control
        /// from it. A visible panel saves its current width; a hidden or not yet measured one saves
        /// the width kept in Tag, or 300 when Tag is empty. Resetting _index to -1 makes a second
        /// Close do nothing.
        /// </summary>
        public void Close()
        {
            if (_index >= 0)
            {
                SaveGrids(_index);
                WorkareaConfigManager.SavePrivateString(SignPreviewPanel.Name, "Visibility",
                    SignPreviewPanel.Visibility == Visibility.Visible ? "1" : "0");
                WorkareaConfigManager.SavePrivateString(SignPreviewPanel.Name, "Width",
                    (SignPreviewPanel.Visibility == Visibility.Visible && SignPreviewPanel.ActualWidth > 0
                        ? SignPreviewPanel.ActualWidth
                        : (SignPreviewPanel.Tag == null ? 300.0 : (double) SignPreviewPanel.Tag)).ToString());
                WorkareaConfigManager.SavePrivateString(WorklistNavigator.Name, "Visibility",
                    WorklistNavigator.Visibility == Visibility.Visible ? "1" : "0");
                WorkareaConfigManager.SavePrivateString(WorklistNavigator.Name, "Width",
                    (WorklistNavigator.Visibility == Visibility.Visible && WorklistNavigator.ActualWidth > 0
                        ? WorklistNavigator.ActualWidth
                        : (WorklistNavigator.Tag == null ? 300.0 : (double) WorklistNavigator.Tag)).ToString());
                // Removing this control from the container and swapping visibility back to
                // ContentGrid returns the workspace to its normal content.
                AppManager.Instance.Workspaces[_index].WorklistContainer.Children.Clear();
                AppManager.Instance.Workspaces[_index].ContentGrid.Visibility = Visibility.Visible;
                AppManager.Instance.Workspaces[_index].WorklistContainer.Visibility = Visibility.Hidden;
                _index = -1;
            }
        }

        /// <summary>
        /// Moves the control into the owner's workspace unless it is already there. Close runs
        /// first so that layouts are saved for and the control is removed from the previous
        /// workspace before the new layout is loaded. The peer tab is shown only to users whose
        /// peer access is not None. Resetting _lastTabIndex and calling TabControlSelectionChanged
        /// with null arguments makes the current tab load its data, as a real tab switch would.
        /// </summary>
        public void Open(WorkareaWindow owner)
        {
            if (_index != owner.WorkSpaceIndex)
            {
                Close();
                _index = owner.WorkSpaceIndex;
                LoadGrids(_index);
                owner.WorklistContainer.Children.Add(this);
                owner.WorklistContainer.Visibility = Visibility.Visible;
                owner.ContentGrid.Visibility = Visibility.Hidden;
                _lastTabIndex = -1;
                currentPreviewEncounter = -1;
                PeerTab.Visibility = AppManager.Instance.MainViewerModel.PeerList.AccessKind != DraneRia.DataAccess.PeerAccess.None
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                TabControlSelectionChanged(null, null);
            }
        }

        /// <summary>
        /// Refresh reloads the processing worklist through the study provider, reloads the sign
        /// list keeping its selection, and on any other tab reloads the archive list.
        /// </summary>
        private void RefreshClick(object sender, RoutedEventArgs e)
        {
            if (WorkTab.IsSelected)
            {
                StudyProviderAsync.RefreshWorkList();
                return;
            }

            if (SignTab.IsSelected)
            {
                SetSignWorkList(true, SignWorkListDataGrid.SelectedIndex);
                return;
            }

            SetRadHistoryList(true);
        }

        /// <summary>
        /// Runs when ProcessingWorkListDataGrid gets a new ItemsSource and copies the sub-list's
        /// sort and filters back onto the columns. The column whose SortMemberPath matches SortBy,
        /// ignoring case, gets the sub-list's direction, and a column with a matching filter
        /// property gets the filter values joined with '\n' into HeaderStringFormat, the same
        /// storage WorkListChanging reads.
        /// </summary>
        private void ColumnPropertyChanged(object sender, EventArgs e)
        {
            if (sender is DataGrid dataGrid)
            {
                if (dataGrid.DataContext is WorkSubList subList)
                {
                    foreach (var column in dataGrid.Columns)
                    {
                        if (column.SortMemberPath.Equals(subList.SortBy, StringComparison.InvariantCultureIgnoreCase))
                        {
                            column.SortDirection = subList.SortDirection;
                        }

                        if (subList.Filter != null)
                        {
                            var filter =
                                subList.Filter.FirstOrDefault(t => column.SortMemberPath.Equals(t.Property.Name,
                                    StringComparison.InvariantCultureIgnoreCase));
                            if (filter != null)
                            {
                                column.HeaderStringFormat = string.Join("\n", filter.Values);
                            }
                        }
                    }
                }
            }
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {

            // ItemsSource has no change event of its own; a DependencyPropertyDescriptor
            // value-changed handler is the standard WPF way to observe it.
            var dpd = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(DataGrid));

            if (dpd != null)
            {
                dpd.AddValueChanged(ProcessingWorkListDataGrid, ColumnPropertyChanged);
            }

            #region sign preview initialization

            // Both side panels default to visible when nothing is saved; the widths read here go
            // into Tag and are applied by the Switch methods when the panel is shown.
            SignPreviewPanel.Visibility = WorkareaConfigManager.ReadPrivateInt(SignPreviewPanel.Name, "Visibility", 1) ==
                                          1
                ? Visibility.Visible
                : Visibility.Collapsed;
            SignPreviewPanel.Tag =
                (double) WorkareaConfigManager.ReadPrivateInt(SignPreviewPanel.Name, "Width", 300);
            SignPanelButton.IsChecked = SignPreviewPanel.Visibility == Visibility.Visible;
            // isInit is true so the hidden case keeps the loaded width in Tag instead of
            // overwriting it with the unmeasured ActualWidth.
            SwitchSignPreview(SignPreviewPanel.Visibility == Visibility.Visible, true);

            #endregion

            #region worklist preview initialization

            WorklistNavigator.Visibility = WorkareaConfigManager.ReadPrivateInt(WorklistNavigator.Name, "Visibility", 1) ==
                                           1
                ? Visibility.Visible
                : Visibility.Collapsed;
            WorklistNavigator.Tag =
                (double) WorkareaConfigManager.ReadPrivateInt(WorklistNavigator.Name, "Width", 150);
            ListsPanelButton.IsChecked = WorklistNavigator.Visibility == Visibility.Visible;
            SwitchListPreview(WorklistNavigator.Visibility == Visibility.Visible, true);

            #endregion

        }
        
        /// <summary>
        /// Opens the column filter menu for the header holding the clicked button. The visual tree
        /// is walked upward from the button until a DataGridColumnHeader is found. The choices are
        /// the distinct values of that column's property over the grid's full ListSource, formatted
        /// as "dd-MMM-yyyy" for DateTime properties and sorted as strings; empty values get a
        /// placeholder name. Values already stored in the column's HeaderStringFormat start
        /// checked. Marking the event handled keeps the click from also sorting the column.
        /// </summary>
        private void ColumnFilterClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            DependencyObject uiObject = sender as FrameworkElement;
            do
            {
                uiObject = VisualTreeHelper.GetParent(uiObject);
                if (uiObject is DataGridColumnHeader header)
                {
                    var dataGrid = InternalUtils.FindParent<DataGrid>(header);
                    var property = typeof(RadiologyItemModel).GetProperty(header.Column.SortMemberPath);
                    var isDate = property.PropertyType == typeof(DateTime);
                    var selected = (string.IsNullOrEmpty(header.Column.HeaderStringFormat) ? (string[]) null : header.Column.HeaderStringFormat.Split('\n'));
                    FilterMenu.Show((Button)sender, header.Column, dataGrid, ((dataGrid.DataContext as RadiologyBaseList).ListSource.Select(t => property.GetValue(t))
                        .Select(t => isDate ? ((DateTime) t).ToString("dd-MMM-yyyy") : t.ToString()).Distinct().OrderBy(t => t)
                        .Select(t =>
                        {
                            var item = new SelectedItem(0, string.IsNullOrEmpty(t) ? "<empty>\x01" : t);
                            item.IsSelected = selected != null && selected.Contains(item.Name);
                            return item;
                        })).ToArray());
                    break;
                }
            } while (uiObject != null);
        }

        /// <summary>
        /// Header clicks cycle the clicked column through ascending, descending and unsorted, and
        /// clear the sort on every other column of the grid, so at most one column is sorted. The
        /// new state is then applied to the list through WorkareaConfigManager.SortFilterGrid.
        /// </summary>
        private void ColumnHeaderClick(object sender, RoutedEventArgs e)
        {
            if (sender is DataGridColumnHeader header)
            {
                var dataGrid = InternalUtils.FindParent<DataGrid>((sender as DataGridColumnHeader));
                if (dataGrid != null)
                {
                    foreach (var column in dataGrid.Columns)
                    {
                        if (header.Column != column)
                        {
                            column.SortDirection = null;
                        }
                    }
                }

                switch (header.Column.SortDirection)
                {
                    case ListSortDirection.Ascending:
                        header.Column.SortDirection = ListSortDirection.Descending;
                        break;
                    case ListSortDirection.Descending:
                        header.Column.SortDirection = null;
                        break;
                    default:
                        header.Column.SortDirection = ListSortDirection.Ascending;
                        break;
                }
                WorkareaConfigManager.SortFilterGrid(dataGrid);
            }
        }

        /// <summary>
        /// Sets a new peer status on all selected peer rows. The menu item's SelectedItem Id is
        /// cast to PeerStatus; GetStatusChange decides whether the current peer filter allows that
        /// change, and if it does not, an alert names the filter and the refused status. Several
        /// rows can share a procedure, so procedure ids are made distinct before SetPeerStatuses.
        /// </summary>
        private void PeerStatusMultiClick(object sender, RoutedEventArgs e)
        {
            var newStatus = (PeerStatus)((int) (((MenuItem) sender).DataContext as SelectedItem).Id);
            if (AppManager.Instance.MainViewerModel.PeerList.GetStatusChange(newStatus))
            {
                var procIds = AppManager.Instance.MainViewerModel.PeerList.List.Where(t => (t as RadiologyPeerItemModel).IsSelected).Select(t => (t as RadiologyPeerItemModel).Procedure.Id).Distinct();
                AppManager.Instance.MainViewerModel.PeerList.SetPeerStatuses(newStatus, procIds);
            }
            else
            {
                MessageDialogs.Show(
                    (Window) AppManager.Instance.LastActiveWorkspace,
                    $@"Status of items from {AppManager.Instance.MainViewerModel.PeerList.PeerFilter.GetDescription()} cannot be changed to {newStatus.GetDescription()}.",
                    "Alert", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Changes the reviewer of the selected peer rows only under the Teaching, Completed and
        /// CompletedNP filters; any other filter shows an alert. A menu item bound to a Staff
        /// assigns that person's id, any other item passes null.
        /// </summary>
        private void PeerReviewerMultiClick(object sender, RoutedEventArgs e)
        {
            if (AppManager.Instance.MainViewerModel.PeerList.PeerFilter == DraneRia.DataAccess.PeerFilterType.Teaching || AppManager.Instance.MainViewerModel.PeerList.PeerFilter == DraneRia.DataAccess.PeerFilterType.Completed || AppManager.Instance.MainViewerModel.PeerList.PeerFilter == DraneRia.DataAccess.PeerFilterType.CompletedNP)
            {
                var procIds = AppManager.Instance.MainViewerModel.PeerList.List.Where(t => (t as RadiologyPeerItemModel).IsSelected).Select(t => (t as RadiologyPeerItemModel).Procedure.Id).Distinct();
                var item = sender as MenuItem;
                AppManager.Instance.MainViewerModel.PeerList.SetPeerReviewer((item.DataContext is Staff) ? (item.DataContext as Staff).Id : (int?)null, procIds);
            }
            else
            {
                MessageDialogs.Show((Window) AppManager.Instance.LastActiveWorkspace, "Reviewer cannot be changed after peer review has been performed.",
                    "Alert", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Loads a tab's data the first time it is shown, driven by each list's NeedDefault flag.
        /// Called with null arguments from Open; for real events it marks them handled and ignores
        /// SelectionChanged events bubbling from nested grids and those that repeat the last tab.
        /// Selecting the worklist tab clears its NewStatCases flag. An already loaded but empty
        /// peer or search list opens its filter popup so the user can enter criteria.
        /// </summary>
        private void TabControlSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e != null)
            {
                e.Handled = true;
                if (!(e.Source is TabControl) || _lastTabIndex == MainTabControl.SelectedIndex) return;
            }
            _lastTabIndex = MainTabControl.SelectedIndex;
            AppManager.LogInfo("Worklist Window go to tab " + _lastTabIndex);
            if (WorkTab.IsSelected)
            {
                AppManager.Instance.MainViewerModel.WorkList.NewStatCases = false;
            }
            else if (PeerTab.IsSelected)
            {
                if (AppManager.Instance.MainViewerModel.PeerList.NeedDefault)
                {
                    SetPeerWorkList(true);
                    // NeedDefault is cleared right after the search is started, so a second visit
                    // to the tab keeps the loaded list.
                    AppManager.Instance.MainViewerModel.PeerList.NeedDefault = false;
                }
                else if (!AppManager.Instance.MainViewerModel.PeerList.List.Any())
                {
                    UpdatePopups(true);
                }
            }
            else if (SearchTab.IsSelected)
            {
                if (AppManager.Instance.MainViewerModel.SearchList.NeedDefault)
                {
                    SetSearchWorkList(true);
                    AppManager.Instance.MainViewerModel.SearchList.NeedDefault = false;
                }
                else if (!AppManager.Instance.MainViewerModel.SearchList.List.Any())
                {
                    SearchFilterMenu.IsOpen = true;
                }
            }
            else if (SignTab.IsSelected)
            {
                if (AppManager.Instance.MainViewerModel.ToSignList.NeedDefault)
                {
                    SetSignWorkList(true, SignWorkListDataGrid.SelectedIndex);
                    AppManager.Instance.MainViewerModel.ToSignList.NeedDefault = false;
                }
            }
            else if (RadHistoryTab.IsSelected)
            {
                if (AppManager.Instance.MainViewerModel.ArchiveList.NeedDefault)
                {
                    SetRadHistoryList(true);
                    AppManager.Instance.MainViewerModel.ArchiveList.NeedDefault = false;
                }
            }
        }

        /// <summary>
        /// Shows or hides the sub-list navigator in column 0 of its parent grid, wrapped in
        /// BeginInit and EndInit. Showing restores the width kept in Tag (150 if none) with a
        /// minimum of 150. Hiding switches the current list to the MyWorklist group, since the
        /// navigator is the only way to choose another, and remembers the width in Tag except
        /// during initialization, when ActualWidth is not yet measured.
        /// </summary>
        private void SwitchListPreview(bool isVisible, bool isInit = false)
        {
            var grid = WorklistNavigator.Parent as Grid;
            grid.BeginInit();
            if (isVisible)
            {
                WorklistNavigator.Visibility = Visibility.Visible;
                WorklistSplitter.Visibility = Visibility.Visible;
                grid.ColumnDefinitions[0].Width =
                    new GridLength(WorklistNavigator.Tag == null ? 150.0 : (double) WorklistNavigator.Tag);
                grid.ColumnDefinitions[0].MinWidth = 150;
            }
            else
            {
                AppManager.Instance.MainViewerModel.WorkList.CurrentList =
                    AppManager.Instance.MainViewerModel.WorkList.ListGroups.FirstOrDefault(t =>
                        t.Kind == SubListKind.MyWorklist);
                if (!isInit)
                {
                    WorklistNavigator.Tag = WorklistNavigator.ActualWidth;
                }

                WorklistNavigator.Visibility = Visibility.Collapsed;
                WorklistSplitter.Visibility = Visibility.Collapsed;
                grid.ColumnDefinitions[0].Width = GridLength.Auto;
                grid.ColumnDefinitions[0].MinWidth = 0;
            }

            grid.EndInit();
        }

        private void SwitchListClick(object sender, RoutedEventArgs e)
        {
            SwitchListPreview((sender as ToggleButton).IsChecked == true);
        }

        /// <summary>
        /// Shows or hides the sign preview in column 2 of the sign grid's parent, restoring the
        /// width kept in Tag (500 if none) with a minimum of 200. Hiding remembers the current
        /// width in Tag except during initialization.
        /// </summary>
        private void SwitchSignPreview(bool isVisible, bool isInit = false)
        {
            var grid = SignWorkListDataGrid.Parent as Grid;
            grid.BeginInit();
            if (isVisible)
            {
                SignPreviewPanel.Visibility = Visibility.Visible;
                SignPreviewSplitter.Visibility = Visibility.Visible;
                grid.ColumnDefinitions[2].Width =
                    new GridLength(SignPreviewPanel.Tag == null ? 500 : (double) SignPreviewPanel.Tag);
                grid.ColumnDefinitions[2].MinWidth = 200;
            }
            else
            {
                if (!isInit)
                {
                    SignPreviewPanel.Tag = SignPreviewPanel.ActualWidth;
                }

                SignPreviewPanel.Visibility = Visibility.Collapsed;
                SignPreviewSplitter.Visibility = Visibility.Collapsed;
                grid.ColumnDefinitions[2].Width = GridLength.Auto;
                grid.ColumnDefinitions[2].MinWidth = 0;
            }

            grid.EndInit();
        }

        private void SwitchSignClick(object sender, RoutedEventArgs e)
        {
            SwitchSignPreview((sender as ToggleButton).IsChecked == true);
        }

        /// <summary>
        /// Completion callback of a single report signing, with the TypedReportModel passed as
        /// exData. A result updates the report from its first FileSpec; when the parent to-sign row
        /// has no signable report left it is removed and the same selection index is kept, moved
        /// back by one if it now falls past the end. A null result marks the report "Failed".
        /// Either way, if that encounter is the current one it is cleared.
        /// </summary>
        public void FinishSigning(IEnumerable<FileSpec> result, object exData)
        {
            if (exData is TypedReportModel report)
            {
                report.IsSigning = false;
                if (result != null)
                {
                    var fileSpec = result.FirstOrDefault();
                    if (fileSpec != null)
                    {
                        report.UpdateStatus(fileSpec.DocumentStatus, fileSpec.StatusTime, fileSpec.Radiologist);
                        if (AppManager.Instance.MainViewerModel.ToSignList.ListSource.FirstOrDefault(e =>
                                (e as RadiologyItemModel).Data.Encounter.Id == report.Data.EncounterId) is
                            RadiologyToSignItemModel parent)
                        {
                            if (!parent.TypedReports.Any(r => r.IsEnableSign))
                            {
                                var i = SignWorkListDataGrid.SelectedIndex;
                                AppManager.Instance.MainViewerModel.ToSignList.RemoveItem(parent.Data.Encounter.Id);
                                SignWorkListDataGrid.SelectedIndex = (i >= AppManager.Instance.MainViewerModel.ToSignList.ListSource.Count
                                    ? i - 1
                                    : i);
                            }
                        }
                    }
                }
                else
                {
                    report.Description = "Failed";
                }

                if (AppManager.Instance.MainViewerModel.Current != null &&
                    AppManager.Instance.MainViewerModel.Current.EncounterId == report.Data.EncounterId)
                {
                    AppManager.Instance.SetCurrentEncounter(null);
                }
            }
        }

        /// <summary>
        /// Completion callback of a group signing; exData is not read here.
        /// </summary>
        public void FinishGroupSigning(IEnumerable<FileSpec> result, object exData)
        {
            // IsSigning is reset whether or not a result arrives; only a result reloads the list.
            AppManager.Instance.MainViewerModel.ToSignList.IsSigning = false;
            if (result != null)
            {
                // The current encounter is cleared only if it appears in the to-sign list that is
                // about to be reloaded.
                if (AppManager.Instance.MainViewerModel.Current != null &&
                    AppManager.Instance.MainViewerModel.ToSignList.List.FirstOrDefault(e =>
                        (e as RadiologyItemModel).Data.Encounter.Id == AppManager.Instance.MainViewerModel.Current.EncounterId) !=
                    null)
                {
                    AppManager.Instance.SetCurrentEncounter(null);
                }

                // The selection index is captured before Clear so the reload in SetSignWorkList
                // can restore a nearby row.
                var i = SignWorkListDataGrid.SelectedIndex;
                AppManager.Instance.MainViewerModel.ToSignList.Clear();
                SetSignWorkList(true, i);
            }
        }

        /// <summary>
        /// Signs one report from the preview panel; IsSigning stays set until FinishSigning clears
        /// it.
        /// </summary>
        private void ReportSignClick(object sender, RoutedEventArgs e)
        {
            var report = (sender as FrameworkElement).DataContext as TypedReportModel;
            report.IsSigning = true;
            StudyProviderAsync.SetDocumentStatus(new[] { (int)report.Data.Id }, DocumentStatus.Signed, report,
                FinishSigning);
        }

        /// <summary>
        /// Signs every signable report of the selected to-sign rows. When the menu item's Tag is
        /// "Typed", only typed reports are included. With nothing to sign the IsSigning flag is
        /// reset at once, since no completion callback would run.
        /// </summary>
        private void ReportGroupSignClick(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.MainViewerModel.ToSignList.IsSigning = true;
            var documents = AppManager.Instance.MainViewerModel.ToSignList.List
                .Where(t => (t as RadiologyToSignItemModel).IsSelected).SelectMany(t =>
                    (t as RadiologyToSignItemModel).TypedReports.Where(r => r.IsEnableSign && (((string)(sender as MenuItem).Tag) != "Typed" || r.Data.IsTyped)).Select(r => (int)r.Data.Id)).ToArray();
            if (documents.Count() > 0)
            {
                StudyProviderAsync.SetDocumentStatus(documents, DocumentStatus.Signed, documents,
                    FinishGroupSigning);
            }
            else
            {
                AppManager.Instance.MainViewerModel.ToSignList.IsSigning = false;
            }
        }

        /// <summary>
        /// In the sign grid the mouse wheel moves the selection one row down on a negative delta
        /// and one row up otherwise, stopping at the first and last rows. The event is not marked
        /// handled.
        /// </summary>
        private void SignWorkListDataGrid_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var grid = sender as DataGrid;
            if (e.Delta < 0)
            {
                if (grid.SelectedIndex + 1 < grid.Items.Count)
                {
                    grid.SelectedIndex = grid.SelectedIndex + 1;
                }
            }
            else
            {
                if (grid.SelectedIndex > 0)
                {
                    grid.SelectedIndex = grid.SelectedIndex - 1;
                }
            }
        }

        /// <summary>
        /// Enter typed anywhere in the hosting window runs the search of the search or peer tab,
        /// whichever is selected; focus moves to that tab before the search runs. Other keys and
        /// tabs are left unhandled.
        /// </summary>
        public void ParentKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (SearchTab.IsSelected)
                {
                    SearchTab.Focus();
                    SearchClick(null,null);
                    e.Handled = true;
                }
                else if (PeerTab.IsSelected)
                {
                    PeerTab.Focus();
                    SearchPeerClick(null, null);
                    e.Handled = true;
                }
            }
        }
        
        private void ClickToMyWorklist(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.MainViewerModel.WorkList.ToMyWorklist();
        }

        private void ClickToParked(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.MainViewerModel.WorkList.ToParked();
        }

        private void ClickToShared(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.MainViewerModel.WorkList.ToShared();
        }

        private void WorklistDownloadClick(object sender, RoutedEventArgs e)
        {
            // Download buttons carry an AutoFetchType value in Tag.
            AppManager.Instance.MainViewerModel.WorkList.ToDownload((DraneRia.DataAccess.AutoFetchType)(sender as FrameworkElement).Tag);
        }

        private void PeerDownloadClick(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.MainViewerModel.PeerList.ToDownload((DraneRia.DataAccess.AutoFetchType)(sender as FrameworkElement).Tag);
        }
        
        private void PeerFilterChecked(object sender, RoutedEventArgs e)
        {
            SetPeerWorkList(true);
        }

        /// <summary>
        /// Assigns reading of the worklist items to either a staff member or a reading team; the
        /// last argument is true for a team. Items holding any other data are ignored.
        /// </summary>
        private void AssignItemClick(object sender, RoutedEventArgs routedEventArgs)
        {
            ActionListItem item = (sender as FrameworkElement).DataContext as ActionListItem;
            if (item.Data is Staff)
            {
                AppManager.Instance.MainViewerModel.WorkList.AssignReading((item.Data as Staff).FullName, (item.Data as Staff).Id, false);
            }
            else if (item.Data is DraneRia.DataAccess.ReadingTeam)
            {
                AppManager.Instance.MainViewerModel.WorkList.AssignReading((item.Data as DraneRia.DataAccess.ReadingTeam).Title, (item.Data as DraneRia.DataAccess.ReadingTeam).Id, true);
            }
        }

        private void InitContextMenu(object sender, EventArgs e)
        {
            AppManager.Instance.InitContextMenu(sender as ToggleButton);
        }

        private void InitPeerFilter(object sender, EventArgs e)
        {
            // The filter popups are positioned against their filter buttons once those buttons are
            // initialized.
            PeerFilterMenu.PlacementTarget = PeerFilter;
        }

        private void InitSearchFilter(object sender, EventArgs e)
        {
            SearchFilterMenu.PlacementTarget = SearchFilter;
        }

        /// <summary>
        /// Fills the From and To date pickers of the filter group box from a period menu item. Tag
        /// is a letter followed by a number: "D7" sets From to seven days before now and To to now,
        /// "M3" works the same with months, and 'Y' sets both pickers to one day before now. A Tag
        /// whose remainder is not a number does nothing. The pickers are found by the names
        /// FromDate and ToDate in the GroupBox that holds the menu's placement target.
        /// </summary>
        private void PeriodClick(object sender, RoutedEventArgs routedEventArgs)
        {
            FrameworkElement item = sender as FrameworkElement;
            string text = (string) item.Tag;
            if (!int.TryParse(text.Substring(1), out int num)) return;
            var menu = InternalUtils.FindParent<ContextMenu>(item);
            if (menu == null || menu.PlacementTarget == null) return;
            // ReSharper disable once PossibleNullReferenceException
            var panel = InternalUtils.FindParent<GroupBox>(menu.PlacementTarget);
            var fromDate = (DatePicker) LogicalTreeHelper.FindLogicalNode(panel, "FromDate");
            var toDate = (DatePicker) LogicalTreeHelper.FindLogicalNode(panel, "ToDate");
            var date = DateTime.Now;
            switch(text[0])
            {
                case 'D':
                    fromDate.SelectedDate = date.AddDays(-num);
                    toDate.SelectedDate = date;
                    break;
                case 'M':
                {
                    fromDate.SelectedDate = date.AddMonths(-num);
                    toDate.SelectedDate = date;
                    break;
                }
                case 'Y':
                    fromDate.SelectedDate = toDate.SelectedDate = date.AddDays(-1.0);
                    break;
            }
        }

        /// <summary>
        /// Руками обновляем  popup кнопок, потому, что при переключении вкладок через плагин
        /// свойство IsOpen* не срабатывает
        /// </summary>
        private void UpdatePopup(Popup popup, bool show)
        {
            // A popup whose state differs is simply opened or closed.
            if (popup.IsOpen != show)
            {
                popup.IsOpen = show;
                return;
            }

            // A popup already open is moved to match its target's current position through Popup's
            // non-public Reposition method; if that method is not found, nothing happens.
            if (popup.IsOpen)
            {
                if (_popupReposition == null)
                {
                    _popupReposition = typeof(Popup).GetMethod("Reposition", BindingFlags.NonPublic | BindingFlags.Instance);
                }

                _popupReposition?.Invoke(popup, null);
            }
        }

        /// <summary>
        /// Clicks inside either filter popup keep it as it is; any other click in the control
        /// closes the filter popup of the current tab. The logical parent chain is walked from the
        /// click source to decide which case applies.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            var item = e.Source as FrameworkElement;
            while (item.Parent != null)
            {
                item = item.Parent as FrameworkElement;
                if (item == SearchFilterMenu || item == PeerFilterMenu)
                    return;
            }
            UpdatePopups(false);
        }


        /// <summary>
        /// Обновление вида popup панели фильтрации
        /// </summary>
        public void UpdatePopups(bool? show)
        {
            // A null show keeps the popup's current state, which for an open popup only
            // repositions it. Only the popup of the selected search or peer tab is touched.
            if (SearchTab.IsSelected)
            {
                UpdatePopup(SearchFilterMenu, show.HasValue ? show.Value : SearchFilterMenu.IsOpen);
            }
            else if (PeerTab.IsSelected)
            {
                UpdatePopup(PeerFilterMenu, show.HasValue ? show.Value : PeerFilterMenu.IsOpen);
            }
        }

        /// <summary>
        /// Открываем / закрываем выпадающие окно панели фильтрации
        /// </summary>
        private void SearchChecked(object sender, RoutedEventArgs e)
        {
            // Each filter toggle button holds its popup in Tag, and an unset IsChecked counts as
            // closed.
            var filterMenu = (sender as ToggleButton).Tag as Popup;
            filterMenu.IsOpen = (sender as ToggleButton).IsChecked.GetValueOrDefault();
        }

        #endregion
    }
}
