/*
 * Models the parts of a parsed expression. ExpressionRecord is a tree node that pairs an operation
 * and a word with child argument records. ExpressionWord and its subclasses describe a token: its
 * kind, name, constant value, parameter count, priority and the operation that evaluates it.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace DraneRia.Layout
{
    public class ExpressionRecord
    {
        public ExpressionOperation Operation;
        public ExpressionWord ExprWord;
        public List<ExpressionRecord> Arguments;

        /// <summary>
        /// The list is created on first use, so a record without arguments keeps Arguments null.
        /// </summary>
        public void AddArgument(ExpressionRecord item)
        {
            if (Arguments == null)
                Arguments = new List<ExpressionRecord>(); 
            Arguments.Add(item);
        }
    }
    public class ExpressionWord
    {
        public ExpressionOperation FFunction;
        public WordKind Kind;
        public String Name;
        public byte ParamCount, Priority;
        public object Value;
        public bool Mutable;
        /// <summary>
        /// Only String and Double kinds get a value and the _Const operation here; other kinds
        /// leave Value null and FFunction unset for subclasses to fill.
        /// </summary>
        public ExpressionWord(String name, WordKind kind)
        {
            Name = name;
            Kind = kind;
            switch (Kind)
            {
                case WordKind.String:
                    // A leading quote drops the first and last characters, so 'abc' becomes abc.
                    Value = Name[0] == '\'' ? Name.Substring(1, Name.Length - 2) : Name;
                    FFunction = ExpressionParser._Const;
                    break;
                case WordKind.Double:
                    float d1;
                    // Text that does not parse as a float becomes 0.
                    Value = float.TryParse(Name, out d1) ? d1 : 0f;
                    FFunction = ExpressionParser._Const;
                    break;                
            }
        }
    }
    public class TewUnknownVar : ExpressionWord
    {
        public TewUnknownVar(String name, ExpressionOperation func)
            : base(name, WordKind.Variable)
        {
            FFunction = func;
            // Unknown variables, like TewVariable, get priority 10.
            Priority = 10;
        }
    }
    public class TewVariable : ExpressionWord
    {
        public TewVariable(String name)
            : base(name, WordKind.Variable)
        {
            FFunction = ExpressionParser._Const;
            Priority = 10;
        }
    }
    public class TewFunction : ExpressionWord
    {
        public TewFunction(String name, byte paramCount, byte priority, ExpressionOperation func, WordKind kind)
            : base(name, kind)
        {
            ParamCount = paramCount;
            Priority = priority;
            FFunction = func;
        }
    }
}
