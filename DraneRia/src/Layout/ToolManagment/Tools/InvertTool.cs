/*
 * Toggles the negative display of tile images, for the whole series or only the clicked tile
 * depending on the toolbar setting.
 */
using System.Windows;
using DraneRia.Layout.Controls;
using DraneRia.Layout.Elements;

namespace DraneRia.Layout.ToolManagment.Tools
{
    public class InvertTool : ClickTool
    {

        /// <summary>
        /// Null images are skipped. Each call flips the flag, so two clicks restore the original
        /// display.
        /// </summary>
        private void ApplyImage(TileImage image)
        {
            if (image != null)
            {
                image.Negative = !image.Negative;
            }
        }

        public override void Apply(TileItem tileItem)
        {
            if (AppManager.Instance.ToolbarViewModel.TransformSeries)
            {
                foreach (TileImage image in tileItem.TileControl.Images)
                {
                    ApplyImage(image);
                }
                foreach (TileItem itm in tileItem.TileControl.Items)
                {
                    // Only the image layer is redrawn, unlike the flip tools, which also redraw
                    // tools and overlay.
                    itm.Draw(TileHostLayer.Image);
                }
            }
            else
            {
                ApplyImage(tileItem.Image);
                tileItem.Draw(TileHostLayer.Image);
            }
        }

        public override string Name
        {
            get { return "Invert"; }
        }

        public override ShortCutOperation Operation
        {
            get
            {
                return ShortCutOperation.Invert;
            }
        }
    }
}
