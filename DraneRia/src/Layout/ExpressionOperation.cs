/*
 * Delegate that computes a value from an ExpressionRecord and returns it as an object.
 */
namespace DraneRia.Layout
{
    public delegate object ExpressionOperation(ExpressionRecord ExprRec);
}
