namespace ObnoRa.Source
{
    /// <summary>A pixel rectangle by its edges (right and bottom exclusive), as TrimProcessor builds it.</summary>
    public struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public Rect(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }
}

// TrimProcessor imports this namespace; the Rect it uses lives in ObnoRa.Source with ProcessorDownload's.
namespace Radiology.Utils
{
}
