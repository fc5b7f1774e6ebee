/*
 * Flips tile images horizontally or vertically in one click. Apply either flips every image of the
 * tile control, when the toolbar's series-transform option is on, or only the clicked tile's
 * image. Before flipping, each image's transformation is checked against the canvas size. Every
 * affected tile then redraws its image, tools and overlay layers. The two concrete subclasses
 * supply only the flip direction, the display name and the shortcut operation.
 */
using System.Windows;
using DraneRia.Layout.Controls;
using DraneRia.Layout.Elements;

namespace DraneRia.Layout.ToolManagment.Tools
{
    public abstract class FlipTool : ClickTool
    {
        protected FlipTool():base()
        {
        }

        /// <summary>
        /// Implemented by subclasses to change the image's transformation in one direction.
        /// </summary>
        protected abstract void FlipAction(TileImage image);

        /// <summary>
        /// Null images are skipped. The transformation is checked against the canvas size before
        /// the flip is applied.
        /// </summary>
        private void ApplyImage(TileImage image, double width, double height)
        {
            if (image != null)
            {
                image.CheckCustomTransformation(width, height);
                FlipAction(image);
            }
        }

        public override void Apply(TileItem tileItem)
        {
            if (AppManager.Instance.ToolbarViewModel.TransformSeries)
            {
                // In series mode every image of the control is flipped, using the clicked tile's
                // canvas size for all of them.
                foreach (TileImage image in tileItem.TileControl.Images)
                {
                    ApplyImage(image, tileItem.CanvasWidth, tileItem.CanvasHeight);
                }
                foreach (TileItem itm in tileItem.TileControl.Items)
                {
                    // Tools and overlay are redrawn too, since flipping also moves what is drawn
                    // over the image.
                    itm.Draw(TileHostLayer.Image | TileHostLayer.Tools | TileHostLayer.Overlay);
                }
            }
            else
            {
                // Outside series mode only the clicked tile's image changes and only that tile is
                // redrawn.
                ApplyImage(tileItem.Image, tileItem.CanvasWidth, tileItem.CanvasHeight);
                tileItem.Draw(TileHostLayer.Image | TileHostLayer.Tools | TileHostLayer.Overlay);
            }
        }
    }

    public class FlipHorizontalTool : FlipTool
    {
        protected override void FlipAction(TileImage image)
        {
            image.Transformation.FlipHorizontal();
        }

        public override string Name
        {
            get { return "Flip Horizontally"; }
        }

        public override ShortCutOperation Operation
        {
            get
            {
                return ShortCutOperation.FlipHorizontal;
            }
        }
    }

    public class FlipVerticalTool : FlipTool
    {
        protected override void FlipAction(TileImage image)
        {
            image.Transformation.FlipVertical();
        }

        public override string Name
        {
            get { return "Flip Vertically"; }
        }

        public override ShortCutOperation Operation
        {
            get
            {
                return ShortCutOperation.FlipVertical;
            }
        }
    }
}
