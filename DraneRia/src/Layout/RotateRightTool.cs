/*
 * Rotates an image by +90 degrees; RotateTool decides whether one tile or the whole series is
 * affected.
 */
using DraneRia.Images;

namespace DraneRia.Layout
{
    public class RotateRightTool : RotateTool
    {
        protected override void RotateAction(TileImage image)
        {
            image.Transformation.Rotate(90);
        }

        public override ShortCutOperation Operation => ShortCutOperation.RotateRight;
    }
}
