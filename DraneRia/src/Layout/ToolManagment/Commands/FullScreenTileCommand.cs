/*
 * Shows the currently selected tile full screen by applying a new full-screen tool to that tile's
 * control.
 */
using DraneRia.Layout.Controls;
using DraneRia.Layout.ToolManagment.Tools;

namespace DraneRia.Layout.ToolManagment.Commands
{
    public class FullScreenTileCommand : RelayCommand
    {
        public override void Execute(RelayCommandParam parameter)
        {
            TileItem tileItem = AppManager.Instance.SelectedItem;
            // Without a selected tile the command does nothing.
            if (tileItem != null)
            {
                new FullScreenTileTool().Apply(tileItem.TileControl);
            }
        }
    }
}
