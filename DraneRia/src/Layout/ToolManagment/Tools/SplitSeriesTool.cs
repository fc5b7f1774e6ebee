/*
 * Re-grids one given tile control to the given columns and rows, with no checks of its own.
 */
using System.Windows;
using DraneRia.Core;
using DraneRia.Layout.Controls;

namespace DraneRia.Layout.ToolManagment.Tools
{
    public class SplitSeriesTool
    {
        public void Apply(TileControl tileControl, int cols, int rows)
        {
            tileControl.InitGrid(cols, rows);
        }
    }
}
