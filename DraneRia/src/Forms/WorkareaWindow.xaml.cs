/*
 * Hosts one workspace window that shows a grid of image tiles on the screen whose index it was
 * given, and routes most menu, button and key actions to the shared AppManager singleton and its
 * view models. The constructor binds the menus and panels to AppManager's view models, Initialize
 * then builds the TileScreen for the workspace index, and OnSourceInitialized restores the saved
 * window placement and panel layout. Dialogs are bracketed by SetToolWindows(false) and
 * SetToolWindows(true), and most settings dialogs save their tool's state after closing. Closing
 * saves placement under "MainWindow" plus the index, and the first workspace to close shuts down
 * the whole application through the shared IsShutdowning flag.
 */
using Microsoft.Win32;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Shapes;
using DraneRia.DataAccess;
using DraneRia.PluginInterface;
using DraneRia.Images;
using DraneRia.Layout;
using FinishState = DraneRia.Layout.FinishState;
using DraneRia.ViewModels;

namespace DraneRia.Forms
{
	/// <summary>
	/// Interaction logic for WorkareaWindow.xaml
	/// </summary>
	public partial class WorkareaWindow : Zalvovel.Theme.Controls.ZalvovelWindow
	{
		/// <summary>
		/// Position, relative to the window's root, where a series item was pressed;
		/// SeriesMouseMove measures the drag distance from it.
		/// </summary>
		private Point _startDragPoint;

		public TileScreen TileScreen { get; private set; }

		/// <summary>
		/// index is 0 based
		/// </summary>
		/// <param name="index"></param>
		public void Initialize(int index)
		{
			// The index is 0-based, so workspace 0 is titled "Screen 1".
			Title = "Zalvovel PACS: Screen " + (index + 1).ToString();
			WorkSpaceIndex = index;

			// Grid row 3, column 0 of Worksheet is where the tiles go; TileScreen is null until
			// this runs, so SetDimension and LoadLayout must not be called before Initialize.
			TileScreen = new TileScreen(WorkareaConfigManager.GetWorkspaceDimension(index), this);
			Grid.SetColumn(TileScreen, 0);
			Grid.SetRow(TileScreen, 3);
			Worksheet.Children.Add(TileScreen);
			FindResource("PathBaseStyle");
			// Each help item keeps its target in Tag, and HelpClick starts that string; the
			// support item has no Tag, so clicking it does nothing.
			var menuItem = new MenuItem { Header = "User Manual", Tag = (Application.Current as App).ManualUrl };
			menuItem.Click += HelpClick;
			HelpMenu.Items.Add(menuItem);
			menuItem = new MenuItem { Header = "Technical support: " + (Application.Current as App).SupportPhone };
			menuItem.Click += HelpClick;
			HelpMenu.Items.Add(menuItem);
			menuItem = new MenuItem { Header = "Change Version", Tag = (Application.Current as App).UpdateUrl };
			menuItem.Click += HelpClick;
			HelpMenu.Items.Add(menuItem);
		}

		public void SetDimension(int cols, int rows)
		{
			// A zero or negative count in either direction leaves the current grid as it is.
			if (cols <= 0 || rows <= 0)
				return;
			TileScreen.InitGrid(cols, rows);
		}

		public int WorkSpaceIndex { get; private set; }

		/// <summary>
		/// drag function from series table to gridtile
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void SeriesMouseDown(object sender, MouseButtonEventArgs e)
		{
			var uielement = e.Source as FrameworkElement;
			if (uielement != null)
			{
				// Capturing the mouse keeps move and up events coming to the pressed item even
				// after the pointer leaves it.
				uielement.CaptureMouse();
				_startDragPoint = e.GetPosition(null);
			}
		}

		private void SeriesMouseUp(object sender, MouseButtonEventArgs e)
		{
			var item = e.Source as FrameworkElement;
			if (item != null && item.IsMouseCaptured)
			{
				item.ReleaseMouseCapture();
			}
			// Marked handled even when nothing was captured, so the up event goes no further.
			e.Handled = true;
		}

		private void SeriesMouseMove(object sender, MouseEventArgs e)
		{
			var item = e.Source as FrameworkElement;
			if (item != null && e.LeftButton == MouseButtonState.Pressed)
			{
				var currentpoint = e.GetPosition(null);
				// A drag starts only once the pointer passes the system drag threshold on either
				// axis. For example, with a threshold of 4, a move of 3 across and 2 down starts
				// no drag, but 5 across does.
				if ((Math.Abs(_startDragPoint.X - currentpoint.X) > SystemParameters.MinimumHorizontalDragDistance) ||
					(Math.Abs(_startDragPoint.Y - currentpoint.Y) > SystemParameters.MinimumVerticalDragDistance))
				{
					// The item's DataContext, usually the series model, is the drag payload, so a
					// drop target receives the data object rather than the visual element.
					DragDrop.DoDragDrop(e.Source as DependencyObject, item.DataContext, DragDropEffects.Move);
				}
			}
		}

		public WorkareaWindow()
		{
			InitializeComponent();
			DataContext = AppManager.Instance.MainViewerModel;//for main title
			ToolsBar.DataContext = AppManager.Instance.ToolManager;
			TeachingCombo.ItemsSource = AppManager.Instance.MainViewerModel.TeachingCollectionList;
			//whole view is under one window, so put plugin buttons and protocol items here
			ProtocolContextMenu.DataContext = AppManager.Instance.ToolbarViewModel;
			PresetsContextMenu.DataContext = AppManager.Instance.ToolbarViewModel;
			SettingsContextMenu.DataContext = AppManager.Instance.ToolbarViewModel;

			AudioRecorderPanel.DataContext = AppManager.Instance.AudioViewModel;
			ProtocolNavigator.DataContext = AppManager.Instance.ToolManager.HangingProtocolTool;
		}

		protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
		{
			// While the worklist is shown, keys go to the worklist window first and then still
			// reach the shortcuts below. Otherwise a focused TextBox ends handling here, so typing
			// is not taken as a shortcut.
			if (WorklistContainer.Visibility == System.Windows.Visibility.Visible)
				AppManager.Instance.WorklistWindow.ParentKeyDown(e);
			else if (FocusManager.GetFocusedElement(this) is System.Windows.Controls.TextBox)
				return;

			// The mask check needs both Ctrl and Shift held; other modifiers such as Alt do not
			// block it.
			if (e.Key == Key.O && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control | ModifierKeys.Shift))
			{//debugging shortcut key, load local dicom files to series.
				var pOpenFileDialog = new Microsoft.Win32.OpenFileDialog();
				pOpenFileDialog.Multiselect = true;
				// Tool windows are switched off for the file dialog and switched back on below
				// even if the dialog is cancelled or loading fails.
				AppManager.Instance.SetToolWindows(false);
				if (pOpenFileDialog.ShowDialog() == true)
				{
					try
					{
						// All chosen files go into one local series, which is loaded into the
						// selected tile at the end.
						ImageSeriesModel series = new ImageSeriesModel(ImageSeriesType.LOCAL_DICOM, null, null, null, false, null, false, null);
						foreach (string s in pOpenFileDialog.FileNames)
						{
							string ext = System.IO.Path.GetExtension(s);

							ViewerDicomFile dcm = ViewerDicomFile.Open(s);
							if (dcm != null)
							{
								// The index restarts at 0 for each DICOM file, so every file's
								// frames are added from index 0 upward.
								int idx = 0;
								dcm.CreateSources(item =>
								{
									series.AddImage(idx, new ImageElement(0, false, DateTime.Now, DraneRia.DataAccess.FileType.IMG, item));
									idx++;
								});
							}
							
							// The else below belongs to the inner test. A file that opened as
							// DICOM adds nothing here; a non-DICOM .pdf (in any letter case) adds
							// one image per page; any other non-DICOM file becomes a single image
							// at index 0.
							if (dcm == null) if (ext != null && ".pdf".Equals(ext.ToLower()))
							{
								PDFData p = new PDFData(s);
								int count = p.GetPageCount();
								if (count > 0)
								{
									for (int i = 0; i < count; i++ )
									{		
										series.AddImage(i, new ImageElement(0, false, DateTime.Now, DraneRia.DataAccess.FileType.IMG, new ViewerPdfSource(p, i, s)));
									}
									// With at least one page, the pages are handed to
									// ViewerPdfSource objects and Free is called; a PDF with no
									// pages is disposed instead.
									p.Free();
								}
								else p.Dispose();
							}
							else
							{
								series.AddImage(0, new ImageElement(0, false, DateTime.Now, DraneRia.DataAccess.FileType.IMG, new ViewerImageSource(s)));
							}
						}
						series.UpdateTitle();
						// Uses the currently selected tile. Any exception from opening, adding or
						// loading is logged by the catch and the rest of the method still runs.
						AppManager.Instance.SelectedItem.TileControl.LoadSeries(series, 0, true);
						AppManager.Instance.InitSelectedItem(AppManager.Instance.SelectedItem, false);
					}
					catch (Exception ex)
					{
						AppManager.LogError("Series list generating error", ex);
					}
				}
				AppManager.Instance.SetToolWindows(true);
				// Returning here keeps the toolbar from also handling Ctrl+Shift+O.
				return;
			}

			// Every key that gets this far is offered to the toolbar, and e.Handled reflects
			// whether a toolbar shortcut took it.
			e.Handled = AppManager.Instance.ToolbarViewModel.ToolBarShortCut(e.Key, Keyboard.Modifiers);	//to try toolbar shotcut keys first
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			// Visible and Collapsed both count as showing the worklist. In that case the worklist
			// window is closed, and this window closes too only during shutdown; otherwise the
			// close is cancelled. Without the worklist, the close is cancelled only when not
			// already shutting down and AppManager refuses to exit.
			if (WorklistContainer.Visibility != Visibility.Hidden)
			{
				AppManager.Instance.WorklistWindow.Close();
				if (AppManager.Instance.IsShutdowning)
					SavePlacement();
				else e.Cancel = true;
			}
			else
				if (!AppManager.Instance.IsShutdowning && !AppManager.Instance.CanExit())
					e.Cancel = true;
				else
					SavePlacement();
		}

		protected override void OnClosed(EventArgs e)
		{
			// Every item of every tile is disposed before the shutdown check, so tiles release
			// their resources whichever window closes first.
			foreach (TileControl tile in TileScreen.Items)
				foreach(TileItem i in tile.Items)
					i.Dispose();

			// Only the first workspace to close gets here with the flag false. Setting it first
			// makes the other windows, closed by Shutdown, skip both the exit message and a second
			// Shutdown.
			if (!AppManager.Instance.IsShutdowning)
			{
				AppManager.Instance.IsShutdowning = true;
				DraneRia.PluginInterface.PluginInstance.Action(DraneRia.PluginInterface.PluginAction.EXIT_MESSAGE);
				Application.Current.Shutdown();	//close all other windows. shut down in worklist view won't reach this.
			}
		}

		private void ButtonSkip_Click(object sender, RoutedEventArgs e)
		{
			AppManager.LogInfo("Start ButtonSkip_Click");
			AppManager.Instance.SelectNextEncounter();
			AppManager.LogInfo("End ButtonSkip_Click");
		}

		private void ButtonFinish_Click(object sender, RoutedEventArgs e)
		{
			AppManager.LogInfo("Start ButtonFinish_Click");
			AppManager.Instance.FinishCurrentEncounter(FinishState.Signed, true);
			AppManager.LogInfo("End ButtonFinish_Click");
		}

		private void ButtonFinalize_Click(object sender, RoutedEventArgs e)
		{
			AppManager.LogInfo("Start ButtonFinalize_Click");
			// With no current encounter nothing is finalized, so no end entry is logged.
			if (AppManager.Instance.MainViewerModel.Current == null) {
				AppManager.LogInfo("ButtonFinalize_Click - no encounter");
				return;
			}

			AppManager.Instance.FinishCurrentEncounter(FinishState.Finalized, true);
			AppManager.LogInfo("End ButtonFinalize_Click");
		}

		private void ButtonReject_Click(object sender, RoutedEventArgs e)
		{
			AppManager.Instance.ShowQAReview(this);
		}

		/// <summary>
		/// New* worksheet document
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ButtonWorksheet_Click(object sender, RoutedEventArgs e)
		{
			AppManager.LogInfo("Start ButtonWorksheet_Click");
			AppManager.Instance.ShowDocumentWindow(0, DocumentOpenKind.New, true);
			AppManager.LogInfo("End ButtonWorksheet_Click");
		}

		private void ButtonFollowUp_Click(object sender, RoutedEventArgs e)
		{
			AppManager.Instance.ShowFollowUpWindow();
		}

		/// <summary>
		/// create peer review request with currently selected encounter 
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ButtonPeer_Click(object sender, RoutedEventArgs e)
		{
			AppManager.Instance.ShowPeerWindow();
		}

		/// <summary>
		/// True only when the worklist container is visible and actually holds content.
		/// </summary>
		public bool HasWorklist { get { return WorklistContainer.Visibility == Visibility.Visible && WorklistContainer.Children.Count > 0; } }

		private void WorkListButton_Click(object sender, RoutedEventArgs e)
		{
			AppManager.Instance.ShowWorkList(this);
		}

		private void ToolBarButton_Click(object sender, RoutedEventArgs e)
		{
			// The clicked element's DataContext is expected to be a ClickTool; anything else
			// reaches the view model as null.
			AppManager.Instance.ToolbarViewModel.ToolBarToolClick((sender as FrameworkElement).DataContext as ClickTool);
		}

		#region WL context menu
		/// <summary>
		/// Lists the window/level values the selected image carries (WLPresetClick applies one).
		/// </summary>
		private void WLMenuOpened(object sender, RoutedEventArgs e)
		{
			// The list is null when there is no selected tile or image, or the image has no
			// window/level values; the cast expects a DICOM source whenever HasWindowLevel is
			// true.
			var image = AppManager.Instance.SelectedItem != null ? AppManager.Instance.SelectedItem.Image : null;
			WLContextMenu.ItemsSource = image != null && image.HasWindowLevel() ? ((ViewerDicomSource)image.ImageSource).Info.WindowLevelList : null;
		}

		private void WLPresetClick(object sender, RoutedEventArgs e)
		{
			// The menu is closed before the preset is applied.
			WLContextMenu.IsOpen = false;
			AppManager.Instance.ToolbarViewModel.SetWindowLevelPreset((sender as FrameworkElement).DataContext as WindowLevelItem);
		}
		#endregion

		#region MPR menu
		private void MPRClick(object sender, RoutedEventArgs e)
		{
			MPRContextMenu.IsOpen = false;
			AppManager.Instance.ToolbarViewModel.ToolBarToolClick((sender as FrameworkElement).DataContext as ClickTool);
		}
		#endregion

		#region Layout menu
		public void SetThumbPanelPosition(ThumbPanelPosition pos, double width = 0)
		{
			// The panel must sit directly in a Grid whose columns 0 and 4 hold the panel and whose
			// columns 1 and 3 hold its splitter.
			Grid layoutContainer = EncounterPanel.Parent as Grid;

			// BeginInit and EndInit group the column changes into one layout update.
			layoutContainer.BeginInit();

			if (pos == ThumbPanelPosition.off) {
				// When hiding, the width is kept in Tag: the width passed in, or the current width
				// when 0 is passed, so a later show can restore it.
				EncounterPanel.Tag = width.Equals(0) ? EncounterPanel.ActualWidth : width;

				EncounterPanel.Visibility = Visibility.Hidden;
				EncounterPanelSplitter.Visibility = Visibility.Hidden;
				layoutContainer.ColumnDefinitions[0].MinWidth = 5;
				layoutContainer.ColumnDefinitions[0].Width = GridLength.Auto;
				layoutContainer.ColumnDefinitions[4].MinWidth = 5;
				layoutContainer.ColumnDefinitions[4].Width = GridLength.Auto;
			} else {
				// Column 0 pairs with splitter column 1, and column 4 with splitter column 3.
				int col = pos == ThumbPanelPosition.left ? 0 : 4; // LeftColumn : RightColumn
				Grid.SetColumn(EncounterPanel, col);
				Grid.SetColumn(EncounterPanelSplitter, col == 0 ? 1 : 3);
				EncounterPanel.Visibility = Visibility.Visible;
				EncounterPanelSplitter.Visibility = Visibility.Visible;

				if (pos == ThumbPanelPosition.left)
					EncounterPanel.Margin = new Thickness(5, EncounterPanel.Margin.Top, 0, EncounterPanel.Margin.Bottom);
				else
					EncounterPanel.Margin = new Thickness(0, EncounterPanel.Margin.Top, 5, EncounterPanel.Margin.Bottom);

				// A width of 0 means keep the current width; if the panel has never been measured,
				// the stored Tag width is used, or 200 when nothing is stored.
				if (width.Equals(0))
					width = EncounterPanel.ActualWidth.Equals(0) ? (EncounterPanel.Tag == null ? 200 : (double)EncounterPanel.Tag) : EncounterPanel.ActualWidth;

				layoutContainer.ColumnDefinitions[col].MinWidth = 200;
				layoutContainer.ColumnDefinitions[col].Width = new GridLength(width);
				// This picks the opposite side, so (0 + 4) % 8 is 4 and (4 + 4) % 8 is 0, and that
				// empty column shrinks to a 5-unit strip.
				layoutContainer.ColumnDefinitions[(col + 4) % 8].MinWidth = 5;
				layoutContainer.ColumnDefinitions[(col + 4) % 8].Width = GridLength.Auto;
			}

			layoutContainer.EndInit();

			// update checkmark state:
			ThumbPanelPosOff.IsChecked = ThumbPanelPosition.off == pos;
			ThumbPanelPosLeft.IsChecked = pos == ThumbPanelPosition.left; 
			ThumbPanelPosRight.IsChecked = ThumbPanelPosition.right == pos;
		}

		private void ThumbPanelPosItem_Click(object sender, RoutedEventArgs e)
		{
			SettingsContextMenu.IsOpen = false;

			// The clicked menu item is matched by identity against the three position items.
			if (sender == ThumbPanelPosOff)
				SetThumbPanelPosition(ThumbPanelPosition.off);
			else if (sender == ThumbPanelPosLeft)
				SetThumbPanelPosition(ThumbPanelPosition.left);
			else if (sender == ThumbPanelPosRight)
				SetThumbPanelPosition(ThumbPanelPosition.right);
		}

		private void WorkareaSettingsItem_Click(object sender, RoutedEventArgs e)
		{
			SettingsContextMenu.IsOpen = false;
		}

		public enum ThumbPanelPosition { left, right, off };

		/// <summary>
		/// used to store every main window size etc in window placement
		/// </summary>
		public void SavePlacement()
		{
			// Each workspace saves under its own key, such as "MainWindow0" for workspace 0.
			WorkareaConfigManager.SaveWindowPlacement(this, "MainWindow" + WorkSpaceIndex);
		}

		protected override void OnSourceInitialized(EventArgs e)
		{
			// LoadPlacement needs the window's presentation source for unit conversion, and that
			// exists only from this point on.
			base.OnSourceInitialized(e);
			LoadPlacement();
		}

		/// <summary>
		/// The saved layout taken again (Load Default, Import): the tiles as TileScreen is made from
		/// it, then placement and panels.
		/// </summary>
		public void LoadLayout()
		{
			// A missing config becomes a 1x1 layout. Each tile takes the dimension at its own
			// position, and tiles beyond the saved list get 1x1; for example, a saved 2x1 layout
			// with one tile entry leaves the second tile at 1x1.
			var config = WorkareaConfigManager.GetWorkspaceDimension(WorkSpaceIndex) ?? new WorkspaceConfig();
			SetDimension(config.Dim != null ? config.Dim.Columns : 1, config.Dim != null ? config.Dim.Rows : 1);
			for (var i = 0; i < TileScreen.Items.Count; i++)
			{
				var dim = config.WorkItemConfigs != null && i < config.WorkItemConfigs.Count ? config.WorkItemConfigs[i].Dim : null;
				TileScreen.Items[i].InitGrid(dim != null ? dim.Columns : 1, dim != null ? dim.Rows : 1);
			}
			LoadPlacement();
		}

		private void LoadPlacement()
		{
			if (!WorkareaConfigManager.LoadWindowPlacement(this, "MainWindow" + WorkSpaceIndex))
			{
				// None saved (a first start): workspace i fills the working area of screen i (AppManager
				// makes one per screen), in device-independent units.
				var area = System.Windows.Forms.Screen.AllScreens[WorkSpaceIndex].WorkingArea;
				// Screen areas are in device pixels; the transform turns them into
				// device-independent units. At 150% scaling, a 1920-pixel-wide area becomes 1280
				// units.
				var bounds = Rect.Transform(new Rect(area.Left, area.Top, area.Width, area.Height), PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice);
				WindowStartupLocation = WindowStartupLocation.Manual;
				Left = bounds.Left;
				Top = bounds.Top;
				Width = bounds.Width;
				Height = bounds.Height;
			}
			// The panels as saved, or on a first start the WorkspaceConfig defaults (thumbnails left,
			// 200 wide): the layout saved on exit reads their position and width back.
			WorkareaConfigManager.GetPanelsVisibility(this);
		}
		#endregion

		#region auto init toggle menus when open
		private void InitContextMenu(object sender, EventArgs e)
		{
			AppManager.Instance.InitContextMenu(sender as ToggleButton);
		}

		private void ToolPresetsClick(object sender, RoutedEventArgs e)
		{
			// Each preset is bound to the selected tile while the dialog is open and unbound
			// afterwards; the presets are saved whether the dialog was accepted or cancelled.
			var dlg = new ToolPresets { DataContext = AppManager.Instance.ToolManager.HangingProtocolTool, Owner = this };
			foreach (var p in AppManager.Instance.ToolManager.HangingProtocolTool.HangingProtocolPresets)
				p.SetTile(AppManager.Instance.SelectedItem);//for sliders
			dlg.ItemsListBox.SelectedIndex = 0;
			AppManager.Instance.SetToolWindows(false);
			dlg.ShowDialog();
			AppManager.Instance.SetToolWindows(true);
			foreach (var p in AppManager.Instance.ToolManager.HangingProtocolTool.HangingProtocolPresets)
				p.SetTile(null);
			AppManager.Instance.ToolManager.HangingProtocolTool.SaveToolPresets();
		}

		private void PresetClick(object sender, RoutedEventArgs e)
		{
			PresetsContextMenu.IsOpen = false;
			// With no selected tile the preset click only closes the menu.
			if (AppManager.Instance.SelectedItem != null)
				((sender as MenuItem).DataContext as HangingProtocolPreset).ApplyPreset(AppManager.Instance.SelectedItem);
		}

		private void ToolProtocolsClick(object sender, RoutedEventArgs e)
		{
			var dlg = new HangingProtocolsDialog { DataContext = AppManager.Instance.ToolbarViewModel, Owner = this };
			// The first protocol is preselected, or none when the list is empty.
			dlg.ItemsListBox.SelectedIndex = AppManager.Instance.ToolManager.HangingProtocolTool.HangingProtocols.Any() ? 0 : -1;
			AppManager.Instance.SetToolWindows(false);
			dlg.ShowDialog();
			AppManager.Instance.SetToolWindows(true);
			// After editing, the protocols are compiled, saved and then applied again to the
			// current encounter, in that order.
			AppManager.Instance.ToolManager.HangingProtocolTool.CompileProtocols();
			AppManager.Instance.ToolManager.HangingProtocolTool.SaveHangingProtocols();

			AppManager.Instance.ToolManager.HangingProtocolTool.SetEncounterProtocol(true);
		}

		private void ToolSplitClick(object sender, int col, int row)
		{
			// The SplitPopup's Tag names what is split, and col and row give the requested grid.
			AppManager.Instance.ToolbarViewModel.Split((string)(sender as SplitPopup).Tag, col, row);
		}

		private void ProtocolClick(object sender, RoutedEventArgs e)
		{
			ProtocolContextMenu.IsOpen = false;
			AppManager.Instance.ToolManager.HangingProtocolTool.ApplyProtocol((sender as FrameworkElement).DataContext as HangingProtocol, null);
		}
		#endregion

		#region Change Study Status
		private void ChangeStatus_Click(object sender, RoutedEventArgs e)
		{
			// With no current encounter the status dialog does not open.
			if (AppManager.Instance.MainViewerModel.Current == null)
				return;
			var win = new StudiesStatus();
			win.Owner = this;
			AppManager.Instance.SetToolWindows(false);
			win.ShowDialog();
			AppManager.Instance.SetToolWindows(true);
		}
		#endregion

		private void EncounterNotesClick(object sender, RoutedEventArgs e)
		{
			// A Button takes the encounter from its own DataContext; any other sender uses the
			// current encounter, and the second argument is true only for a MenuItem.
			EncounterItemModel encounter = (sender is Button) ? (sender as FrameworkElement).DataContext as EncounterItemModel : AppManager.Instance.MainViewerModel.Current.Encounter;
			if (encounter != null)
				AppManager.Instance.ShowEncounterNotesWindow(encounter, sender is MenuItem);
		}

		private void RequestClick(object sender, RoutedEventArgs e)
		{
			AppManager.Instance.ShowAddendumWindow(((sender as FrameworkElement).DataContext as ImageSeriesModel).AddendumRequest);
		}

		protected override void OnActivated(EventArgs e)
		{
			// Records this workspace as the most recently active one on AppManager.
			AppManager.Instance.LastActiveWorkspace = this;
		}

		protected override void OnDeactivated(EventArgs e)
		{
			// The worklist popups are refreshed when this window loses focus or moves, so they
			// follow the window.
			if (WorklistContainer.Visibility == Visibility.Visible)
				AppManager.Instance.WorklistWindow.UpdatePopups(false);
		}

		#region Other Tools
		private void OverlaySettingsClick(object sender, RoutedEventArgs e)
		{
			var dlg = new OverlayPreferences();
			dlg.Owner = this;
			AppManager.Instance.SetToolWindows(false);
			dlg.ShowDialog();
			AppManager.Instance.SetToolWindows(true);
		}

		private void OtherSettingsClick(object sender, RoutedEventArgs e)
		{
			var dlg = new Settings();
			dlg.Owner = this;
			AppManager.Instance.SetToolWindows(false);
			(Application.Current as App).SpeechMikeControl.SetCommandWindow(dlg);
			dlg.ShowDialog();
			(Application.Current as App).SpeechMikeControl.SetCommandWindow(null);
			AppManager.Instance.SetToolWindows(true);
			AppManager.Instance.ToolbarViewModel.TrimmingModality = dlg.TrimModality.Text.Trim();
			AppManager.Instance.ToolManager.SaveToolSettings();
			//close and apply active plugins
			WorkareaConfigManager.SavePrivateString("Settings", "ActivePlugins", AppManager.Instance.ToolbarViewModel.PluginList == null ? null :
				string.Join("\t", AppManager.Instance.ToolbarViewModel.PluginList.Where(t => t.IsActive).Select(t => t.Name)));
		}
		#endregion

		private void ResetToolbarLayout(object sender, RoutedEventArgs e)
		{
			int i = 0;
			// Every toolbar goes to band 0 in its current order, gets automatic width (NaN) and is
			// made visible again.
			foreach (var toolbar in ToolsBar.ToolBars) {
				toolbar.Band = 0;
				toolbar.BandIndex = i;
				toolbar.Width = double.NaN;
				toolbar.Visibility = Visibility.Visible;
				i++;
			}
		}

		private void PostClearAction(bool success)
		{
			if (success)
				MessageDialogs.Show(this, "Viewer Cache is cleared.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
			else
				MessageDialogs.Show(this, "Viewer Cache clearing is failed.", "Warning", MessageBoxButton.OK, MessageBoxImage.Error);
		}

		private void ClearAllClick(object sender, RoutedEventArgs e)
		{
			// The current encounter is cleared before the cache is emptied; PostClearAction
			// reports the result in a message box.
			AppManager.Instance.SetCurrentEncounter(null, true);
			StudyProviderAsync.ClearCache(true, PostClearAction);
		}

		private void ClearCurrentClick(object sender, RoutedEventArgs e)
		{
			AppManager.Instance.SetCurrentEncounter(null, true);
			StudyProviderAsync.ClearCache(false, PostClearAction);
		}

		protected override void OnLocationChanged(EventArgs e)
		{
			base.OnLocationChanged(e);
			if (WorklistContainer.Visibility == Visibility.Visible)
				AppManager.Instance.WorklistWindow.UpdatePopups(false);
		}

		/// <summary>
		/// buttons that are small unimportant (but they may hurt my eyes) should be hidden if window is small
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void WindowSizeChanged(object sender, SizeChangedEventArgs e)
		{
			UpdateButtonPanel();
		}

		public void UpdateButtonPanel()
		{
			double width = this.RenderSize.Width;
			// Tag becomes true when the window is wider than the space all buttons need. With no
			// plugin buttons, peer and follow-up hidden, no worksheet editing and dictation
			// available, that space is 625 + 85 + 172 + 30 + 160 = 1072, so an 1100-wide window
			// shows every button. Without dictation the sum is 1167.
			ButtonPanel.Tag = 625 + PluginButtons.Children.Count * 95 //whole set of left buttoms. see xaml for details. increase this if new left button appear
				+ ((PeerButton.Visibility == Visibility.Visible) ? 85 : 0)
				+ ((WorkareaConfigManager.FollowUpVisibility == Visibility.Visible) ? 85 : 0)
				+ (AppManager.Instance.ToolbarViewModel.WorksheetEditing ? 105 : 0)
				+ 85	//chvCalibration
				+ 43 * 4 + 30 //right buttons
				+ (AppManager.Instance.MainViewerModel.IsDictationAvail ? 160 : 255)
				< width;//not hide
			if (WorklistContainer.Visibility == Visibility.Visible)
				AppManager.Instance.WorklistWindow.UpdatePopups(false);
		}

		private void ReportItemClick(object sender, RoutedEventArgs routedEventArgs)
		{
			// A report entry that carries a series reopens that series' document for editing; any
			// other entry opens a new document.
			ImageSeriesModel model = ((sender as FrameworkElement).DataContext is ActionListItem) ? ((sender as FrameworkElement).DataContext as ActionListItem).Data as ImageSeriesModel : null;
			if (model != null)
				AppManager.Instance.ShowDocumentWindow(model.DocumentId, DocumentOpenKind.Edit, false);	///continue to edit
			else
				AppManager.Instance.ShowDocumentWindow(0, DocumentOpenKind.New, false);
		}

		private void AssignItemClick(object sender, RoutedEventArgs routedEventArgs)
		{
			// CameFromShared is cleared before assigning. Staff entries are assigned as a person
			// and ReadingTeam entries as a team (the third argument); other data types assign
			// nothing.
			if (AppManager.Instance.MainViewerModel.Current != null) {
				AppManager.Instance.MainViewerModel.Current.CameFromShared = false;
				ActionListItem action = (sender as FrameworkElement).DataContext as ActionListItem;
				if (action.Data is Staff)
					AppManager.Instance.MainViewerModel.WorkList.AssignReading((action.Data as Staff).FullName, (action.Data as Staff).Id, false, AppManager.Instance.MainViewerModel.Current.EncounterId);
				else if (action.Data is ReadingTeam)
					AppManager.Instance.MainViewerModel.WorkList.AssignReading((action.Data as ReadingTeam).Title, (action.Data as ReadingTeam).Id, true, AppManager.Instance.MainViewerModel.Current.EncounterId);
			}
		}

		private void HyperlinkRequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			(Application.Current as App).ManualNavigate(sender, e);
		}

		private void UserClick(object sender, RoutedEventArgs e)
		{
			(Application.Current as App).ChangeCurrentUser();
		}
        private void User2FAClick(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.Change2FA();
        }
		private void HelpClick(object sender, RoutedEventArgs e)
		{
			// Only items with a non-empty string Tag start a process.
			var str = (sender as MenuItem).Tag as string;
			if (!String.IsNullOrEmpty(str))
				System.Diagnostics.Process.Start(new ProcessStartInfo(str));
		}

        private void GroupingClick(object sender, RoutedEventArgs e)
        {
            var dlg = new GroupingPresets { DataContext = AppManager.Instance.ToolbarViewModel, Owner = this };
            // The first grouping rule is preselected, or none when there are no rules; the rules
            // are saved after the dialog closes whatever its result.
            dlg.ItemsListBox.SelectedIndex = AppManager.Instance.ToolManager.ImageGroupingTool.Rules.Any() ? 0 : -1;
            AppManager.Instance.SetToolWindows(false);
            dlg.ShowDialog();
            AppManager.Instance.SetToolWindows(true);
            AppManager.Instance.ToolManager.ImageGroupingTool.SaveRules();
        }
    }
}
