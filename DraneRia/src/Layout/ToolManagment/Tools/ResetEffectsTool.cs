/*
 * Resets only the image adjustments of a tile image. The position is left as it is.
 */
using DraneRia.Layout.Elements;

namespace DraneRia.Layout.ToolManagment.Tools {
    public class ResetEffectsTool : ResetTool {

        protected override void ResetAction(TileImage image) {
            ResetEffects(image);
        }

        public override string Name => "Reset Image Adjustments";
        public override ShortCutOperation Operation => ShortCutOperation.ResetEffects;
    }
}
