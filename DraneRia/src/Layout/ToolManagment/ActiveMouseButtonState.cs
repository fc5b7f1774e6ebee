/*
 * Three states of an active mouse button: none, up or down.
 */
namespace DraneRia.Layout.ToolManagment
{
    public enum ActiveMouseButtonState
    {
        None,
        Up,
        Down
    }
}
