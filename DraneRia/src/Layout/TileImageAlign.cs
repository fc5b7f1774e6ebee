/*
 * Alignment flags; None is 0, and Left | Right gives 3.
 */
using System;

namespace DraneRia.Layout
{
    [Flags]
    public enum TileImageAlign
    {
        None = 0,
        Left = 1,
        Right = 2,
    }
}
