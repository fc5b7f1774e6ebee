/*
 * Flags naming the layers of a tile host, where All combines all four.
 */
using System;

namespace DraneRia.Layout.Controls
{
    [Flags]
    public enum TileHostLayer
    {
        Image = 0x1,
        Tools = 0x2,
        Overlay = 0x4,
        ImageGraph = 0x8,
        All = Image|Tools|Overlay|ImageGraph
    }
}
