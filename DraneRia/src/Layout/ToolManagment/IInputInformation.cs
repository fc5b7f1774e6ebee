using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraneRia.Layout.Controls;

namespace DraneRia.Layout.ToolManagment
{
    /// <summary>
    /// Interface for mouse input information. Passed along during a mouse raised event
    /// </summary>
    public interface IInputInformation
    {
        /// <summary>
        /// The tile the mouse event happened on.
        /// </summary>
        TileItem TileItem { get; set; }

        /// <summary>
        /// The button that raised the event.
        /// </summary>
        MouseButton ActiveMouseButton { get; set; }

        /// <summary>
        /// Pointer position at the time of the event.
        /// </summary>
        Point MouseLocation { get; set; }

      

    }

   
}
