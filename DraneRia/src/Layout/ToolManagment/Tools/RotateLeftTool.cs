/*
 * Rotates a tile image by -90 degrees through its transformation, under the name "Rotate Left".
 */
using DraneRia.Layout.Elements;

namespace DraneRia.Layout.ToolManagment.Tools {

    public class RotateLeftTool : RotateTool {
        protected override void RotateAction(TileImage image) {
            image.Transformation.Rotate(-90);
        }

        public override string Name => "Rotate Left";
        public override ShortCutOperation Operation => ShortCutOperation.RotateLeft;
    }
}
