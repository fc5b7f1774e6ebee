/*
 * Toggles whether the clicked tile's control fills the whole tile screen. Before the layout
 * changes, each item's image transformation is checked against its current canvas size.
 */
using System.Windows;
using DraneRia.Layout.Controls;
using DraneRia.Layout.Elements;

namespace DraneRia.Layout.ToolManagment.Tools
{
    public class FullScreenTileTool : ClickTool
    {
        public override void Apply(TileItem tileItem)
        {
            if (tileItem == null)
            {
                return;
            }
            // When nothing is maximized and both the screen and the control are a single cell,
            // there is nothing to maximize, so the click does nothing.
            if(tileItem.TileControl.TileScreen.MaximizedControl == null 
                && tileItem.TileControl.TileScreen.Cols < 2 && tileItem.TileControl.TileScreen.Rows < 2
                && tileItem.TileControl.Rows < 2 && tileItem.TileControl.Cols < 2)
            {
                return;
            }
            foreach (TileItem item in tileItem.TileControl.Items)
            {
                if (item.Image != null)
                {
                    item.Image.CheckCustomTransformation(item.CanvasWidth, item.CanvasHeight);
                }
            }
            // When a control is already maximized, the click restores the layout whichever tile
            // was clicked.
            if (tileItem.TileControl.TileScreen.MaximizedControl == null)
            {
                tileItem.TileControl.TileScreen.MaximizeCell(tileItem.TileControl);
            }
            else
            {
                tileItem.TileControl.TileScreen.ResetMaximization();
            }
        }

        public override string Name
        {
            get { return "Maximize Tile"; }
        }

        public override ShortCutOperation Operation
        {
            get
            {
                return ShortCutOperation.MaximizeTile;
            }
        }
    }
}
