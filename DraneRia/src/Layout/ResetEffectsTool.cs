/*
 * Its reset action clears only brightness, contrast, negative, fusion and window level, and leaves
 * position and rotation untouched.
 */
using DraneRia.Images;

namespace DraneRia.Layout
{
    /// <summary>
    /// Resets WidowLevel, Fusion.
    /// </summary>
    public class ResetEffectsTool : ResetTool
    {
        protected override void ResetAction(TileImage image)
        {
            ResetEffects(image);
        }

        public override ShortCutOperation Operation => ShortCutOperation.ResetEffects;
    }
}
