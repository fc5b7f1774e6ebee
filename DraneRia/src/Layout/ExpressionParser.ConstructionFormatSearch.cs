/*
 * Implements the FORMAT and SEARCH built-in functions and builds the parser's word table of
 * brackets, operators, functions and the parameter separator, each keyed by its exact name. It
 * also supplies helpers that work on a list of parsed words. NextOper finds the next word that
 * takes parameters outside any brackets. EraseExtraBrackets strips bracket pairs that wrap the
 * whole list. Each built-in receives its ExpressionRecord and evaluates its argument records by
 * calling their own Operation delegates.
 */
namespace DraneRia.Layout
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class ExpressionParser
    {
        #region Built-in functions
        object _Format(ExpressionRecord record)
        {
            // First argument (0) is the expression, second argument (1) is the format

            string format = record.Arguments[1].Operation(record.Arguments[1]).ToString();
            // The format argument is evaluated before the value, so any side effects of the format
            // argument's evaluation come first.
            var value = record.Arguments[0].Operation(record.Arguments[0]);

            // A TimeSpan is turned into today's date plus that span, so date-time format strings
            // such as hours and minutes can be applied to it.
            if (value is TimeSpan)
                value = DateTime.Now.Date + (TimeSpan)value;

            var fvalue = value as IFormattable;

            if (fvalue != null)
            {
                try
                {
                    // A null format provider means the current culture's formatting is used.
                    return fvalue.ToString(format, null);
                }
                catch
                {
                    // An invalid format string is logged rather than thrown, and the plain
                    // ToString result below is returned instead.
                    AppManager.LogInfo("Can't format " + value + ", format: " + format);
                }
            }

            if (value != null)
                return value.ToString();

            return null;
        }

        /// <summary>
        /// Returns the 1-based position of the first argument inside the second, or 0 when it is
        /// not found; for example SEARCH("lo", "hello") gives 3 + 1 = 4.
        /// </summary>
        object _Search(ExpressionRecord record)
        {
            var valuex = record.Arguments[0].Operation(record.Arguments[0]);
            var valuey = record.Arguments[1].Operation(record.Arguments[1]);

            // A null argument is treated as an empty string, and an empty search text gives
            // IndexOf 0, so the result is 1.
            var sy = (valuey != null) ? valuey.ToString() : string.Empty;
            var sx = (valuex != null) ? valuex.ToString() : string.Empty;

            return sy.IndexOf(sx) + 1;
        }
        #endregion Builtin functions

        #region Construcion / Destruction
        /// <summary>
        /// Dictionary.Add throws ArgumentException on a duplicate key, so each name can be
        /// registered only once, and lookups are case-sensitive.
        /// </summary>
        void AddOperation(ExpressionWord item)
        {
            _wordsList.Add(item.Name, item);
        }

        public ExpressionParser()
        {
            _wordsList = new Dictionary<string, ExpressionWord>();
            _varList = new Dictionary<string, TewVariable>();

            // The brackets, the multiplication operator and the separator are kept in fields as
            // well as in the dictionary, so they can be referred to directly.
            _leftBracket = new ExpressionWord("(", WordKind.LeftBracket);
            AddOperation(_leftBracket);

            _rightBracket = new ExpressionWord(")", WordKind.RightBracket);
            AddOperation(_rightBracket);

            // The third constructor argument is 20 for * and /, 30 for + and -, 80 for comparisons
            // and logic, and 10 for the named functions.
            _mulOper = new TewFunction("*", 2, 20, _Mul, WordKind.Operation);
            AddOperation(_mulOper);

            AddOperation(new TewFunction("+", 2, 30, _Add, WordKind.Operation));
            AddOperation(new TewFunction("-", 2, 30, _Sub, WordKind.Operation));
            AddOperation(new TewFunction("/", 2, 20, _Div, WordKind.Operation));

            AddOperation(new TewFunction("<", 2, 80, _IsLs, WordKind.Operation));
            AddOperation(new TewFunction("<=", 2, 80, _IsLE, WordKind.Operation));
            AddOperation(new TewFunction("!=", 2, 80, _IsNE, WordKind.Operation));
            AddOperation(new TewFunction("==", 2, 80, _IsEq, WordKind.Operation));
            AddOperation(new TewFunction(">", 2, 80, _IsGr, WordKind.Operation));
            AddOperation(new TewFunction(">=", 2, 80, _IsGE, WordKind.Operation));

            AddOperation(new TewFunction("!", 1, 80, _Not, WordKind.Operation));

            AddOperation(new TewFunction("&&", 2, 80, _And, WordKind.Operation));
            AddOperation(new TewFunction("||", 2, 80, _Or, WordKind.Operation));

            AddOperation(new TewFunction("IF", 2, 10, _If, WordKind.Function));

            AddOperation(new TewFunction("LOWER", 1, 10, _Lower, WordKind.Function));

            AddOperation(new TewFunction("UPPER", 1, 10, _Upper, WordKind.Function));

            AddOperation(new TewFunction("JOIN", 2, 10, _Join, WordKind.Function));

            AddOperation(new TewFunction("DATE", 1, 10, _Date, WordKind.Function));
            AddOperation(new TewFunction("TIME", 1, 10, _Time, WordKind.Function));

            AddOperation(new TewFunction("TAG", 2, 10, _Tag, WordKind.Function));

            AddOperation(new TewFunction("NUMBER", 1, 10, _Number, WordKind.Function));

            AddOperation(new TewFunction("FORMAT", 2, 10, _Format, WordKind.Function));

            AddOperation(new TewFunction("SEARCH", 2, 10, _Search, WordKind.Function));

            AddOperation(new TewFunction("Acquisition", 0, 10, _Acquisition, WordKind.Function));

            // Zoom and WindowLevel are the only words flagged Mutable.
            AddOperation(new TewFunction("Zoom", 0, 10,  _Zoom, WordKind.Function) { Mutable = true});
            
            AddOperation(new TewFunction("ImageIndex", 0, 10, _ImageIndex, WordKind.Function));

            AddOperation(new TewFunction("ImageCount", 0, 10, _ImageCount, WordKind.Function));

            AddOperation(new TewFunction("Laterality", 0, 10, _Laterality, WordKind.Function));

            AddOperation(new TewFunction("ViewPosition", 0, 10, _ViewPosition, WordKind.Function));

            AddOperation(new TewFunction("WindowLevel", 0, 10, _WindowLevel, WordKind.Function) { Mutable=true});

            _paramSeparator = new ExpressionWord(",", WordKind.ParamSeparator);
            AddOperation(_paramSeparator);
        }
        #endregion

        // Delegate that returns value of unknown variable
        object UnknownVar(ExpressionRecord rec)
        {
            // An unrecognised identifier evaluates to its own name text.
            return rec.ExprWord.Name;
        }

        /// <summary>
        /// Scans from start and returns the index of the first word with a nonzero ParamCount that
        /// sits at bracket depth zero, or expressionList.Count if there is none.
        /// </summary>
        int NextOper(int start, List<ExpressionWord> expressionList)
        {
            int brLevel = 0;
            int idx = start;

            // While the depth is above zero, every word is skipped whatever its ParamCount.
            while ((idx < expressionList.Count) && ((brLevel > 0) || (expressionList[idx].ParamCount == 0)))
            {
                switch (expressionList[idx].Kind)
                {
                    case WordKind.LeftBracket:
                        {
                            brLevel++;
                            break;
                        }
                    case WordKind.RightBracket:
                        {
                            brLevel--;
                            break;
                        }
                }
                idx++;
            }

            return idx;
        }

        // Erase brackets around everything (if exists)
        void EraseExtraBrackets(List<ExpressionWord> expressionList)
        {
            // Expects a non-empty list, because element 0 is read without a check.
            if (expressionList[0].Kind == WordKind.LeftBracket)
            {
                int brLevel = 1;
                int idx = 1;

                // Walks forward until the first left bracket's matching right bracket has been
                // passed, with brLevel counting nesting.
                while ((idx < expressionList.Count) && (brLevel > 0))
                {
                    switch (expressionList[idx].Kind)
                    {
                        case WordKind.LeftBracket:
                            {
                                brLevel++;
                                break;
                            }
                        case WordKind.RightBracket:
                            {
                                brLevel--;
                                break;
                            }
                    }

                    idx++;
                }

                // The pair is removed only when the match is the last word. So "(a+b)" becomes
                // "a+b", but "(a)+(b)" stays, because its first bracket closes at index 2.
                if ((brLevel == 0) && (idx == expressionList.Count) && (expressionList[idx - 1].Kind == WordKind.RightBracket))
                {
                    expressionList.RemoveAt(0);
                    expressionList.RemoveAt(expressionList.Count - 1);
                    // The call repeats so nested wrapping is removed too, for example "((a))"
                    // becomes "(a)" and then "a".
                    EraseExtraBrackets(expressionList);
                }
            }
        }
    }
}
