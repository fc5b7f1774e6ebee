/*
 * Two tool kinds, Measurement and Annotations, with values zero and one.
 */
namespace BlinkViewer.Layout.ToolManagment.Tools
{
    public enum ToolTypePrimitives
    {
        Measurement,
        Annotations
    }
}
