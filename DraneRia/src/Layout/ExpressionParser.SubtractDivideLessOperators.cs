/*
 * Evaluates two-argument numeric operators: each operand record is run through its own Operation
 * delegate, converted with _toDouble, and combined into a boxed double for subtraction and
 * division or a boxed bool for less-than and less-or-equal; null is returned when either
 * conversion fails.
 */
namespace DraneRia.Layout
{
    public partial class ExpressionParser
    {
        private object _Div(ExpressionRecord record)
        {
            double num = 0.0;
            double num2 = 0.0;
            // The && short-circuits, so the second operand is never evaluated when the first fails
            // to convert.
            if (_toDouble(record.Arguments[0].Operation(record.Arguments[0]), out num) && _toDouble(record.Arguments[1].Operation(record.Arguments[1]), out num2))
            {
                // Double division never throws: 1/0 gives positive infinity and 0/0 gives NaN.
                return num / num2;
            }
            return null;
        }

        private object _Sub(ExpressionRecord record)
        {
            double num = 0.0;
            double num2 = 0.0;
            if (_toDouble(record.Arguments[0].Operation(record.Arguments[0]), out num) && _toDouble(record.Arguments[1].Operation(record.Arguments[1]), out num2))
            {
                return num - num2;
            }
            return null;
        }

        private object _IsLs(ExpressionRecord record)
        {
            double num = 0.0;
            double num2 = 0.0;
            if (_toDouble(record.Arguments[0].Operation(record.Arguments[0]), out num) && _toDouble(record.Arguments[1].Operation(record.Arguments[1]), out num2))
            {
                // Any comparison involving NaN is false, so a NaN operand yields false rather than
                // null.
                return num < num2;
            }
            return null;
        }

        private object _IsLE(ExpressionRecord record)
        {
            double num = 0.0;
            double num2 = 0.0;
            if (_toDouble(record.Arguments[0].Operation(record.Arguments[0]), out num) && _toDouble(record.Arguments[1].Operation(record.Arguments[1]), out num2))
            {
                return num <= num2;
            }
            return null;
        }
    }
}
