namespace DraneRia.Layout
{
    public partial class ExpressionParser
    {
    }
}
