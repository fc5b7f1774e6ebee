/*
 * Opens a tile context menu on a right single click, then stops the active tool in every case.
 * Each command instance builds its own menu, bound to the tool manager.
 */
using DraneRia.Layout.Controls;

namespace DraneRia.Layout.ToolManagment.Commands
{
    public class ShowContextMenuCommand : RelayCommand
    {
        private readonly TileContextMenu _contextMenu;

        /// <summary>
        /// The input command manager creates a new command instance per execution, so each
        /// execution also creates a fresh menu.
        /// </summary>
        public ShowContextMenuCommand()
        {
            _contextMenu = new TileContextMenu();
            _contextMenu.DataContext = AppManager.Instance.ToolManager;
        }

        public override void Execute(RelayCommandParam parameter)
        {
            // Any other right-button release only stops the tool, without opening the menu.
            if (parameter.InputInformation.RightSingleClick)
            {
                _contextMenu.ParentWorkspace = parameter.InputInformation.TileItem.TileControl.TileScreen.Window;
                _contextMenu.PlacementTarget = parameter.InputInformation.TileItem;
                // When there is no current item, the null-conditional leaves the history submenu
                // with a null source.
                _contextMenu.HistoryMenuItem.ItemsSource = AppManager.Instance.MainViewerModel.Current?.RelevantHistory;
                _contextMenu.IsOpen = true;
            }

            // Runs whether or not the menu opened, so the tool started by the right-button press
            // always ends here.
            AppManager.Instance.ToolManager.StopActiveTool(parameter.InputInformation);
        }
    }
}
