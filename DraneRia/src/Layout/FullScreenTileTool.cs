/*
 * Toggles the clicked tile's control between maximized within its screen and the normal layout.
 */
namespace DraneRia.Layout
{
    public class FullScreenTileTool : ClickTool
    {
        public override void Apply(TileItem tileItem)
        {
            // Nothing happens for a null tile. It also does nothing when no control is maximized
            // and both the screen and the control have a single row and column, as there is no
            // other cell to hide.
            if (tileItem == null || tileItem.TileControl.TileScreen.MaximizedControl == null && tileItem.TileControl.TileScreen.Cols < 2 && tileItem.TileControl.TileScreen.Rows < 2 && tileItem.TileControl.Rows < 2 && tileItem.TileControl.Cols < 2)
                return;
            // Each image's custom transformation is checked against its current canvas size before
            // the layout is resized.
            foreach (TileItem item in tileItem.TileControl.Items)
            {
                if (item.Image != null)
                    item.Image.CheckCustomTransformation(item.CanvasWidth, item.CanvasHeight);
            }
            if (tileItem.TileControl.TileScreen.MaximizedControl == null)
                tileItem.TileControl.TileScreen.MaximizeCell(tileItem.TileControl);
            else
                tileItem.TileControl.TileScreen.ResetMaximization();
        }

        public override ShortCutOperation Operation => ShortCutOperation.MaximizeTile;
    }
}
