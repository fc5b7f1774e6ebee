/*
 * Brings the clicked tile's image, or every image in its control when series transforms are on, to
 * a display scale of one. The zoom is centred on the image, or on its trimmed area when trimming
 * is on. The image, tool and overlay layers are then redrawn.
 */
using System.Windows;

namespace DraneRia.Layout
{
    public class OneByOneTool : ClickTool
    {
        private void ApplyImage(TileImage image, double width, double height)
        {
            image.CheckCustomTransformation(width, height);
            // The zoom factor 1/Scale returns the image to scale one, e.g. 0.4 at scale 2.5. The
            // centre point is mapped with TransformedPoint, so the zoom pivots on where that
            // centre currently appears.
            image.Transformation.Zoom(1.0 / image.Scale, image.Transformation.TransformedPoint(image.Trimming ? new Point((double)(image.TrimX + image.TrimWidth / 2), (double)(image.TrimY + image.TrimHeight / 2)) : new Point((double)(image.ImageSource.Width / 2), (double)(image.ImageSource.Height / 2))));
        }

        public override void Apply(TileItem tileItem)
        {
            if (AppManager.Instance.ToolbarViewModel.TransformSeries)
            {
                foreach (TileImage image in tileItem.TileControl.Images)
                {
                    this.ApplyImage(image, tileItem.CanvasWidth, tileItem.CanvasHeight);
                }
                foreach (TileItem item in tileItem.TileControl.Items)
                {
                    item.Draw(TileHostLayer.Image | TileHostLayer.Tools | TileHostLayer.Overlay);
                }
            }
            else if (tileItem.Image != null)
            {
                // A tile without an image is ignored when only one image is affected.
                this.ApplyImage(tileItem.Image, tileItem.CanvasWidth, tileItem.CanvasHeight);
                tileItem.Draw(TileHostLayer.Image | TileHostLayer.Tools | TileHostLayer.Overlay);
            }
        }

        public override ShortCutOperation Operation => ShortCutOperation.TrueScale;
    }
}
