/*
 * Input tool for tiles: each mouse button press runs the base handling, then steps to the next
 * suited hanging protocol or scrolls the quadrant zoom preview.
 */
using System.Windows;
using System.Windows.Input;
using DraneRia.Layout.Controls;
using DraneRia.ViewModels;

namespace DraneRia.Layout.ToolManagment.Tools
{
    public class ProtocolScrollTool : InputTool
    {
        public ProtocolScrollTool()
        {
            ContinuePlaying = true;
        }

        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            base.MouseButtonDown(tileItem, mouseArgs);
            AppManager.Instance.ToolManager.HangingProtocolTool.NextProtocol();
        }
    }    
}
