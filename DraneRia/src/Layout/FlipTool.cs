/*
 * Shared click handling for the flip tools: subclasses supply the flip itself. Apply runs it on
 * every image of the tile control when series transforms are on, otherwise on the clicked tile's
 * image, and then redraws the image, tool and overlay layers.
 */
namespace DraneRia.Layout
{
    public abstract class FlipTool : ClickTool
    {
        protected abstract void FlipAction(TileImage image);

        private void ApplyImage(TileImage image, double width, double height)
        {
            // A null image is skipped, so an empty tile is left alone.
            if (image != null)
            {
                // The canvas size of the clicked tile is passed for every image before the flip is
                // applied.
                image.CheckCustomTransformation(width, height);
                FlipAction(image);
            }
        }

        public override void Apply(TileItem tileItem)
        {
            if (AppManager.Instance.ToolbarViewModel.TransformSeries)
            {
                foreach (var image in tileItem.TileControl.Images)
                {
                    this.ApplyImage(image, tileItem.CanvasWidth, tileItem.CanvasHeight);
                }
                foreach (var item in tileItem.TileControl.Items)
                {
                    item.Draw(TileHostLayer.Image | TileHostLayer.Tools | TileHostLayer.Overlay);
                }
                return;
            }
            this.ApplyImage(tileItem.Image, tileItem.CanvasWidth, tileItem.CanvasHeight);
            tileItem.Draw(TileHostLayer.Image | TileHostLayer.Tools | TileHostLayer.Overlay);
        }
    }
}
