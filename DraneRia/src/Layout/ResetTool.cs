using System.Windows;
using DraneRia.Images;

namespace DraneRia.Layout
{
    /// <summary>
    /// Tool class responsible for resetting images to default parameters.
    /// </summary>
    public abstract class ResetTool : ClickTool
    {
        protected abstract void ResetAction(TileImage image);

        /// <summary>
        /// Resets the fusion and window/level parameters.
        /// Always reset: to prevent unresetted color measurements
        /// </summary>
        /// <param name="image">TileImage object to reset</param>
        protected void ResetEffects(TileImage image)
        {
            // A null image is ignored.
            if (image != null)
            {
                image.Brightness = 0;
                image.Contrast = 0;
                image.Negative = false;
                image.SetFusion(FusionLut.None, 0, 0);
                image.ResetWindowLevel();
            }
        }

        /// <summary>
        /// Resets transformations
        /// </summary>
        /// <param name="image">TileImage object to reset</param>
        protected void ResetPosition(TileImage image)
        {
            if (image != null)
            {
                image.DefaultTransform = true;
                // Resetting the position also turns quadrant zoom off, since that mode depends on
                // its own transforms.
                AppManager.Instance.ToolManager.QuadrantZoomTool.IsChecked = false;
            }
        }

        void ApplyItem(TileItem item)
        {
            if (item.GraphTools != null)
            {
                // Volume ROI graphics are removed on every reset, whatever the subclass.
                item.GraphTools.RemoveAll(t => (t is VolumeROIGraphTool));
            }
            item.Draw(TileHostLayer.All);
        }

        public override void Apply(TileItem tileItem)
        {
            // The fusion panel is reset before the images so that the panel state and the images
            // agree.
            tileItem.TileControl.FusionPanel.Reset();
            // With TransformSeries, every image in the control is reset, not only the clicked one.
            if (AppManager.Instance.ToolbarViewModel.TransformSeries) // Apply to all items of series
            {
                foreach (var image in tileItem.TileControl.Images)
                {
                    ResetAction(image);
                }
                foreach (var item in tileItem.TileControl.Items)
                {
                    ApplyItem(item);
                }
            }
            else // Apply to current item only
            {
                ResetAction(tileItem.Image);
                ApplyItem(tileItem);
            }
        }
    }
}
