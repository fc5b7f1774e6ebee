/*
 * Moves the selection to the first tile of the next or previous tile control on the current
 * screen. At either end it crosses into the adjacent workspace, and past the last or first
 * workspace it wraps around. The move always starts from the selected item's control.
 */
using System.Linq;

namespace DraneRia.Layout
{
    /// <summary>
    /// Tool class responsible for jumping between series.
    /// </summary>
    public class SeriesTransitionTool
    {
        /// <summary>
        /// Opens next series
        /// </summary>
        public void NextSeries(TileControl control)
        {
            TileItem item = null;
            var curTile = AppManager.Instance.SelectedItem.TileControl;
            // Example: with 3 controls and the current one at index 2, the next index is 3, which
            // is not below 3, so the next workspace is tried.
            var index = curTile.TileScreen.Items.IndexOf(curTile) + 1;
            if (index < curTile.TileScreen.Items.Count)
            {
                item = curTile.TileScreen.Items[index].Items[0];
            }
            else
            {
                // The workspace is located through the screen's Window; if it is not found,
                // IndexOf gives -1 and this becomes 0, the first workspace.
                index = AppManager.Instance.Workspaces.IndexOf(curTile.TileScreen.Window) + 1;
                if (index < AppManager.Instance.Workspaces.Count)
                {
                    item = AppManager.Instance.Workspaces[index].TileScreen.Items.First().Items[0];
                }
            }
            // With no next control anywhere, the selection wraps to the first control of the first
            // workspace.
            AppManager.Instance.InitSelectedItem(item ?? AppManager.Instance.Workspaces.First().TileScreen.Items.First().Items[0], true);
        }

        /// <summary>
        /// Opens previous series
        /// </summary>
        public void PrevSeries(TileControl control)
        {
            TileItem item = null;
            var curTile = AppManager.Instance.SelectedItem.TileControl;
            var index = curTile.TileScreen.Items.IndexOf(curTile) - 1;
            if (index >= 0)
            {
                item = curTile.TileScreen.Items[index].Items[0];
            }
            else
            {
                index = AppManager.Instance.Workspaces.IndexOf(curTile.TileScreen.Window) - 1;
                if (index >= 0)
                {
                    // Enters the previous workspace at its last control, mirroring NextSeries.
                    item = AppManager.Instance.Workspaces[index].TileScreen.Items.Last().Items[0];
                }
            }
            // With no previous control anywhere, the selection wraps to the last control of the
            // last workspace.
            AppManager.Instance.InitSelectedItem(item ?? AppManager.Instance.Workspaces.Last().TileScreen.Items.Last().Items[0], true);
        }
    }
}
