/*
 * Rotates a tile image by +90 degrees through its transformation, under the name "Rotate Right".
 */
using DraneRia.Layout.Elements;

namespace DraneRia.Layout.ToolManagment.Tools {
    public class RotateRightTool : RotateTool {

        protected override void RotateAction(TileImage image) {
            image.Transformation.Rotate(90);
        }

        public override string Name => "Rotate Right";
        public override ShortCutOperation Operation => ShortCutOperation.RotateRight;
    }
}
