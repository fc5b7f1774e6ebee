/*
 * Token kind flags, one bit each from 1 to 128, so one mask can test several kinds at once.
 */
using System;

namespace DraneRia.Layout
{
    [Flags]
    public enum WordKind
    {
        String = 1,
        Double = 2,
        Variable = 4,
        Function = 8,
        Operation = 16,
        LeftBracket = 32,
        RightBracket = 64,
        ParamSeparator = 128
    }
}
