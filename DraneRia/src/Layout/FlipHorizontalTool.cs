/*
 * Mirrors an image left to right through its transformation and is bound to the horizontal-flip
 * shortcut.
 */
namespace DraneRia.Layout
{
    public class FlipHorizontalTool : FlipTool
    {
        protected override void FlipAction(TileImage image)
        {
            image.Transformation.FlipHorizontal();
        }

        public override ShortCutOperation Operation => ShortCutOperation.FlipHorizontal;
    }
}
