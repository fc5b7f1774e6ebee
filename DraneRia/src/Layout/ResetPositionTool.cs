using DraneRia.Images;

namespace DraneRia.Layout
{
    /// <summary>
    /// Resets scale and transformation for rotation/mirror.
    /// </summary>
    public class ResetPositionTool : ResetTool
    {
        /// <summary>
        /// Only the transform is reset. Window/level and fusion are kept.
        /// </summary>
        protected override void ResetAction(TileImage image)
        {
            ResetPosition(image);
        }

        public override ShortCutOperation Operation => ShortCutOperation.ResetPosition;
    }
}
