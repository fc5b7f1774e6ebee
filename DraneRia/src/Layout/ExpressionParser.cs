using System;
using System.Collections.Generic;
using DraneRia.Images;

namespace DraneRia.Layout
{
    /// <summary>
    /// Syntax parser for Layout expressions.
    /// </summary>
    public partial class ExpressionParser
    {
        /// <summary>
        /// Function arguments separator.
        /// </summary>
        public const char ParamsSeparator = ',';
        
        /// <summary>
        /// String constants quoting bracket.
        /// </summary>
        public const char StringSeparator = '\'';

        /// <summary>
        /// "Each context" index character.
        /// </summary>
        public const char EachContextChar = '.';

        /// <summary>
        /// Tile image.
        /// </summary>
        private TileImage _image = null;

        /// <summary>
        /// Dataset source.
        /// </summary>
        private ViewerDatasetSource _source = null;

        /// <summary>
        /// File.
        /// </summary>
        private ViewerDicomFile _file = null;

        /// <summary>
        /// Left bracket format.
        /// </summary>
        private ExpressionWord _leftBracket = new ExpressionWord("(", WordKind.LeftBracket);

        /// <summary>
        /// Right bracket format.
        /// </summary>
        private ExpressionWord _rightBracket = new ExpressionWord(")", WordKind.RightBracket);

        /// <summary>
        /// Arguments separator word.
        /// </summary>
        private ExpressionWord _paramSeparator = new ExpressionWord(",", WordKind.ParamSeparator);

        /// <summary>
        /// Multiplication function.
        /// </summary>
        private TewFunction _mulOper = null;

        /// <summary>
        /// Element access operator.
        /// </summary>
        private TewFunction _itemOper = null;

        /// <summary>
        /// Words list.
        /// </summary>
        private Dictionary<string, ExpressionWord> _wordsList = new Dictionary<string, ExpressionWord>(); 

        /// <summary>
        /// Variables list.
        /// </summary>
        private Dictionary<string, TewVariable> _varList = new Dictionary<string, TewVariable>();

        //---------------------------------------------------------------------
        /// <summary>
        /// Addition operator.
        /// </summary>
        /// <param name="record">Grammar tree node.</param>
        private object _Add(ExpressionRecord record)
        {
            // Each operand node evaluates itself through its own Operation delegate; results are
            // dynamic so the + below binds to the runtime operand types.
            dynamic l = record.Arguments[0].Operation(record.Arguments[0]);
            dynamic r = record.Arguments[1].Operation(record.Arguments[1]);

            // A null operand yields the other operand unchanged, so null + null gives null and
            // missing values never blank the rest of the text.
            if (l == null) return r;
            if (r == null) return l;

            // If either side is text the result is plain concatenation, so 'Age: ' + 5 gives "Age:
            // 5" rather than an error.
            if (l is string || r is string)
                return l.ToString() + r.ToString();

            // Runtime binding throws when the two types have no + operator, for example DateTime +
            // DateTime; such pairs give null instead of failing the whole expression.
            try
            {
                return l + r;
            }
            catch
            {
                return null;
            }
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Convert value to double.
        /// </summary>
        /// <param name="v">Value to convert.</param>
        /// <param name="value">Returned conversion value</param>
        /// <returns>Conversion result.</returns>
        private bool _toDouble(object v, out double value)
        {
            bool b = false;
            value = 0;

            // Dates and time spans are read as their tick count, so a one second TimeSpan becomes
            // 10000000.
            if (v is DateTime)
            {
                value = ((DateTime)v).Ticks;
                return true;
            }

            if (v is TimeSpan)
            {
                value = ((TimeSpan)v).Ticks;
                return true;
            }

            // Anything else goes through its text form and the current culture's number parsing;
            // null or unparsable text returns false with value 0.
            if (v != null)
                b = double.TryParse(v.ToString(), out value);

            return b;
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Multiplication operator.
        /// </summary>
        /// <param name="record">Grammar tree node.</param>
        private object _Mul(ExpressionRecord record)
        {
            double l = 0;
            double r = 0;

            // The right operand is evaluated only when the left one converts, so a failing left
            // side skips it entirely.
            dynamic ol = _toDouble(record.Arguments[0].Operation(record.Arguments[0]), out l);

            // The product is always a double, never a DateTime or TimeSpan; either conversion
            // failing gives null.
            if (ol && _toDouble(record.Arguments[1].Operation(record.Arguments[1]), out r))
                return l * r;

            return null;
        }
    }
}
