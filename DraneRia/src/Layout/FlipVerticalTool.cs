/*
 * Mirrors an image top to bottom through its transformation and is bound to the vertical-flip
 * shortcut.
 */
namespace DraneRia.Layout
{
    public class FlipVerticalTool : FlipTool
    {
        protected override void FlipAction(TileImage image)
        {
            image.Transformation.FlipVertical();
        }

        public override ShortCutOperation Operation => ShortCutOperation.FlipVertical;
    }
}
