/*
 * Input tool in which each mouse press advances the hanging protocol tool to its next protocol,
 * without calling the base press handling; ContinuePlaying is set at construction.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace DraneRia.Layout
{
    public class ProtocolScrollTool: InputTool
    {
        public ProtocolScrollTool()
        {
            ContinuePlaying = true;
        }

        public override void MouseButtonDown(TileItem tileItem, MouseButtonEventArgs mouseArgs)
        {
            AppManager.Instance.ToolManager.HangingProtocolTool.NextProtocol();
        }
    }
}
