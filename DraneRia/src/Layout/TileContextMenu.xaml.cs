/*
 * Code-behind for the tile context menu. ShowMenu binds the history submenu to the current
 * encounter's relevant history, stores the tile as PlacementTarget and opens the menu. The click
 * handlers then forward the clicked element's DataContext or Tag to services reached through
 * AppManager.Instance.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneRia.Images;
using DraneRia.ViewModels;

namespace DraneRia.Layout
{
	public partial class TileContextMenu : ContextMenu
	{
		public TileContextMenu()
		{
			InitializeComponent();
		}

		/// <summary>
		/// A toolbar Button carries the encounter as its DataContext. Other senders use the current
		/// encounter, and when there is none, nothing opens. The flag passed says whether the click
		/// came from a MenuItem.
		/// </summary>
		private void EncounterNotesClick(object sender, RoutedEventArgs e)
		{
			// it may be triggered from more places
			EncounterItemModel encounter;

			if (sender is Button)
			{
				// from toolbar
				encounter = ((FrameworkElement)sender).DataContext as EncounterItemModel;
			}
			else
			{
				// from context menu or openTile context menu
				encounter = AppManager.Instance.MainViewerModel.Current != null ? AppManager.Instance.MainViewerModel.Current.Encounter : null;
			}
			
			if(encounter!=null)
			{
				AppManager.Instance.ShowEncounterNotesWindow(encounter, sender is MenuItem);
			}
		}

		private void ToolBarButton_Click(object sender, RoutedEventArgs e)
		{
			AppManager.Instance.ToolbarViewModel.ToolBarToolClick(((FrameworkElement)sender).DataContext as ClickTool);
		}

		/// <summary>
		/// Dispatches on the type of the item's DataContext. Unknown types are ignored, and a
		/// preset applies only while something is selected.
		/// </summary>
		private void SubItemClick(object sender, RoutedEventArgs e)
		{
			var data = ((FrameworkElement)sender).DataContext;
			if (data is WindowLevelItem)
			{
				AppManager.Instance.ToolbarViewModel.SetWindowLevelPreset((WindowLevelItem)data);
			}
			else if (data is HangingProtocol)
			{
				AppManager.Instance.ToolManager.HangingProtocolTool.ApplyProtocol((HangingProtocol)data, null);
			}
			else if (data is HangingProtocolPreset && AppManager.Instance.SelectedItem != null)
			{
				((HangingProtocolPreset)data).ApplyPreset(AppManager.Instance.SelectedItem);
			}
		}

		private void SplitClick(object sender, int col, int row)
		{
			// The sender's Tag must hold a string; it is passed to Split along with the column and
			// row counts.
			AppManager.Instance.ToolbarViewModel.Split((string)((FrameworkElement)sender).Tag, col, row);
		}

		private void HistoryClick(object sender, RoutedEventArgs e)
		{
			int encounterId = ((EncounterItemModel)((FrameworkElement)sender).DataContext).Data.Id;
			// Searches OtherHistory first. A hit there switches the tile window to its Other tab,
			// which needs PlacementTarget to be the TileItem set by ShowMenu. Otherwise
			// RelevantHistory is searched. The encounter found is expanded.
			EncounterItemModel target = AppManager.Instance.MainViewerModel.Current.OtherHistory.FirstOrDefault(t => t.Data.Id == encounterId);
			if (target != null)
			{
				// found in other, show that tab
				((TileItem)PlacementTarget).TileControl.TileScreen.Window.OtherButton.IsChecked = true;
			}
			else
			{
				target = AppManager.Instance.MainViewerModel.Current.RelevantHistory.FirstOrDefault(t => t.Data.Id == encounterId);
			}
			if (target != null)
			{
				target.IsExpanded = true;
			}
		}

		public void ShowMenu(TileItem tileItem)
		{
			HistoryMenuItem.ItemsSource = AppManager.Instance.MainViewerModel.Current != null ? AppManager.Instance.MainViewerModel.Current.RelevantHistory : null;
			PlacementTarget = tileItem;
			IsOpen = true;
		}
	}
}
