/*
 * Clears both effects and position for a tile or its whole series, then stops the cine loop on
 * that tile's control.
 */
using DraneRia.Images;

namespace DraneRia.Layout
{
    public class ResetAllTool : ResetTool
    {
        public override void Apply(TileItem tileItem)
        {
            base.Apply(tileItem);
            AppManager.Instance.ToolManager.CineLoopTool.Stop(tileItem.TileControl);
        }

        protected override void ResetAction(TileImage image)
        {
            ResetEffects(image);
            ResetPosition(image);
        }

        public override ShortCutOperation Operation => ShortCutOperation.ResetAll;
    }
}
