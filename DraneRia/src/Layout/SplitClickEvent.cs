/*
 * Callback that gets the sender and the column and row of a split grid.
 */
namespace DraneRia.Layout
{
    public delegate void SplitClickEvent(object sender, int col, int row);
}
