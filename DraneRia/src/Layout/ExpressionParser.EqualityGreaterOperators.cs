/*
 * Evaluates comparison operators: each method runs both argument records through their own
 * Operation delegates, then compares numerically when _toDouble accepts both results. Equality
 * falls back to object Equals for other values, while the ordering operators return a null bool.
 */
using System.Linq.Expressions;

namespace DraneRia.Layout {
    public partial class ExpressionParser {

        #region basic comparing operators

        /// <summary>Is not equal
        /// </summary>
        private object _IsNE(ExpressionRecord record) {
            var left = record.Arguments[0].Operation( record.Arguments[0] );
            var right = record.Arguments[1].Operation( record.Arguments[1] );
            double dL = 0, dR = 0;
            // Numbers are compared first so that a boxed int 3 and a boxed double 3.0 count as
            // equal, which Equals alone would reject.
            if ( _toDouble( left, out dL ) && _toDouble( right, out dR ) ) {
                return dL != dR;
            } else {
                return !Equals( left, right );
            }
        }

        /// <summary>Is equal
        /// </summary>
        private object _IsEq(ExpressionRecord record) {
            var left = record.Arguments[0].Operation( record.Arguments[0] );
            var right = record.Arguments[1].Operation( record.Arguments[1] );
            double dL = 0, dR = 0;
            if ( _toDouble( left, out dL ) && _toDouble( right, out dR ) ) {
                return dL == dR;
            } else {
                return Equals( left, right );
            }
        }

        /// <summary>Is greater
        /// </summary>
        private object _IsGr(ExpressionRecord record) {
            double l = 0, r = 0;
            // Because of short-circuiting, the right argument is evaluated only if the left one
            // converts; otherwise the result is null, not false.
            return _toDouble( record.Arguments[0].Operation( record.Arguments[0] ), out l ) && _toDouble( record.Arguments[1].Operation( record.Arguments[1] ), out r ) ? l > r : ( bool? )null;
        }

        /// <summary>Is greater or equal
        /// </summary>
        private object _IsGE(ExpressionRecord record) {
            double l = 0, r = 0;
            // As in _IsGr, a non-numeric operand makes the result null rather than true or false.
            return _toDouble( record.Arguments[0].Operation( record.Arguments[0] ), out l ) && _toDouble( record.Arguments[1].Operation( record.Arguments[1] ), out r ) ? l >= r : ( bool? )null;
        }

        #endregion

    }

}
