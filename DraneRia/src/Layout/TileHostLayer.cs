/*
 * Layer flags; All = 15 is Image | Tools | Overlay | ImageGraph (1 + 2 + 4 + 8).
 */
using System;

namespace DraneRia.Layout
{
    [Flags]
    public enum TileHostLayer
    {
        Image = 1,
        Tools = 2,
        Overlay = 4,
        ImageGraph = 8,
        All=15
    }
}
