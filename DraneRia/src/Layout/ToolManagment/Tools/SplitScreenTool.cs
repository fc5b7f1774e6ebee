/*
 * Re-grids the most recently active workspace's tile screen to the given columns and rows, and
 * does nothing when there is no such workspace.
 */
using System.Windows;
using DraneRia.Core;
using DraneRia.Forms;

namespace DraneRia.Layout.ToolManagment.Tools
{
    public  class SplitScreenTool
    {
        public void Apply(int cols, int rows)
        {
            var workareaWindow = AppManager.Instance.LastActiveWorkspace;
            if(workareaWindow != null)
            { 
                workareaWindow.TileScreen.InitGrid(cols,rows);
            }
        }
    }
}
