/*
 * Base class for the rotation tools. Apply runs the subclass's RotateAction on the clicked tile's
 * image, or on every image of its tile control when TransformSeries is set, and then redraws the
 * Image and Tools layers. ApplyImage skips null images and calls CheckCustomTransformation before
 * rotating.
 */
using DraneRia.Images;

namespace DraneRia.Layout
{
    public abstract class RotateTool : ClickTool
    {
        protected abstract void RotateAction(TileImage image);

        void ApplyImage(TileImage image, double width, double height)
        {
            if (image != null)
            {
                image.CheckCustomTransformation(width, height);
                RotateAction(image);
            }
        }

        public override void Apply(TileItem tileItem)
        {
            if (AppManager.Instance.ToolbarViewModel.TransformSeries) // Apply to all items of series
            {
                foreach (var image in tileItem.TileControl.Images)
                {
                    // Every image in the series is checked against the clicked tile's canvas size,
                    // not its own tile's size.
                    ApplyImage(image, tileItem.CanvasWidth, tileItem.CanvasHeight);
                }
                foreach (var item in tileItem.TileControl.Items)
                {
                    item.Draw(TileHostLayer.Image | TileHostLayer.Tools);
                }
            }
            else // Apply to current item only
            {
                ApplyImage(tileItem.Image, tileItem.CanvasWidth, tileItem.CanvasHeight);
                tileItem.Draw(TileHostLayer.Image | TileHostLayer.Tools);
            }
        }
    }
}
