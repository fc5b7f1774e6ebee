/*
 * Knob selection kinds, numbered explicitly from None = 0 to All = 5.
 */
namespace DraneRia.Images
{
    public enum KnobsKind
    {
        None = 0,
        Start = 1,
        Finish = 2,
        Inner = 3,
        Ends = 4,
        All = 5
    }
}
