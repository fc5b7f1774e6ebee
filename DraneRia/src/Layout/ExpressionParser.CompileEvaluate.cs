/*
 * Compiles a formula string into a tree of ExpressionRecord nodes and evaluates that tree against
 * an optional image, dataset source or file. CompileExpression first scans the text into
 * ExpressionWord tokens and rejects tokens that cannot follow the one before them, as well as
 * unbalanced brackets. It then folds unary signs into literals or into a -1/+1 multiplication and
 * hands the list to MakeExprTree. MakeExprTree splits the list recursively at operators by
 * priority and at function parameter separators. Each node holds the delegate taken from its
 * word's FFunction, so evaluation is one call on the root. The CalcExpression overloads and
 * CheckResult set the shared _image, _source and _file fields just before that call, so operations
 * reading them see the current context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using DraneRia.Images;

namespace DraneRia.Layout
{
    public partial class ExpressionParser
    {
        /// <summary>
        /// Cumulative day counts before each month of a common year: index m holds the days before
        /// month m+1, so index 2 is 31 + 28 = 59 and index 12 is the whole 365.
        /// </summary>
        static readonly int[] DaysToMonth365 = { 0, 31, 59, 90, 120, 151, 181, 212, 243, 273, 304, 334, 365 };
        /// <summary>
        /// Leap-year form of the same table; from index 2 on, every entry is one larger, e.g. 31 +
        /// 29 = 60.
        /// </summary>
        static readonly int[] DaysToMonth366 = { 0, 31, 60, 91, 121, 152, 182, 213, 244, 274, 305, 335, 366 };

        /// <summary>
        /// Operation for literal leaves: yields the value stored on the node's word, or null when
        /// the record itself is null.
        /// </summary>
        public static ExpressionOperation _Const = record => record?.ExprWord.Value;

        /// <summary>
        /// Builds the tree for one token slice, recursing on sub-slices, and throws
        /// ArithmeticException through CheckParamCount when a node has too few arguments.
        /// </summary>
        private ExpressionRecord MakeExprTree(List<ExpressionWord> ExprList)
        {
            int i = 0, J;
            var root = default(ExpressionRecord);

            do
            {
                var newRecord = new ExpressionRecord();
                if (root != null)
                {
                    // The previous pass's result becomes the first argument of this pass's record,
                    // so equal-priority chains nest leftward. For a - b - c the first pass builds
                    // (a - b); when NextOper finds the second minus at index 3, the next pass
                    // wraps that with c, giving (a - b) - c.
                    newRecord.AddArgument(root);
                }
                root = newRecord;
                EraseExtraBrackets(ExprList);


                // A single token is a leaf (literal, variable or argument-less function) whose
                // operation comes straight from its word.
                if (ExprList.Count() == 1)
                {
                    root.ExprWord = ExprList[0];
                    root.Operation = root.ExprWord.FFunction;
                    CheckParamCount(root);
                    return root;
                }

                // J equal to the list length means no operator remains; a word with ParamCount 0
                // also ends the loop, and the fallback after the loop then supplies the record's
                // word.
                J = NextOper(i, ExprList);
                if (J == ExprList.Count() || ExprList[J].ParamCount == 0)
                {
                    break;
                }

                root.ExprWord = ExprList[J];
                root.Operation = root.ExprWord.FFunction;


                // Functions, and a minus at index 0, take operands from the bracketed list after
                // them instead of from left and right slices. For tokens f ( a , b ), J is 0 and i
                // becomes 1; the separator at 3 yields [a] and moves i to 3, and the closing
                // bracket at 5 ends the scan.
                if (root.ExprWord.Kind != WordKind.Operation || (J == 0 && ExprList[J].Name == "-" && ExprList[J].Kind == WordKind.Operation))
                {
                    i = J + 1;
                    J = i;
                    // SC counts open brackets; it starts at 1 only when a bracket follows,
                    // otherwise the scan loop does not run.
                    var SC = ExprList[J].Kind == WordKind.LeftBracket ? 1 : 0;
                    while (J < ExprList.Count - 1 && SC != 0)
                    {
                        J++;
                        switch (ExprList[J].Kind)
                        {
                            case WordKind.LeftBracket:
                                {
                                    SC++;
                                    break;
                                }

                            case WordKind.ParamSeparator:
                                {
                                    // Only separators at depth 1 split this function's arguments;
                                    // separators inside nested brackets stay within the argument
                                    // slice.
                                    if (SC == 1)
                                    {
                                        var newExprList = new List<ExpressionWord>(J - i);
                                        for (var k = i + 1; k < J; k++)
                                        {
                                            newExprList.Add(ExprList[k]);
                                        }

                                        root.AddArgument(MakeExprTree(newExprList));
                                        i = J;
                                    }
                                    break;
                                }

                            case WordKind.RightBracket:
                                {
                                    SC--;
                                    break;
                                }
                        }
                    }
                    {
                        // The last argument runs from after the last separator, or the opening
                        // bracket, up to but not including the token at J; in the f(a, b) case i
                        // is 3 and J is 5, giving [b].
                        var newExprList = new List<ExpressionWord>(J - i + 1);
                        for (var k = i + 1; k < J; k++)
                        {
                            newExprList.Add(ExprList[k]);
                        }
                        root.AddArgument(MakeExprTree(newExprList));
                    }
                }
                else
                    if (J > i)
                {
                    // Binary operator with tokens before it: tokens 0 to J-1 form the left
                    // operand.
                    var newExprList = new List<ExpressionWord>(J - i + 1);
                    for (var k = 0; k < J; k++)
                    {
                        newExprList.Add(ExprList[k]);
                    }
                    root.AddArgument(MakeExprTree(newExprList));
                }

                // Right operand: skip past operators whose Priority is smaller than this one's, so
                // a smaller value binds tighter and ends up inside the right slice. For a + b * c,
                // with * having the smaller Priority, the scan passes * and reaches the end, so
                // the right operand is b * c. It stops at the first operator of equal or larger
                // Priority.
                i = J + 1;
                J = i - 1;
                do
                {
                    J = NextOper(J + 1, ExprList);
                }
                while (J < ExprList.Count && ExprList[J].Priority < root.ExprWord.Priority);

                // An empty right slice adds no argument, which CheckParamCount then reports for a
                // binary operator.
                if (J != i)
                {
                    var newExprList = new List<ExpressionWord>(J);
                    for (var k = i; k < J; k++)
                    {
                        newExprList.Add(ExprList[k]);
                    }
                    root.AddArgument(MakeExprTree(newExprList));
                }
                // Continue from the stopping operator; on the next pass it becomes the root above
                // the tree built so far.
                i = J;
            }
            while (J < ExprList.Count);

            // Reached when the loop broke before a word was assigned to the current record; the
            // last token then names it.
            if (root.ExprWord == null)
            {
                root.ExprWord = ExprList.Last();
                root.Operation = root.ExprWord.FFunction;
            }
            CheckParamCount(root);
            return root;
        }

        /// <summary>
        /// Only a shortfall is an error, so extra arguments pass. The exception message is what
        /// CompileExpression reports as errorText.
        /// </summary>
        private void CheckParamCount(ExpressionRecord record)
        {
            if ((record.Arguments == null ? 0 : record.Arguments.Count()) < record.ExprWord.ParamCount)
            {
                throw new ArithmeticException("Wrong parameter count for " + record.ExprWord.Name);
            }
        }

        /// <summary>
        /// An existing variable is updated in place rather than replaced, so anything already
        /// holding that TewVariable sees the new value; the stored object is returned in both
        /// cases.
        /// </summary>
        public TewVariable AddVariable(string name, object value)
        {
            if (_varList.ContainsKey(name))
            {
                _varList[name].Value = value;
            }
            else
            {
                _varList.Add(name, new TewVariable(name) { Value = value });
            }
            return _varList[name];
        }

        /// <summary>
        /// Any exception from the tree's operations is logged and turned into null, so a failed
        /// evaluation looks the same as a null result; a null record also gives null.
        /// </summary>
        private object CalcExpressionInternal(ExpressionRecord record)
        {
            if (record != null)
            {
                try
                {
                    return record.Operation(record);
                }
                catch (Exception ex)
                {
                    AppManager.LogError("Error in Expression", ex);
                }
            }
            return null;
        }

        /// <summary>
        /// Each overload sets all three context fields and clears the ones it does not use, so an
        /// operation never sees an image, source or file left over from an earlier call.
        /// </summary>
        public object CalcExpression(ExpressionRecord record)
        {
            _image = null;
            _source = null;
            _file = null;
            return CalcExpressionInternal(record);
        }

        public object CalcExpression(ExpressionRecord record, TileImage image)
        {
            _image = image;
            // image must not be null here; the source is null when the image's ImageSource is not
            // a ViewerDatasetSource.
            _source = image.ImageSource as ViewerDatasetSource;
            _file = null;
            return CalcExpressionInternal(record);
        }

        public object CalcExpression(ExpressionRecord record, ViewerDicomFile file)
        {
            _image = null;
            _source = null;
            _file = file;
            return CalcExpressionInternal(record);
        }

        /// <summary>
        /// Unlike CalcExpression, exceptions from the operations are not caught here and reach the
        /// caller; a null record passes null to _toBool.
        /// </summary>
        public bool CheckResult(ExpressionRecord record, ViewerDatasetSource source)
        {
            _image = null;
            _source = source;
            _file = null;
            return _toBool(record != null ? record.Operation(record) : null);
        }

        /// <summary>
        /// Advances i past ASCII digits, stopping at len; returns true when at least one digit was
        /// consumed and leaves i unchanged otherwise.
        /// </summary>
        private bool ReadDigitals(string expression, int len, ref int i)
        {
            var res = false;
            while ((i < len) && ((expression[i] >= '0') && (expression[i] <= '9')))
            {
                res = true;
                i++;
            }
            return res;
        }

        /// <summary>
        /// Same scan for identifier characters: ASCII letters, digits and underscore. Callers test
        /// the first character themselves, so a name cannot begin with a digit.
        /// </summary>
        private bool ReadProperty(string expression, int len, ref int i)
        {
            var res = false;
            while ((i < len) && (((expression[i] >= 'A') && (expression[i] <= 'Z')) || ((expression[i] >= 'a') && (expression[i] <= 'z')) || ((expression[i] >= '0') && (expression[i] <= '9'))
                    || (expression[i] == '_')))
            {
                res = true;
                i++;
            }
            return res;
        }

        /// <summary>
        /// Returns the tree, or null with errorText set when any check fails; null or empty input
        /// returns null with errorText left null. Works in three stages: tokenizing with neighbour
        /// checks, a unary-sign pass, then MakeExprTree.
        /// </summary>
        public ExpressionRecord CompileExpression(string AExpression, out string errorText)
        {
            errorText = null;
            if (string.IsNullOrEmpty(AExpression))
            {
                return null;
            }
            var ExprList = new List<ExpressionWord>();
            var len = AExpression.Length;
            var SC = 0;
            var n = 0;
            var ValExprCount = 0;
            var err = false;
            // Each pass reads one token starting at n; i keeps the start, so the token text is
            // AExpression from i up to n.
            do
            {
                var isDouble = false;
                var sign = 0;
                while ((n < len) && (AExpression[n] == ' '))
                {
                    n++;
                }
                var i = n;
                if (n < len)
                {
                    // The decimal separator comes from the current culture, so the same text can
                    // tokenize differently under other culture settings. A separator with digits
                    // after it starts a number such as .5; with no digits it falls through as an
                    // ordinary word.
                    if (AExpression[n].ToString() == CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                    {
                        isDouble = true;
                        n++;
                        if (!ReadDigitals(AExpression, len, ref n))
                        {
                            isDouble = false;
                        }
                    }
                    else
                    {
                        // Quoted text runs to the next quote and includes both quotes, or to the
                        // end of input if unclosed. It is flagged like a number and told apart
                        // later by its leading quote.
                        if (AExpression[n] == '\'')
                        {
                            isDouble = true;
                            n++;
                            while ((n < len) && (AExpression[n] != '\''))
                            {
                                n++;
                            }
                            if (n < len)
                            {
                                n++;
                            }
                        }
                        else
                        {
                            // A run of signs collapses into one token: each '-' flips the sign, so
                            // "--" and "-+-" become "+", while "+-" becomes "-".
                            if ((AExpression[n] == '+') || (AExpression[n] == '-'))
                            {
                                sign = 1;
                                do
                                {
                                    if (AExpression[n] == '-')
                                    {
                                        sign = -sign;
                                    }
                                    n++;
                                    if (n == len)
                                    {
                                        break;
                                    }
                                }
                                while ((AExpression[n] == '+') || (AExpression[n] == '-'));
                            }
                            else
                            {
                                // Digits with an optional fraction after the culture's decimal
                                // separator; no exponent is read.
                                if ((AExpression[n] >= '0') && (AExpression[n] <= '9'))
                                {
                                    isDouble = true;
                                    ReadDigitals(AExpression, len, ref n);
                                    if (n < len)
                                    {
                                        if (AExpression[n].ToString() == CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                                        {
                                            n++;
                                            ReadDigitals(AExpression, len, ref n);
                                        }
                                    }
                                }
                                else
                                {
                                    // Comparison tokens: one of > < = ! optionally followed by =,
                                    // < or >, giving words such as >=, <> or !=.
                                    if ((AExpression[n] == '>') || (AExpression[n] == '<') || (AExpression[n] == '=') || (AExpression[n] == '!'))
                                    {
                                        n++;
                                        if ((n < len) && ((AExpression[n] == '=') || (AExpression[n] == '<') || (AExpression[n] == '>')))
                                        {
                                            n++;
                                        }
                                    }
                                    else
                                    {
                                        // A name starts with a letter and continues with letters,
                                        // digits or underscores.
                                        if (((AExpression[n] >= 'A') && (AExpression[n] <= 'Z')) || ((AExpression[n] >= 'a') && (AExpression[n] <= 'z')))
                                        {
                                            n++;
                                            ReadProperty(AExpression, len, ref n);
                                        }
                                        else
                                        {
                                            // A dot starts a word that takes the following
                                            // identifier characters with it.
                                            if (AExpression[n] == '.')
                                            {
                                                n++;
                                                ReadProperty(AExpression, len, ref n);
                                            }
                                            else
                                            {
                                                // | and & are read as single or doubled tokens; any
                                                // other character becomes a one-character token.
                                                if (AExpression[n] == '|')
                                                {
                                                    n++;
                                                    if ((n < len) && (AExpression[n] == '|'))
                                                    {
                                                        n++;
                                                    }
                                                }
                                                else
                                                {
                                                    if (AExpression[n] == '&')
                                                    {
                                                        n++;
                                                        if ((n < len) && (AExpression[n] == '&'))
                                                        {
                                                            n++;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        n++;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Every branch above consumes at least one character, so n equals i only at the
                // end of the input.
                if (n == i)
                {
                    break;
                }
                string s;
                // Sign runs use the folded sign rather than their raw text.
                switch (sign)
                {
                    case 0:
                        s = AExpression.Substring(i, n - i);
                        break;
                    case -1:
                        s = "-";
                        break;
                    case 1:
                        s = "+";
                        break;

                    default:
                        s = AExpression.Substring(i, n - i);
                        break;
                }


                // Literals may appear only at the start or right after an operator, opening
                // bracket or separator. Kind is a flag set, so each mask tests several kinds at
                // once. In 2 3 the second literal follows a Double and is rejected.
                if (isDouble)
                {
                    var wk = (s[0] == '\'') ? WordKind.String : WordKind.Double;
                    if ((ValExprCount > 0) && ((ExprList[ValExprCount - 1].Kind & (WordKind.Operation | WordKind.LeftBracket | WordKind.ParamSeparator)) == 0))
                    {
                        err = true;
                        errorText = "Pos " + n + ": Expression contains \"" + ExprList[ValExprCount - 1].Name + "\" (" + ExprList[ValExprCount - 1].Kind + ") before \"" + s + "\" (" + wk + ").";
                        break;
                    }
                    ExprList.Add(new ExpressionWord(s, wk));
                    ValExprCount++;
                }
                else
                {
                    ExpressionWord z1 = null;
                    // Known words come from _wordsList; anything else is treated as a variable
                    // further down.
                    if (_wordsList.ContainsKey(s))
                    {
                        z1 = _wordsList[s];
                        switch (z1.Kind)
                        {
                            // An opening bracket cannot follow a value or a closing bracket, so
                            // 2(3) is rejected rather than read as a product.
                            case WordKind.LeftBracket:
                                if ((ValExprCount > 0) && ((ExprList[ValExprCount - 1].Kind & (WordKind.String | WordKind.Double | WordKind.Variable |
                                                                                        WordKind.RightBracket)) > 0))
                                {
                                    err = true;
                                }
                                else
                                {
                                    SC++;
                                }
                                break;
                            // A closing bracket cannot follow an operator or separator. Directly
                            // after an opening bracket, the empty pair is dropped: the opening
                            // bracket is removed and the closing one is never added, so f() leaves
                            // just f.
                            case WordKind.RightBracket:
                                if ((ValExprCount > 0) && ((ExprList[ValExprCount - 1].Kind & (WordKind.Operation | WordKind.ParamSeparator)) > 0))
                                {
                                    err = true;
                                }
                                else
                                {
                                    if ((ValExprCount > 0) && (ExprList[ValExprCount - 1].Kind == WordKind.LeftBracket))
                                    {
                                        ExprList.RemoveAt(ValExprCount - 1);
                                        ValExprCount--;
                                        z1 = null;
                                    }
                                    SC--;
                                }
                                break;
                            // Functions follow the same placement rule as literals.
                            case WordKind.Function:
                                if ((ValExprCount > 0) && ((ExprList[ValExprCount - 1].Kind & (WordKind.Operation | WordKind.LeftBracket | WordKind.ParamSeparator)) == 0))
                                {
                                    err = true;
                                }
                                break;
                            case WordKind.Operation:
                                // A binary operator cannot follow an operator, bracket or
                                // separator, except + and -, which may be unary there, as in 2*-3.
                                // Other operators must sit where an operand is expected.
                                if (z1.ParamCount == 2)
                                {
                                    if ((ValExprCount > 0) && ((s[0] != '+') && (s[0] != '-')) && ((ExprList[ValExprCount - 1].Kind & (WordKind.Operation | WordKind.LeftBracket | WordKind.ParamSeparator)) > 0))
                                    {
                                        err = true;
                                    }
                                }
                                else
                                {
                                    if ((ValExprCount > 0) && ((ExprList[ValExprCount - 1].Kind & (WordKind.Operation | WordKind.LeftBracket | WordKind.ParamSeparator)) == 0))
                                    {
                                        err = true;
                                    }
                                }
                                break;
                            case WordKind.ParamSeparator:
                                // A separator needs a finished operand before it.
                                if ((ValExprCount == 0) || ((ValExprCount > 0) && ((ExprList[ValExprCount - 1].Kind & (WordKind.Operation | WordKind.LeftBracket | WordKind.ParamSeparator)) > 0)))
                                {
                                    err = true;
                                }
                                break;

                            default:
                                break;
                        }
                        if (err)
                        {
                            errorText = ValExprCount > 0
                                ? "Pos " + n + ": Expression contains \"" + ExprList[ValExprCount - 1].Name + "\" (" + ExprList[ValExprCount - 1].Kind + ") before \"" + s + "\" (" + z1.Kind + ")."
                                : "Pos " + n + ": Expression starts with \"" + s + "\" (" + z1.Kind + ").";
                            break;
                        }
                    }
                    else
                    {
                        // Unknown names must sit where an operand is expected; they become
                        // TewUnknownVar words bound to UnknownVar.
                        if ((ValExprCount > 0) && ((ExprList[ValExprCount - 1].Kind & (WordKind.Operation | WordKind.LeftBracket | WordKind.ParamSeparator)) == 0))
                        {
                            err = true;
                            errorText = "Pos " + n + ": Expression contains \"" + ExprList[ValExprCount - 1].Name + "\" (" + ExprList[ValExprCount - 1].Kind + ") before \"" + s + "\"" + (z1 != null ? " (" + z1.Kind + ")." : ".");
                            break;
                        }
                        z1 = new TewUnknownVar(s, UnknownVar);
                    }
                    // z1 is null only when an empty bracket pair was just dropped.
                    if (z1 != null)
                    {
                        ValExprCount++;
                        ExprList.Add(z1);
                    }
                }
            }
            while (true);

            if (!err)
            {
                // Brackets are checked here only by the final balance of SC.
                if (SC != 0)
                {
                    errorText = "Count of Left Brackets is not equal to count of Right Brackets.";
                }
                else
                {
                    // An expression ending in an operator, opening bracket or separator is
                    // incomplete; a trailing closing bracket is fine.
                    if ((ValExprCount > 0) && ((ExprList[ValExprCount - 1].Kind & (WordKind.Operation | WordKind.LeftBracket | WordKind.ParamSeparator)) > 0))
                    {
                        errorText = "Expression is not complete.";
                    }
                    else
                    {
                        // Unary sign pass: a + or - counts as unary at index 0, or after an
                        // operator, opening bracket or separator when an operand follows it.
                        n = 0;
                        while (n < ExprList.Count)
                        {
                            if (ExprList[n].Kind == WordKind.Operation)
                            {
                                if ((ExprList[n].Name == "-") || (ExprList[n].Name == "+"))
                                {
                                    if ((n == 0) || ((n > 0) && ((ExprList[n - 1].Kind & (WordKind.Operation | WordKind.LeftBracket | WordKind.ParamSeparator)) > 0) &&
                                        (n < (ExprList.Count - 1)) && ((ExprList[n + 1].Kind & (WordKind.Double | WordKind.Variable | WordKind.Function | WordKind.LeftBracket)) > 0)))
                                    {
                                        // The sign is merged into the literal's text, which is
                                        // reparsed as a float in the current culture, falling back
                                        // to 0. So 2*-3 ends as 2, *, -3.
                                        if (ExprList[n + 1].Kind == WordKind.Double)
                                        {
                                            ExprList[n + 1].Name = ExprList[n].Name + ExprList[n + 1].Name;
                                            ExprList[n + 1].Value = float.TryParse(ExprList[n + 1].Name, out var z) ? z : 0;
                                            ExprList.RemoveAt(n);
                                        }
                                        else
                                        {
                                            // Any other operand gets an explicit factor: -(a+b)
                                            // becomes -1 * (a+b), with _mulOper inserted after the
                                            // new literal.
                                            ExprList[n] = new ExpressionWord(ExprList[n].Name + "1", WordKind.Double);
                                            ExprList.Insert(n + 1, _mulOper);
                                        }
                                    }
                                }
                            }
                            n++;
                        }
                        // Parameter-count failures arrive as ArithmeticException and are reported
                        // by their message; other exceptions are logged with the formula text and
                        // reported generically.
                        try
                        {
                            return MakeExprTree(ExprList);
                        }
                        catch (ArithmeticException e)
                        {
                            errorText = e.Message;
                            return null;
                        }
                        catch (Exception e)
                        {
                            AppManager.LogError(AExpression, e);
                            errorText = "Error in formula.";
                            return null;
                        }
                    }
                }
            }
            // Reached after any tokenizing, bracket or completeness error, with errorText already
            // set.
            return null;
        }

    }
}
