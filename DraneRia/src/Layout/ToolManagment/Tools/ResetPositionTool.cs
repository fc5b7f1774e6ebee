/*
 * Resets only the position of a tile image. The image adjustments are left as they are.
 */
using DraneRia.Layout.Elements;

namespace DraneRia.Layout.ToolManagment.Tools {
    public class ResetPositionTool : ResetTool {

        protected override void ResetAction(TileImage image) {
            ResetPosition(image);
        }

        public override string Name => "Reset Position";
        public override ShortCutOperation Operation => ShortCutOperation.ResetPosition;
    }
}
