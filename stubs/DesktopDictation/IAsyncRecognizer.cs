// Stand-in for the speech engine's COM interop (Interop.AnyModalCaptureCLR): only the grammar check that CyveRia
// calls, and a plain engine object whose check reads the JSGF text and throws on a malformed grammar.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Interop.AnyModalCaptureCLR
{
    public interface IAsyncRecognizer
    {
        /// <summary>Throws when the JSGF grammar text cannot be compiled.</summary>
        void validateGrammar(string grammar);
    }

    /// <summary>
    /// Plain engine: no recognition; validateGrammar checks the grammar's form (header, rules written
    /// "&lt;name&gt; = body;", balanced brackets, every referenced rule defined).
    /// </summary>
    public class AsyncRecognizer : IAsyncRecognizer
    {
        public void validateGrammar(string grammar)
        {
            if (grammar == null || !grammar.StartsWith("#JSGF"))
                throw new ArgumentException("Not a JSGF grammar.");
            // Tags {...} carry script, not grammar: drop them first.
            string text = Regex.Replace(grammar, "{[^}]*}", " ");
            string[] statements = text.Split(';');
            var defined = new HashSet<string> { "<NULL>", "<VOID>" };
            var used = new List<string>();
            // statements[0] is the header, statements[1] "grammar name"; the last is what follows the final ';'.
            for (int i = 2; i < statements.Length; i++)
            {
                string statement = statements[i].Trim();
                if (statement.Length == 0)
                    continue;
                Match rule = Regex.Match(statement, @"^(public\s+)?(<[^<>\s]+>)\s*=(.*)$", RegexOptions.Singleline);
                if (!rule.Success || i == statements.Length - 1)
                    throw new ArgumentException("Bad rule: " + statement);
                defined.Add(rule.Groups[2].Value);
                string body = rule.Groups[3].Value;
                var open = new Stack<char>();
                foreach (char c in body)
                {
                    if (c == '(' || c == '[')
                        open.Push(c);
                    else if (c == ')' || c == ']')
                    {
                        if (open.Count == 0 || open.Pop() != (c == ')' ? '(' : '['))
                            throw new ArgumentException("Unbalanced brackets: " + statement);
                    }
                }
                if (open.Count > 0 || body.Trim().Length == 0)
                    throw new ArgumentException("Bad rule body: " + statement);
                foreach (Match reference in Regex.Matches(body, "<[^<>]+>"))
                    used.Add(reference.Value);
            }
            foreach (string reference in used)
            {
                if (!defined.Contains(reference))
                    throw new ArgumentException("Undefined rule " + reference);
            }
        }
    }
}
