/*
 * Mouse button state with None = 0, Up = 1 and Down = 2.
 */
namespace DraneRia.Layout
{
    public enum ActiveMouseButtonState
    {
        None = 0,
        Up = 1,
        Down = 2,
    }
}
