/*
 * Toggles the negative display of the clicked tile's image, or of every image in its control when
 * series transforms are on, and redraws only the image layer.
 */
namespace DraneRia.Layout
{
    public class InvertTool : ClickTool
    {
        private void ApplyImage(TileImage image)
        {
            // This is a toggle, so applying it twice restores the original display.
            image.Negative = !image.Negative;
        }

        public override void Apply(TileItem tileItem)
        {
            if (AppManager.Instance.ToolbarViewModel.TransformSeries)
            {
                foreach (TileImage image in tileItem.TileControl.Images)
                {
                    this.ApplyImage(image);
                }
                foreach (TileItem item in tileItem.TileControl.Items)
                {
                    item.Draw(TileHostLayer.Image);
                }
            }
            else if (tileItem.Image != null)
            {
                // A tile without an image is ignored when only one image is affected.
                this.ApplyImage(tileItem.Image);
                tileItem.Draw(TileHostLayer.Image);
            }
        }

        public override ShortCutOperation Operation => ShortCutOperation.Invert;
    }
}
