/*
 * Resets both the image adjustments and the position of a tile image. It also stops any cine loop
 * running in that tile's control.
 */
using DraneRia.Layout.Controls;
using DraneRia.Layout.Elements;

namespace DraneRia.Layout.ToolManagment.Tools {
    public class ResetAllTool : ResetTool {
        public override void Apply(TileItem tileItem) {
            base.Apply(tileItem);

            // Runs after the base reset, so playback stops once the image is restored.
            AppManager.Instance.ToolManager.CineLoopTool.Stop(tileItem.TileControl);
        }

        protected override void ResetAction(TileImage image) {
            ResetEffects(image);
            ResetPosition(image);
        }

        public override string Name => "Reset All";
        public override ShortCutOperation Operation => ShortCutOperation.ResetAll;
    }
}
