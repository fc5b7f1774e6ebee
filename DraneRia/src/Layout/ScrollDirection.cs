/*
 * Scroll step: Prev and Next move one place, while Begin and End jump to an end.
 */
namespace DraneRia.Layout
{
    public enum ScrollDirection
    {
        Prev = 0,
        Next = 1,
        Begin = 2,
        End = 3,
    }
}
