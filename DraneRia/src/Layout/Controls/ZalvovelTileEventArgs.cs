/*
 * Delegate for a split click that reports the clicked column and row.
 */
using System.Windows;

namespace DraneRia.Layout.Controls
{
    public delegate void SplitClickEvent(object sender, int col, int row);
}
